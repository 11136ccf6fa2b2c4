using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ralnorio
{
    /// <summary>
    /// Turns an image's dictionary and data into a 24-bit RGB bitmap of the image's own size.
    /// </summary>
    internal static class ImageDecoder
    {
        /// <summary>
        /// The data comes with all filters applied but the one in unapplied; DCT data is a JPEG
        /// file. What cannot be decoded throws NotSupportedException.
        /// </summary>
        internal static Bitmap Decode(PdfDocument document, Dictionary<string, object> image, byte[] data, StreamKind? unapplied, Dictionary<string, object> resources)
        {
            if (unapplied == StreamKind.Dct)
            {
                using (MemoryStream jpeg = new MemoryStream(data))
                using (Bitmap decoded = new Bitmap(jpeg))
                {
                    return decoded.Clone(new Rectangle(0, 0, decoded.Width, decoded.Height), PixelFormat.Format24bppRgb);
                }
            }
            if (unapplied != null)
            {
                throw new NotSupportedException(string.Format("the {0} filter is not supported", unapplied));
            }
            PdfColorSpace colorSpace = PdfColorSpace.Parse(document, document.Get(image, "ColorSpace"), resources);
            int width = Convert.ToInt32(document.Get(image, "Width"));
            int height = Convert.ToInt32(document.Get(image, "Height"));
            int bits = Convert.ToInt32(document.Get(image, "BitsPerComponent"));
            if (bits != 1 && bits != 2 && bits != 4 && bits != 8 && bits != 16)
            {
                throw new NotSupportedException(string.Format("{0} bits per component are not supported", bits));
            }
            int components = colorSpace.Components;
            double[] decode = colorSpace.GetDefaultDecode(bits);
            List<object> decodeArray = document.Get(image, "Decode") as List<object>;
            for (int i = 0; decodeArray != null && i < decode.Length && i < decodeArray.Count; i++)
            {
                decode[i] = Convert.ToDouble(document.Resolve(decodeArray[i]));
            }
            long rowBits = ((long)width * components * bits + 7) / 8 * 8;
            if (data.Length * 8L < rowBits * height)
            {
                Array.Resize(ref data, (int)(rowBits * height / 8));
            }
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] pixels = new byte[locked.Stride * height];
            double maximum = (1 << bits) - 1;
            double[] values = new double[components];
            byte[] rgb = new byte[3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < components; c++)
                    {
                        int sample = StreamFilters.ReadBits(data, y * rowBits + ((long)x * components + c) * bits, bits);
                        values[c] = decode[c * 2] + sample * (decode[c * 2 + 1] - decode[c * 2]) / maximum;
                    }
                    colorSpace.ToRgb(values, rgb);
                    int pixel = y * locked.Stride + x * 3;
                    pixels[pixel] = rgb[2];
                    pixels[pixel + 1] = rgb[1];
                    pixels[pixel + 2] = rgb[0];
                }
            }
            Marshal.Copy(pixels, 0, locked.Scan0, pixels.Length);
            bitmap.UnlockBits(locked);
            return bitmap;
        }
    }
}
