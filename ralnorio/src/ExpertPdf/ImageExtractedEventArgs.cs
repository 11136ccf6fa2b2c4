using System.Drawing;

namespace ExpertPdf
{
    public class ImageExtractedEventArgs
    {
        internal ImageExtractedEventArgs(Bitmap extractedBitmap, int pageNumber)
        {
            ExtractedBitmap = extractedBitmap;
            PageNumber = pageNumber;
        }

        /// <summary>
        /// The image as a 24-bit RGB bitmap of its own pixel size.
        /// </summary>
        public Bitmap ExtractedBitmap { get; private set; }

        /// <summary>
        /// The page that draws the image, counted from 1.
        /// </summary>
        public int PageNumber { get; private set; }
    }
}
