using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ralnorio;

namespace ExpertPdf
{
    /// <summary>
    /// Extracts the images that a PDF document's pages draw.
    /// </summary>
    public class PdfImgExtract
    {
        /// <summary>
        /// The password that opens a protected document; null tries the empty one.
        /// </summary>
        public string UserPassword { get; set; }

        /// <summary>
        /// The format the images are saved in: Bmp unless set.
        /// </summary>
        public ImageFormat ExtractImageFormat { get; set; } = ImageFormat.Bmp;

        public int StartPageNumber { get; set; } = 1;

        /// <summary>
        /// The last page to extract from; 0 or a number past the last page means the last page.
        /// </summary>
        public int EndPageNumber { get; set; }

        /// <summary>
        /// The folder the images are saved in.
        /// </summary>
        public string ExtractPath { get; set; } = ".";

        /// <summary>
        /// What each saved image's file name starts with, before its running number.
        /// </summary>
        public string ExtractPrefix { get; set; } = "";

        public event ImageExtractedEventHandler ImageExtractedEvent;

        /// <summary>
        /// Decodes every image the pages in range draw, raises ImageExtractedEvent for each and,
        /// when saveImages is true, saves it in ExtractPath as ExtractPrefix, a running number
        /// from 1 and the format's extension. A missing file, one that is not a PDF document or a
        /// wrong password throws.
        /// </summary>
        public void ExtractImages(string pdfFileName, bool saveImages)
        {
            PdfDocument document = new PdfDocument(File.ReadAllBytes(pdfFileName), UserPassword);
            List<Dictionary<string, object>> pages = document.GetPages();
            int lastPage = EndPageNumber <= 0 || EndPageNumber > pages.Count ? pages.Count : EndPageNumber;
            string extension = ExtractImageFormat.Guid == ImageFormat.Jpeg.Guid ? ".jpg" : ExtractImageFormat.Guid == ImageFormat.Png.Guid ? ".png" : ".bmp";
            int imageNumber = 0;
            for (int pageNumber = Math.Max(1, StartPageNumber); pageNumber <= lastPage; pageNumber++)
            {
                int page = pageNumber;
                ContentScanner scanner = new ContentScanner(document, page, delegate (Bitmap bitmap)
                {
                    ImageExtractedEvent?.Invoke(new ImageExtractedEventArgs(bitmap, page));
                    if (saveImages)
                    {
                        imageNumber++;
                        bitmap.Save(Path.Combine(ExtractPath, ExtractPrefix + imageNumber + extension), ExtractImageFormat);
                    }
                });
                scanner.ScanPage(pages[pageNumber - 1]);
            }
        }
    }
}
