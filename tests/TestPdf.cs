/*
 * Builds minimal PDF files as Latin-1 text, which maps each byte 0 to 255 to one char and back, so
 * binary data survives and char counts equal byte offsets. Pages and Image lay out the object
 * numbers, Build writes the objects with a cross-reference table, and Flate supplies zlib data.
 * Extract runs PdfImgExtract through a temporary file, and Pixels turns each bitmap into a
 * comparable string. Parallel runs are off because other tests change process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ExpertPdf;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ralnorio.Tests
{
    /// <summary>
    /// Writes small PDF files for the tests, and runs PdfImgExtract on them.
    /// </summary>
    internal static class TestPdf
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Objects 1, 2, … with a cross-reference table and a trailer whose root is object 1.
        /// </summary>
        internal static byte[] Build(params string[] objects)
        {
            StringBuilder file = new StringBuilder("%PDF-1.5\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Each offset is taken before its object is written and feeds the cross-reference
                // table.
                offsets.Add(file.Length);
                file.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = file.Length;
            file.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                // Every row is 20 bytes: a ten-digit offset, space, five-digit generation, space,
                // n, space and newline.
                file.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            file.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(file.ToString());
        }

        internal static string Stream(string dictionary, byte[] data)
        {
            // /Length counts bytes, which under Latin1 equals the char count.
            return "<< " + dictionary + " /Length " + data.Length + " >>\nstream\n" + Latin1.GetString(data) + "\nendstream";
        }

        /// <summary>
        /// Object 1 is the catalog, 2 the page tree with the resources given, 3 on the extra
        /// objects, then each page and its content stream.
        /// </summary>
        internal static byte[] Pages(string resources, string[] contents, params string[] extra)
        {
            // Object 2, the page tree, is filled in last, once the page references are known.
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            objects.AddRange(extra);
            List<string> kids = new List<string>();
            foreach (string content in contents)
            {
                // A page's number is the list count plus one, and its content stream follows it.
                // With Image, this makes the page object 4 and its content object 5.
                kids.Add((objects.Count + 1) + " 0 R");
                objects.Add("<< /Type /Page /Parent 2 0 R /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add(Stream("", Latin1.GetBytes(content)));
            }
            // The resources sit on the page tree, so the pages inherit them.
            objects[1] = "<< /Type /Pages /Count " + contents.Length + " /Kids [" + string.Join(" ", kids) + "] /Resources " + resources + " >>";
            return Build(objects.ToArray());
        }

        /// <summary>
        /// A page that draws one image XObject, object 3.
        /// </summary>
        internal static byte[] Image(string dictionary, byte[] data)
        {
            return Pages("<< /XObject << /Im 3 0 R >> >>", new[] { "q /Im Do Q" }, Stream("/Type /XObject /Subtype /Image " + dictionary, data));
        }

        internal static byte[] Flate(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // 0x78 0x9C is the zlib header; DeflateStream writes only raw deflate, and leaveOpen
            // keeps output usable after disposing flushes it.
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (DeflateStream deflater = new DeflateStream(output, CompressionMode.Compress, true))
            {
                deflater.Write(data, 0, data.Length);
            }
            // This is Adler-32 of the uncompressed bytes, reversed into the big-endian order zlib
            // stores.
            uint low = 1, high = 0;
            foreach (byte b in data)
            {
                low = (low + b) % 65521;
                high = (high + low) % 65521;
            }
            output.Write(BitConverter.GetBytes(high << 16 | low).Reverse().ToArray(), 0, 4);
            return output.ToArray();
        }

        /// <summary>
        /// Runs PdfImgExtract without saving and gives each image with its page number.
        /// </summary>
        internal static List<Tuple<int, Bitmap>> Extract(byte[] pdf, string password = null, int startPage = 1, int endPage = 0)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, pdf);
            List<Tuple<int, Bitmap>> images = new List<Tuple<int, Bitmap>>();
            PdfImgExtract extractor = new PdfImgExtract { UserPassword = password, StartPageNumber = startPage, EndPageNumber = endPage };
            // Images are recorded in event order, each with the page it came from.
            extractor.ImageExtractedEvent += args => images.Add(Tuple.Create(args.PageNumber, args.ExtractedBitmap));
            try
            {
                extractor.ExtractImages(path, false);
            }
            finally
            {
                // The temp file is removed even when extraction throws, as with a wrong password.
                File.Delete(path);
            }
            return images;
        }

        /// <summary>
        /// The bitmap's pixels as hex RGB, row by row.
        /// </summary>
        internal static string Pixels(Bitmap bitmap)
        {
            List<string> pixels = new List<string>();
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // The mask drops the alpha byte, leaving six lowercase hex digits of RGB.
                    pixels.Add((bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF).ToString("x6"));
                }
            }
            return string.Join(" ", pixels);
        }
    }
}
