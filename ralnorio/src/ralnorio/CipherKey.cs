namespace ralnorio
{
    /// <summary>
    /// What a key file's text is: a passphrase whose SHA-256 is the key, every character counted,
    /// or the Base64 form of the key bytes themselves (16, 24 or 32 of them).
    /// </summary>
    internal enum TextContent
    {
        Text,
        Base64
    }

    internal class CipherKey
    {
        public TextContent ContentType { get; set; }

        public string KeyText { get; set; }
    }
}
