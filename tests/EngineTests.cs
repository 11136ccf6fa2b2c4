/*
 * Checks PdfImgExtract's decoding on small PDFs built by TestPdf. The cases cover stream filters
 * and predictors, colour spaces, bit depths and Decode arrays, inline images, form XObjects, page
 * ranges, damaged or packed cross-references, and images that are skipped. Most checks compare a
 * bitmap through TestPdf.Pixels, so each expected string lists RGB values row by row. Lzw and
 * CmykJpeg build encoded data that TestPdf does not write itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using BitMiracle.LibJpeg.Classic;
using Xunit;

namespace ralnorio.Tests
{
    /// <summary>
    /// The rules that extraction rests on, each run through PdfImgExtract.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// Prepends 8-bit DeviceGray to the dictionary, so each sample byte shows as a grey pixel;
        /// for example, 10 becomes 0a0a0a.
        /// </summary>
        private static string Gray(string dictionary, byte[] data)
        {
            return Single(TestPdf.Image("/ColorSpace /DeviceGray /BitsPerComponent 8 " + dictionary, data));
        }

        private static string Single(byte[] pdf)
        {
            // Assert.Single fails unless exactly one image was extracted.
            return TestPdf.Pixels(Assert.Single(TestPdf.Extract(pdf)).Item2);
        }

        /// <summary>
        /// PDF LZW with 9 to 12-bit codes, the code length growing when the next code, plus
        /// earlyChange, reaches the next power of two.
        /// </summary>
        private static byte[] Lzw(byte[] data, int earlyChange)
        {
            // Table keys are strings whose chars are the byte values 0 to 255, one char per byte.
            // Codes 256 and 257 are the clear and end codes and are never keys.
            Dictionary<string, int> table = Enumerable.Range(0, 256).ToDictionary(i => ((char)i).ToString(), i => i);
            // Each entry is a code with its bit width; the stream starts with the 9-bit clear
            // code.
            List<int[]> codes = new List<int[]> { new[] { 256, 9 } };
            int codeLength = 9;
            string word = "";
            foreach (byte b in data)
            {
                if (table.ContainsKey(word + (char)b))
                {
                    word += (char)b;
                    continue;
                }
                codes.Add(new[] { table[word], codeLength });
                // The value table.Count + 2 is read before the insert, so the first new entry gets
                // 258. With earlyChange 1 the width becomes 10 right after code 511 is added
                // (table.Count 510); with 0 it changes only after code 512.
                table[word + (char)b] = table.Count + 2;
                if (table.Count + 1 + earlyChange >= 1 << codeLength)
                {
                    codeLength++;
                }
                word = ((char)b).ToString();
            }
            // The pending string and the end code 257 close the stream at the current width.
            codes.Add(new[] { table[word], codeLength });
            codes.Add(new[] { 257, codeLength });
            List<byte> output = new List<byte>();
            long bits = 0;
            int count = 0;
            foreach (int[] code in codes)
            {
                // Bits pile up most significant first. Older bits may shift out of the long, which
                // is harmless because only the lowest count bits are still unwritten.
                bits = bits << code[1] | (long)code[0];
                for (count += code[1]; count >= 8; count -= 8)
                {
                    output.Add((byte)(bits >> (count - 8)));
                }
            }
            // The last partial byte is padded with zero bits on the right.
            output.Add((byte)(bits << (8 - count)));
            return output.ToArray();
        }

        /// <summary>
        /// Each PNG row starts with its type byte. The Sub row 30,20 gives 30,50. The Up row adds
        /// the row above to 40,10, giving 70,60. The Average row gives 55+70/2=90 and
        /// 25+(90+60)/2=100. Paeth picks up (90) for the first byte and left (110) for the second,
        /// giving 110 and 130.
        /// </summary>
        [Fact]
        public void FiltersAndPredictorsGiveThePlainSamples()
        {
            // PNG rows of the types None, Sub, Up, Average and Paeth.
            Assert.Equal("0a0a0a 141414 1e1e1e 323232 464646 3c3c3c 5a5a5a 646464 6e6e6e 828282",
                Gray("/Width 2 /Height 5 /Filter /FlateDecode /DecodeParms << /Predictor 15 /Columns 2 >>",
                    TestPdf.Flate(new byte[] { 0, 10, 20, 1, 30, 20, 2, 40, 10, 3, 55, 25, 4, 20, 20 })));
            // TIFF predictor 2 adds each component to the same component of the pixel before it:
            // 10+5, 20+5 and 30+5 give 0f1923.
            Assert.Equal("0a141e 0f1923", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /DecodeParms << /Predictor 2 /Colors 3 /Columns 2 >>",
                TestPdf.Flate(new byte[] { 10, 20, 30, 5, 5, 5 }))));
            // At 1 bit, the TIFF differences add modulo 2: the bits 1111 give samples 1, 0, 1, 0,
            // shown as white and black.
            Assert.Equal("ffffff 000000 ffffff 000000", Single(TestPdf.Image("/Width 4 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /FlateDecode /DecodeParms << /Predictor 2 /BitsPerComponent 1 /Columns 4 >>",
                TestPdf.Flate(new byte[] { 0xF0 }))));
            byte[] text = Enumerable.Range(0, 3000).Select(i => (byte)"abcdefgh"[(i * 7919 + i / 7) % 8]).ToArray();
            // Each source byte is expected back as one grey pixel, its value repeated three times.
            string expected = string.Join(" ", text.Select(b => ((int)b).ToString("x2") + ((int)b).ToString("x2") + ((int)b).ToString("x2")));
            // Without DecodeParms the decoder must apply EarlyChange 1. The second run states 0
            // and needs codes to widen one step later.
            Assert.Equal(expected, Gray("/Width 60 /Height 50 /Filter /LZWDecode", Lzw(text, 1)));
            Assert.Equal(expected, Gray("/Width 60 /Height 50 /Filter /LZWDecode /DecodeParms << /EarlyChange 0 >>", Lzw(text, 0)));
            // Length byte 1 copies the next two bytes, and 254 repeats 7 three times (257 - 254).
            // Then 128 ends the data, so the trailing 9 is never read.
            Assert.Equal("010101 020202 070707 070707 070707", Gray("/Width 5 /Height 1 /Filter /RunLengthDecode", new byte[] { 1, 1, 2, 254, 7, 128, 9 }));
            // z stands for four zero bytes. The final group before ~> has two characters and gives
            // one byte, the last pixel 5a5a5a.
            Assert.Equal("000000 000000 000000 000000 0a0a0a 141414 1e1e1e 282828 323232 3c3c3c 464646 505050 5a5a5a",
                Gray("/Width 13 /Height 1 /Filter /ASCII85Decode", Encoding.ASCII.GetBytes("z$5=O01-A$&=o~>")));
            // Filters apply in array order: the hex text, with spaces between byte pairs, is
            // decoded first and its result is then inflated.
            Assert.Equal("abcdef 100000", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter [/ASCIIHexDecode /FlateDecode]",
                Encoding.ASCII.GetBytes(BitConverter.ToString(TestPdf.Flate(new byte[] { 0xAB, 0xCD, 0xEF, 0x10, 0, 0 })).Replace("-", " ") + ">"))));
            // The short name AHx is accepted, whitespace is skipped, and the odd final digit 1 is
            // read as 10.
            Assert.Equal("ababab cdcdcd efefef 101010", Gray("/Width 4 /Height 1 /Filter /AHx", Encoding.ASCII.GetBytes("ab cd\nef 1>")));
        }

        /// <summary>
        /// A 16x8 CMYK JPEG file at quality 100 whose left half holds the samples left and whose
        /// right half holds right.
        /// </summary>
        private static byte[] CmykJpeg(byte[] left, byte[] right)
        {
            jpeg_compress_struct compressor = new jpeg_compress_struct();
            MemoryStream jpeg = new MemoryStream();
            compressor.jpeg_stdio_dest(jpeg);
            compressor.Image_width = 16;
            compressor.Image_height = 8;
            compressor.Input_components = 4;
            compressor.In_color_space = J_COLOR_SPACE.JCS_CMYK;
            compressor.jpeg_set_defaults();
            // The second argument forces baseline-compatible quantisation tables.
            compressor.jpeg_set_quality(100, true);
            compressor.jpeg_start_compress(true);
            // One row of 16 pixels, eight left then eight right, is reused for all eight
            // scanlines.
            byte[][] row = { Enumerable.Range(0, 16).SelectMany(x => x < 8 ? left : right).ToArray() };
            for (int y = 0; y < 8; y++)
            {
                compressor.jpeg_write_scanlines(row, 1);
            }
            // The compression is finished before the stream's bytes are taken, so the file is
            // complete.
            compressor.jpeg_finish_compress();
            return jpeg.ToArray();
        }

        /// <summary>
        /// In the Indexed case, #52 in the name is R, so the base space is DeviceRGB. The escapes
        /// \n\r\( give the colour 0a0d28, and the 2-bit sample 3 lies past hival 2.
        /// </summary>
        [Fact]
        public void ColourSpacesBitDepthsAndDecodeArrays()
        {
            // Byte 0xB0 is the bits 10110000, and at 1 bit a set sample is white.
            Assert.Equal("ffffff 000000 ffffff ffffff 000000 000000 000000 000000", Single(TestPdf.Image("/Width 8 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 1", new byte[] { 0xB0 })));
            // CalGray is read as grey: 0x1B holds the 2-bit samples 0, 1, 2 and 3, scaled by 255/3
            // to 00, 55, aa and ff.
            Assert.Equal("000000 555555 aaaaaa ffffff", Single(TestPdf.Image("/Width 4 /Height 1 /ColorSpace /CalGray /BitsPerComponent 2", new byte[] { 0x1B })));
            // Decode [1 0] flips the 4-bit samples 0 and 15 to white and black.
            Assert.Equal("ffffff 000000", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 4 /Decode [1 0]", new byte[] { 0x0F })));
            // 16-bit samples keep their high byte: 0x8000 gives 80 and 0xFFFF gives ff.
            Assert.Equal("808080 ffffff", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 16", new byte[] { 0x80, 0, 0xFF, 0xFF })));
            // The Decode array inverts only red and blue, so 000000 becomes ff00ff and ffff00
            // becomes 00ffff.
            Assert.Equal("ff00ff 00ffff", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace [/CalRGB << /WhitePoint [0.95 1 1.09] >>] /BitsPerComponent 8 /Decode [1 0 0 1 1 0]",
                new byte[] { 0, 0, 0, 255, 255, 0 })));
            // CMYK all zero is white, full cyan is 00ffff, and full black is 000000.
            Assert.Equal("ffffff 00ffff 000000", Single(TestPdf.Image("/Width 3 /Height 1 /ColorSpace /DeviceCMYK /BitsPerComponent 8", new byte[] { 0, 0, 0, 0, 255, 0, 0, 0, 0, 0, 0, 255 })));
            // A JPEG file's inverted CMYK samples, as Adobe writes them, are turned back by /Decode.
            string cmykRow = string.Join(" ", Enumerable.Repeat("ff00ff", 8).Concat(Enumerable.Repeat("333300", 8)));
            // The left samples 255,0,255,255 invert to magenta 0,255,0,0, giving ff00ff. The right
            // samples 255,255,0,51 invert to full yellow with black at 204, and 255-204=51 gives
            // 333300.
            Assert.Equal(string.Join(" ", Enumerable.Repeat(cmykRow, 8)), Single(TestPdf.Image("/Width 16 /Height 8 /ColorSpace /DeviceCMYK /BitsPerComponent 8 /Filter /DCTDecode /Decode [1 0 1 0 1 0 1 0]",
                CmykJpeg(new byte[] { 255, 0, 255, 255 }, new byte[] { 255, 255, 0, 51 }))));
            // An ICCBased space with /N 3 is read as RGB; its profile stream, object 4, is empty.
            Assert.Equal("102030", Single(TestPdf.Pages("<< /XObject << /Im 3 0 R >> >>", new[] { "/Im Do" },
                TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace [/ICCBased 4 0 R] /BitsPerComponent 8", new byte[] { 16, 32, 48 }),
                TestPdf.Stream("/N 3", new byte[0]))));
            Assert.Equal("404040", Single(TestPdf.Pages("<< /XObject << /Im 3 0 R >> >>", new[] { "/Im Do" },
                TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace [/ICCBased 4 0 R] /BitsPerComponent 8", new byte[] { 64 }),
                TestPdf.Stream("/N 1 /Alternate /DeviceGray", new byte[0]))));
            // An index past the highest one takes the last colour; the table is a string with escapes.
            Assert.Equal("ff0000 0a0d28 ffff00 ffff00", Single(TestPdf.Image("/Width 4 /Height 1 /ColorSpace [/Indexed /Device#52GB 2 (\\377\\0\\0\\n\\r\\(\\377\\377\\0)] /BitsPerComponent 2", new byte[] { 0x1B })));
            // With this Range, a and b samples of 128 map to 0, so L alone decides the grey: an L
            // sample of 255 is white and 0 is black.
            Assert.Equal("ffffff 000000", Single(TestPdf.Image("/Width 2 /Height 1 /ColorSpace [/Lab << /WhitePoint [0.9505 1 1.089] /Range [-128 127 -128 127] >>] /BitsPerComponent 8",
                new byte[] { 255, 128, 128, 0, 128, 128 })));
        }

        [Fact]
        public void InlineImagesAreReadToTheirEnd()
        {
            // The first image's data is space, E, I, space, so its end comes from its size and not
            // from the EI inside the data. The image mask after it yields no image. /P is a colour
            // space named in the resources, and /D [1 0] swaps its indices 0 and 1.
            List<Tuple<int, Bitmap>> images = TestPdf.Extract(TestPdf.Pages("<< /ColorSpace << /P [/I /RGB 1 <ff0000 0000ff>] >> >>", new[]
            {
                "BI /W 4 /H 1 /CS /G /BPC 8 ID  EI  EI\nBI /IM true /W 8 /H 1 ID \x00 EI q BI /W 2 /H 1 /CS /P /BPC 1 /D [1 0] ID \x40 EI Q BI /W 2 /H 1 /CS /DeviceGray /BPC 8 /F /AHx ID 00ff> EI"
            }));
            Assert.Equal(new[] { "202020 454545 494949 202020", "0000ff ff0000", "000000 ffffff" }, images.Select(image => TestPdf.Pixels(image.Item2)));
        }

        [Fact]
        public void FormsAreWalkedWithTheirResourcesButNotWithinThemselves()
        {
            // Object 3 is the form /Loop, which lists itself as /Self. Object 4 has no resources
            // of its own, and its /Gray is found through the form that draws it. The page draws
            // /Loop twice and each pass yields the grey image once, so /Self Do adds nothing and
            // repeated draws are not merged.
            List<Tuple<int, Bitmap>> images = TestPdf.Extract(TestPdf.Pages("<< /XObject << /Loop 3 0 R >> >>", new[] { "/Loop Do /Loop Do" },
                TestPdf.Stream("/Subtype /Form /Resources << /XObject << /Self 3 0 R /Inner 4 0 R /Gray 5 0 R >> >>", TestPdf.Latin1.GetBytes("/Self Do /Inner Do")),
                TestPdf.Stream("/Subtype /Form", TestPdf.Latin1.GetBytes("/Gray Do")),
                TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0x33 })));
            Assert.Equal(new[] { "333333", "333333" }, images.Select(image => TestPdf.Pixels(image.Item2)));
        }

        [Fact]
        public void PageRangeEndsAtTheLastPageForZeroOrPastIt()
        {
            byte[] pdf = TestPdf.Pages("<< /XObject << /Im 3 0 R >> >>", new[] { "/Im Do", "/Im Do", "/Im Do" },
                TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[1]));
            // Item1 is the page number each image came from.
            Assert.Equal(new[] { 2, 3 }, TestPdf.Extract(pdf, null, 2, 0).Select(image => image.Item1));
            Assert.Equal(new[] { 1, 2 }, TestPdf.Extract(pdf, null, 1, 2).Select(image => image.Item1));
            Assert.Equal(new[] { 1, 2, 3 }, TestPdf.Extract(pdf, null, 1, 9).Select(image => image.Item1));
        }

        [Fact]
        public void BrokenCrossReferencesAreRebuiltAndObjectStreamsRead()
        {
            // The image is written with an indirect /Length; object 4 holds the value 1.
            byte[] pdf = TestPdf.Pages("<< /XObject << /Im 3 0 R >> >>", new[] { "/Im Do" },
                "<< /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8 /Length 4 0 R >>\nstream\n\x44\nendstream", "1");
            string text = TestPdf.Latin1.GetString(pdf);
            Assert.Equal("444444", Single(pdf));
            // Ten bytes inserted after the 9-character header put every offset in the table ten
            // bytes off.
            Assert.Equal("444444", Single(TestPdf.Latin1.GetBytes(text.Insert(9, "% shifted\n"))));
            // Cutting before xref removes the table and the trailer entirely.
            Assert.Equal("444444", Single(TestPdf.Latin1.GetBytes(text.Substring(0, text.IndexOf("xref")))));
            Assert.Equal("444444", Single(TestPdf.Latin1.GetBytes(text.Replace("/Length 4 0 R", "/Length 99"))));

            // Objects 1 to 3 in object stream 5; the image (4), the content (6) and the
            // cross-reference stream (7) stand on their own.
            string[] packed = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Count 1 /Kids [3 0 R] >>", "<< /Type /Page /Parent 2 0 R /Resources << /XObject << /Im 4 0 R >> >> /Contents 6 0 R >>" };
            // Header pairs give an object number and an offset from /First. Object 2 starts after
            // packed[0] and one joining space, and object 3 after both objects and two spaces. The
            // header ends with a space, so /First is its length.
            string header = "1 0 2 " + (packed[0].Length + 1) + " 3 " + (packed[0].Length + packed[1].Length + 2) + " ";
            string[] direct =
            {
                TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0x55 }),
                TestPdf.Stream("/Type /ObjStm /N 3 /First " + header.Length + " /Filter /FlateDecode", TestPdf.Flate(TestPdf.Latin1.GetBytes(header + string.Join(" ", packed)))),
                TestPdf.Stream("", TestPdf.Latin1.GetBytes("/Im Do"))
            };
            StringBuilder file = new StringBuilder("%PDF-1.5\n");
            // These are cross-reference rows under /W [1 2 1]. Object 0 is free, and objects 1 to
            // 3 are type 2 in object stream 5 at indices 0, 1 and 2.
            List<byte> entries = new List<byte> { 0, 0, 0, 0, 2, 0, 5, 0, 2, 0, 5, 1, 2, 0, 5, 2 };
            for (int number = 4; number <= 7; number++)
            {
                // Objects 4 to 7 are type 1 with a big-endian two-byte offset. Each row is added
                // before its object is written, so object 7, the cross-reference stream, lists its
                // own offset.
                entries.AddRange(new byte[] { 1, (byte)(file.Length >> 8), (byte)file.Length, 0 });
                file.Append(number).Append(" 0 obj\n").Append(number < 7 ? direct[number - 4] : TestPdf.Stream("/Type /XRef /Size 8 /W [1 2 1] /Root 1 0 R", entries.ToArray())).Append("\nendobj\n");
            }
            // Object 7's row starts at index 28, so entries 29 and 30 hold the offset that
            // startxref points to.
            file.Append("startxref\n").Append(entries[29] * 256 + entries[30]).Append("\n%%EOF\n");
            Assert.Equal("555555", Single(TestPdf.Latin1.GetBytes(file.ToString())));
        }

        [Fact]
        public void ImagesThatCannotBeDecodedAreSkippedWithAWarning()
        {
            TextWriter errors = Console.Error;
            StringWriter warnings = new StringWriter();
            Console.SetError(warnings);
            try
            {
                // Objects 3 to 6 are Fax, Ink, Mask and Gray. Only the fax filter and the
                // Separation space warn. The image mask gives neither a warning nor an image, and
                // the grey image is still extracted.
                List<Tuple<int, Bitmap>> images = TestPdf.Extract(TestPdf.Pages("<< /XObject << /Fax 3 0 R /Ink 4 0 R /Mask 5 0 R /Gray 6 0 R >> >>", new[] { "/Fax Do /Ink Do /Mask Do /Gray Do" },
                    TestPdf.Stream("/Subtype /Image /Width 8 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /CCITTFaxDecode", new byte[1]),
                    TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace [/Separation /Gold /DeviceCMYK 7 0 R] /BitsPerComponent 8", new byte[1]),
                    TestPdf.Stream("/Subtype /Image /Width 8 /Height 1 /ImageMask true /BitsPerComponent 1", new byte[1]),
                    TestPdf.Stream("/Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0x77 })));
                Assert.Equal("777777", TestPdf.Pixels(Assert.Single(images).Item2));
            }
            finally
            {
                Console.SetError(errors);
            }
            // The empty last item comes from the newline after the second warning.
            Assert.Equal(new[] { "Warning: page 1: an image is skipped, the CcittFax filter is not supported.", "Warning: page 1: an image is skipped, the Separation colour space is not supported.", "" },
                warnings.ToString().Replace("\r", "").Split('\n'));
        }
    }
}
