using System;
using System.Collections.Generic;
using System.Drawing;

namespace ralnorio
{
    /// <summary>
    /// Walks what a page draws and hands on every image it paints: image XObjects drawn by Do,
    /// those inside form XObjects, and inline images. Image masks are passed over.
    /// </summary>
    internal class ContentScanner
    {
        /// <summary>
        /// The full keys of an inline image's abbreviated ones. The abbreviated names of colour
        /// spaces and filters are known to PdfColorSpace and StreamFilters as they are.
        /// </summary>
        private static readonly Dictionary<string, string> InlineKeys = new Dictionary<string, string>
        {
            { "BPC", "BitsPerComponent" }, { "CS", "ColorSpace" }, { "D", "Decode" }, { "DP", "DecodeParms" },
            { "F", "Filter" }, { "H", "Height" }, { "W", "Width" }, { "IM", "ImageMask" }, { "I", "Interpolate" }
        };

        private readonly PdfDocument _document;
        private readonly int _pageNumber;
        private readonly Action<Bitmap> _imageFound;
        private readonly HashSet<PdfStream> _openForms = new HashSet<PdfStream>();

        internal ContentScanner(PdfDocument document, int pageNumber, Action<Bitmap> imageFound)
        {
            _document = document;
            _pageNumber = pageNumber;
            _imageFound = imageFound;
        }

        internal void ScanPage(Dictionary<string, object> page)
        {
            object contents = _document.Get(page, "Contents");
            List<byte> content = new List<byte>();
            foreach (object part in contents as List<object> ?? new List<object> { contents })
            {
                PdfStream stream = _document.Resolve(part) as PdfStream;
                if (stream != null)
                {
                    content.AddRange(_document.Decode(stream));
                    content.Add(10);
                }
            }
            Scan(content.ToArray(), _document.Get(page, "Resources") as Dictionary<string, object>);
        }

        private void Scan(byte[] content, Dictionary<string, object> resources)
        {
            PdfParser parser = new PdfParser(content, 0, null);
            object lastOperand = null;
            while (!parser.AtEnd)
            {
                object token = parser.ReadObject();
                PdfOperator keyword = token as PdfOperator;
                if (keyword == null)
                {
                    lastOperand = token;
                    continue;
                }
                if (keyword.Name == "Do" && lastOperand is string)
                {
                    Draw(_document.Get(_document.Get(resources, "XObject") as Dictionary<string, object>, (string)lastOperand) as PdfStream, resources);
                }
                else if (keyword.Name == "BI")
                {
                    ReadInlineImage(parser, content, resources);
                }
                lastOperand = null;
            }
        }

        /// <summary>
        /// An image is extracted; a form is walked with its own resources, or those of whatever
        /// draws it, unless it is already being walked.
        /// </summary>
        private void Draw(PdfStream xobject, Dictionary<string, object> resources)
        {
            if (xobject == null)
            {
                return;
            }
            object subtype = _document.Get(xobject.Dictionary, "Subtype");
            if ("Image".Equals(subtype))
            {
                Extract(xobject.Dictionary, xobject.Data, resources);
            }
            else if ("Form".Equals(subtype) && _openForms.Add(xobject))
            {
                Scan(_document.Decode(xobject), _document.Get(xobject.Dictionary, "Resources") as Dictionary<string, object> ?? resources);
                _openForms.Remove(xobject);
            }
        }

        /// <summary>
        /// Reads BI's keys up to ID, then the data up to EI: its computed size
        /// when it has no filter, else up to an EI between white space.
        /// </summary>
        private void ReadInlineImage(PdfParser parser, byte[] content, Dictionary<string, object> resources)
        {
            Dictionary<string, object> image = new Dictionary<string, object>();
            while (true)
            {
                object key = parser.ReadObject();
                if (key is PdfOperator && ((PdfOperator)key).Name == "ID")
                {
                    break;
                }
                string name = key as string ?? "";
                image[InlineKeys.ContainsKey(name) ? InlineKeys[name] : name] = parser.ReadObject();
            }
            int start = parser.Position + 1;
            int end = -1;
            if (!image.ContainsKey("Filter"))
            {
                try
                {
                    int components = true.Equals(_document.Get(image, "ImageMask")) ? 1 : PdfColorSpace.Parse(_document, image["ColorSpace"], resources).Components;
                    end = start + ((Convert.ToInt32(image["Width"]) * components * Convert.ToInt32(image["BitsPerComponent"]) + 7) / 8) * Convert.ToInt32(image["Height"]);
                }
                catch (Exception)
                {
                    // The size is not known here; the search below finds the end.
                }
            }
            if (end < 0 || end > content.Length)
            {
                end = start;
                while (end + 2 <= content.Length && !(content[end] == 'E' && content[end + 1] == 'I' && PdfParser.IsWhite(content[end - 1]) && (end + 2 == content.Length || PdfParser.IsWhite(content[end + 2]))))
                {
                    end++;
                }
            }
            byte[] data = new byte[Math.Max(0, Math.Min(end, content.Length) - start)];
            Array.Copy(content, start, data, 0, data.Length);
            parser.Position = end;
            parser.ReadObject();
            Extract(image, data, resources);
        }

        private void Extract(Dictionary<string, object> image, byte[] data, Dictionary<string, object> resources)
        {
            if (true.Equals(_document.Get(image, "ImageMask")))
            {
                return;
            }
            try
            {
                StreamKind? unapplied;
                byte[] decoded = _document.Decode(image, data, out unapplied);
                _imageFound(ImageDecoder.Decode(_document, image, decoded, unapplied, resources));
            }
            catch (NotSupportedException error)
            {
                Console.Error.WriteLine("Warning: page {0}: an image is skipped, {1}.", _pageNumber, error.Message);
            }
        }
    }
}
