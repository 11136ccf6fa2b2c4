/*
 * Checks FileCipher with keys loaded from files. It covers round trips for text, bytes and whole
 * files, and the exceptions raised by a missing file, a wrong key, a key of 10 bytes and a key
 * file with an extra newline. Each test has its own temporary folder, removed in Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ralnorio;
using Xunit;

namespace ralnorio.Tests
{
    public class FileCipherTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public FileCipherTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private CipherKey KeyFromFile(string text, TextContent contentType)
        {
            // Each key gets a unique file name, so several keys can share one test's folder.
            string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".key");
            File.WriteAllText(path, text);
            return FileCipher.LoadKey(path, contentType);
        }

        [Fact]
        public void KeyFileEncryptsAndDecryptsTextBytesAndFiles()
        {
            CipherKey key = KeyFromFile("correct horse battery staple", TextContent.Text);
            // The non-ASCII text checks that text survives the trip to bytes and back.
            Assert.Equal("Grüße, world", FileCipher.DecryptToString(key, FileCipher.EncryptToBytes(key, "Grüße, world")));
            byte[] data = { 0, 1, 2, 250, 255 };
            // Bytes 0 and 255 cover both ends of the byte range through the string form.
            Assert.Equal(data, FileCipher.DecryptToBytes(key, FileCipher.EncryptToString(key, data)));
            string plainFile = Path.Combine(_folder, "plain.bin");
            string outputFile = Path.Combine(_folder, "output.bin");
            byte[] fileBytes = new byte[1000];
            new Random(7).NextBytes(fileBytes);
            File.WriteAllBytes(plainFile, fileBytes);
            FileCipher.DecryptToFile(key, FileCipher.EncryptFile(key, plainFile), outputFile);
            Assert.Equal(fileBytes, File.ReadAllBytes(outputFile));
        }

        [Fact]
        public void FailuresAreReported()
        {
            CipherKey key = KeyFromFile("first key", TextContent.Text);
            string missing = Path.Combine(_folder, "missing.bin");
            // Throws needs exactly CipherException, and the message must name the missing path.
            CipherException error = Assert.Throws<CipherException>(() => FileCipher.EncryptFile(key, missing));
            Assert.Contains(missing, error.Message);

            // Made once by EncryptToString with the key text "first key"; fixed bytes keep the
            // wrong-key case from depending on a random IV.
            string encrypted = "CVe3i9Xlg35kwTBlkd3/rjWOe/kd7WYvWjFyYYBlyLY=";
            Assert.Equal("secret", FileCipher.DecryptToString(key, Convert.FromBase64String(encrypted)));
            CipherKey otherKey = KeyFromFile("second key", TextContent.Text);
            Assert.Throws<CipherException>(() => FileCipher.DecryptBytes(otherKey, Convert.FromBase64String(encrypted)));

            CipherKey shortKey = KeyFromFile(Convert.ToBase64String(new byte[10]), TextContent.Base64);
            // ThrowsAny accepts CryptographicException or any type derived from it; the short key
            // is refused when used.
            Assert.ThrowsAny<CryptographicException>(() => FileCipher.EncryptToBytes(shortKey, "data"));

            // The trailing newline changes the key, so it no longer decrypts what "first key"
            // made.
            CipherKey withNewline = KeyFromFile("first key\n", TextContent.Text);
            Assert.Throws<CipherException>(() => FileCipher.DecryptBytes(withNewline, Convert.FromBase64String(encrypted)));
        }
    }
}
