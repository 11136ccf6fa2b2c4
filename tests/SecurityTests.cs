/*
 * Opens encrypted fixture files through TestPdf.Extract. Each of five handlers must yield both
 * images with the user password, and throw UnauthorizedAccessException with a wrong or absent one.
 * A file with an empty user password opens when none is given.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ralnorio.Tests
{
    /// <summary>
    /// The fixtures are one page with two images, locked by qpdf with the user password "secret"
    /// (aes-128-no-password.pdf with an empty one).
    /// </summary>
    public class SecurityTests
    {
        private static byte[] Fixture(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name));
        }

        [Theory]
        [InlineData("rc4-40.pdf")]
        [InlineData("rc4-128.pdf")]
        [InlineData("aes-128.pdf")]
        [InlineData("aes-256.pdf")]
        [InlineData("aes-256-r5.pdf")]
        public void EachHandlerOpensWithTheUserPasswordOnly(string name)
        {
            Assert.Equal(new[] { "ff0000 00ff00 0000ff ffffff", "000000 808080 ffffff" }, TestPdf.Extract(Fixture(name), "secret").Select(image => TestPdf.Pixels(image.Item2)));
            Assert.Equal("Incorrect user password.", Assert.Throws<UnauthorizedAccessException>(() => TestPdf.Extract(Fixture(name), "wrong")).Message);
            // Without a password the empty one is tried, and it fails here too.
            Assert.Throws<UnauthorizedAccessException>(() => TestPdf.Extract(Fixture(name)));
        }

        [Fact]
        public void AnEmptyUserPasswordIsTriedWhenNoneIsGiven()
        {
            Assert.Equal(2, TestPdf.Extract(Fixture("aes-128-no-password.pdf")).Count);
        }
    }
}
