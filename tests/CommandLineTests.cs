/*
 * Runs the command-line program's own entry point in-process against PDF files written into a
 * fresh temporary folder, then checks both its printed lines and the image files it leaves there.
 * The constructor creates the folder and makes it the working directory, so relative PDF names and
 * the pdfimage_N outputs resolve inside it. Dispose switches back before deleting the folder. Run
 * swaps Console.Out around each call. Both of these are process-wide, which is why the assembly's
 * tests run one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

namespace ralnorio.Tests
{
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _startFolder = Environment.CurrentDirectory;

        public CommandLineTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            // The old directory is restored before the delete, so the folder being removed is no
            // longer the process's working directory.
            Environment.CurrentDirectory = _startFolder;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Runs the program's own Main in the test folder and gives what it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object array so that it reaches Main as its
                // single string[] parameter instead of being spread into separate arguments.
                Assembly.Load("pdfimgextractcmd").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Carriage returns are dropped so expectations can be written with \n alone, whatever
            // line ending Console uses.
            return output.ToString().Replace("\r", "");
        }

        /// <summary>
        /// Gives an 8x8 single-colour JPEG, used as DCTDecode data. Its decoded pixels are not
        /// fixed by lossy encoding, so it is only ever compared with itself decoded.
        /// </summary>
        internal static byte[] JpegBytes()
        {
            using (Bitmap picture = new Bitmap(8, 8))
            using (MemoryStream jpeg = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(picture))
                {
                    graphics.Clear(Color.FromArgb(200, 40, 40));
                }
                picture.Save(jpeg, ImageFormat.Jpeg);
                return jpeg.ToArray();
            }
        }

        [Fact]
        public void ExtractsAndSavesEveryImageOfEveryPage()
        {
            byte[] jpeg = JpegBytes();
            // Objects 3 to 7 are Rgb, Jpeg, Gray, Indexed and Form, in the order the resources
            // name them. Page 2 also holds a 2x1 inline image whose six bytes follow ID. The form
            // draws object 5 again through its own /Inner resource.
            File.WriteAllBytes("two pages.pdf", TestPdf.Pages(
                "<< /XObject << /Rgb 3 0 R /Jpeg 4 0 R /Gray 5 0 R /Indexed 6 0 R /Form 7 0 R >> >>",
                new[] { "/Rgb Do /Jpeg Do", "/Gray Do /Indexed Do BI /W 2 /H 1 /CS /RGB /BPC 8 ID \x01\x02\x03\x04\x05\x06 EI /Form Do" },
                TestPdf.Stream("/Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode", TestPdf.Flate(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 })),
                TestPdf.Stream("/Subtype /Image /Width 8 /Height 8 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", jpeg),
                TestPdf.Stream("/Subtype /Image /Width 3 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0, 128, 255 }),
                TestPdf.Stream("/Subtype /Image /Width 2 /Height 1 /ColorSpace [/Indexed /DeviceRGB 1 <00ff00 0000ff>] /BitsPerComponent 1", new byte[] { 0x40 }),
                TestPdf.Stream("/Subtype /Form /BBox [0 0 1 1] /Resources << /XObject << /Inner 5 0 R >> >>", TestPdf.Latin1.GetBytes("/Inner Do"))));
            // These are the expected pixels per output file, in drawing order. The JPEG at index 1
            // has none. The Indexed entry comes from byte 0x40, whose 1-bit indices 0 and 1 pick
            // 00ff00 and 0000ff.
            string[] expected =
            {
                "ff0000 00ff00 0000ff ffffff", null, "000000 808080 ffffff", "00ff00 0000ff", "010203 040506", "000000 808080 ffffff"
            };
            // Each pass writes pdfimage_1 to 6 again with a new extension. The upper-case argument
            // shows the format name is matched without regard to case.
            foreach (string format in new[] { "png", "bmp", "jpg" })
            {
                Assert.Equal("Page 1 - extracted image size: 2x2\nPage 1 - extracted image size: 8x8\nPage 2 - extracted image size: 3x1\n"
                    + "Page 2 - extracted image size: 2x1\nPage 2 - extracted image size: 2x1\nPage 2 - extracted image size: 3x1\n",
                    Run("/pdf:\"two pages.pdf\"", "/imgformat:" + format.ToUpper()));
                for (int i = 0; i < expected.Length; i++)
                {
                    using (Bitmap saved = new Bitmap("pdfimage_" + (i + 1) + "." + format))
                    {
                        // The expected width is 8 for the JPEG and 2 for the 2x2 RGB image. Every
                        // other image is one row high, so its width is the count of its expected
                        // pixels.
                        Assert.Equal(i == 1 ? 8 : i == 0 ? 2 : expected[i].Split(' ').Length, saved.Width);
                        // JPG output is lossy, so exact pixels are compared only for PNG and BMP.
                        if (format != "jpg" && i != 1)
                        {
                            Assert.Equal(expected[i], TestPdf.Pixels(saved));
                        }
                    }
                }
            }
            using (Bitmap saved = new Bitmap("pdfimage_2.png"))
            using (Bitmap original = new Bitmap(new MemoryStream(jpeg)))
            {
                Assert.Equal(TestPdf.Pixels(original), TestPdf.Pixels(saved));
            }
        }

        [Fact]
        public void OpensALockedFileWithTheUserPassword()
        {
            string locked = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", "aes-256.pdf");
            Assert.Equal("Page 1 - extracted image size: 2x2\nPage 1 - extracted image size: 3x1\n", Run("/pdf:" + locked, "/userpswd:secret"));
            Assert.Equal("Incorrect user password.\n", Run("/pdf:" + locked, "/userpswd:wrong"));
            // Two BMP files show that BMP is the format when /imgformat is absent.
            Assert.Equal(2, Directory.GetFiles(".", "pdfimage_*.bmp").Length);
        }

        [Fact]
        public void BadArgumentsAndFilesPrintTheirMessage()
        {
            const string usage = "Usage: pdfimgextractcmd.exe /pdf:source_pdf_file [/imgformat:bmp|jpg|png] [/userpswd:user_password]\nExample: pdfimgextractcmd.exe /pdf:source_file.pdf\n";
            // The file is a valid one-image PDF, so the run fails only on the format. The
            // empty-folder check then shows nothing was saved.
            File.WriteAllBytes("one.pdf", TestPdf.Image("/Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[1]));
            Assert.Equal("The specified image format is unknown.\n" + usage, Run("/pdf:one.pdf", "/imgformat:gif"));
            Assert.Equal("Invalid source pdf file name.\n" + usage, Run("/pdf:\"\""));
            Assert.Empty(Directory.GetFiles(".", "pdfimage_*"));
            Assert.Contains("missing.pdf", Run("/pdf:missing.pdf"));
            File.WriteAllText("text.pdf", "just text, no PDF here");
            // Non-PDF content gets its message without the usage text.
            Assert.Equal("The file is not a PDF document.\n", Run("/pdf:text.pdf"));
        }
    }
}
