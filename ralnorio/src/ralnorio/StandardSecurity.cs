/*
 * Checks a user password against the encryption dictionary, derives the file key, then decrypts
 * the strings and stream data of objects read from the file. The constructor picks the string and
 * stream methods, verifies the password by recomputing U (MD5 and RC4 up to revision 4, SHA-2 and
 * AES from 5), keeps the key in _key, and throws when no key was found. Decrypt then walks an
 * object, replacing each string and stream's data using a per-object key for RC4 and AESV2, or the
 * file key itself for AESV3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ralnorio
{
    /// <summary>
    /// The standard security handler: opens a file with its user password and decrypts its
    /// strings and streams, with RC4 (revisions 2 and 3), AESV2 (revision 4) or AESV3 (revisions
    /// 5 and 6).
    /// </summary>
    internal class StandardSecurity
    {
        /// <summary>
        /// The 32-byte padding string of the standard security handler; a password is completed to
        /// 32 bytes from its start, and revision 2 encrypts it whole for the U check.
        /// </summary>
        private static readonly byte[] Padding =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// The file key, set only when the password check passes; AESV3 uses it directly and the
        /// other methods derive a per-object key from it.
        /// </summary>
        private readonly byte[] _key;
        private readonly string _stringMethod;
        private readonly string _streamMethod;

        /// <summary>
        /// A wrong password throws UnauthorizedAccessException.
        /// </summary>
        internal StandardSecurity(PdfDocument document, Dictionary<string, object> encrypt, byte[] id, string password)
        {
            // V defaults to 0; below 4 there are no crypt filters and both methods are RC4, named
            // V2.
            int version = Convert.ToInt32(document.Get(encrypt, "V") ?? 0);
            int revision = Convert.ToInt32(document.Get(encrypt, "R"));
            byte[] owner = (byte[])document.Get(encrypt, "O");
            byte[] user = (byte[])document.Get(encrypt, "U");
            _stringMethod = version >= 4 ? GetMethod(document, encrypt, "StrF") : "V2";
            _streamMethod = version >= 4 ? GetMethod(document, encrypt, "StmF") : "V2";
            if (!"Standard".Equals(document.Get(encrypt, "Filter")))
            {
                throw new NotSupportedException("Only the standard security handler is supported.");
            }
            if (revision >= 5)
            {
                // Revisions 5 and 6 take the password as UTF-8 cut to 127 bytes; U holds a 32-byte
                // hash, an 8-byte validation salt at 32 and an 8-byte key salt at 40.
                byte[] secret = Encoding.UTF8.GetBytes(password).Take(127).ToArray();
                if (Hash(secret, user.Skip(32).Take(8), revision).SequenceEqual(user.Take(32)))
                {
                    byte[] userKey = (byte[])document.Get(encrypt, "UE");
                    // The hash with the key salt decrypts the 32-byte UE entry into the file key,
                    // with an IV of 16 zero bytes.
                    _key = AesDecryptor.Decrypt(Hash(secret, user.Skip(40).Take(8), revision), new byte[16], userKey, 0, 32);
                }
            }
            else
            {
                // Key length in bytes: 5 for revision 2, otherwise /Length bits over 8, so a
                // missing /Length gives 5 and /Length 128 gives 16.
                int length = revision == 2 ? 5 : Convert.ToInt32(document.Get(encrypt, "Length") ?? 40) / 8;
                int permissions = Convert.ToInt32(document.Get(encrypt, "P"));
                // MD5 input: the Latin-1 password padded or cut to 32 bytes, the first 32 bytes of
                // O, the four bytes of P as BitConverter gives them, then the file ID.
                IEnumerable<byte> input = PdfParser.Latin1.GetBytes(password).Concat(Padding).Take(32).Concat(owner.Take(32)).Concat(BitConverter.GetBytes(permissions)).Concat(id);
                if (revision >= 4 && false.Equals(document.Get(encrypt, "EncryptMetadata")))
                {
                    input = input.Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }
                byte[] key = Md5.Hash(input.ToArray()).Take(length).ToArray();
                // Revision 3 and up rehash the truncated key 50 more times.
                for (int i = 0; revision >= 3 && i < 50; i++)
                {
                    key = Md5.Hash(key).Take(length).ToArray();
                }
                // Revision 2 expects U to be the padding encrypted with the key, 32 bytes;
                // revision 3 and up encrypt the MD5 of padding and ID, 16 bytes, then 19 more
                // times with each key byte XORed with 1 to 19.
                byte[] check = revision == 2 ? Rc4(key, Padding) : Rc4(key, Md5.Hash(Padding.Concat(id).ToArray()));
                for (int i = 1; revision >= 3 && i < 20; i++)
                {
                    check = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), check);
                }
                // The compare length follows check, so revisions 3 and 4 match only the first 16
                // bytes of U.
                if (check.SequenceEqual(user.Take(check.Length)))
                {
                    _key = key;
                }
            }
            if (_key == null)
            {
                throw new UnauthorizedAccessException("Incorrect user password.");
            }
        }

        /// <summary>
        /// The method (None, V2, AESV2 or AESV3) of the crypt filter named under key; Identity
        /// and a missing name mean none.
        /// </summary>
        private static string GetMethod(PdfDocument document, Dictionary<string, object> encrypt, string key)
        {
            // A missing StrF or StmF counts as Identity; a named filter without CFM also gives
            // None, so its data stays as read.
            string name = document.Get(encrypt, key) as string ?? "Identity";
            Dictionary<string, object> filters = document.Get(encrypt, "CF") as Dictionary<string, object>;
            Dictionary<string, object> filter = document.Get(filters, name) as Dictionary<string, object>;
            return name == "Identity" ? "None" : document.Get(filter, "CFM") as string ?? "None";
        }

        /// <summary>
        /// The revision 5 hash, SHA-256 of password and salt; revision 6 goes on with rounds of
        /// AES-128 and SHA-256, 384 or 512 as the user password's hash.
        /// </summary>
        private static byte[] Hash(byte[] password, IEnumerable<byte> salt, int revision)
        {
            // For revision 5 the loop below never runs and this SHA-256 is the result.
            byte[] hash = SHA256.Create().ComputeHash(password.Concat(salt).ToArray());
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                byte[] encrypted = null;
                // Revision 6 runs at least 64 rounds, then goes on while the last byte of the
                // latest AES output exceeds round - 32; since that byte is at most 255 it ends by
                // round 288. The round < 64 test comes first, so encrypted is set before it is
                // read.
                for (int round = 0; revision >= 6 && (round < 64 || encrypted[encrypted.Length - 1] > round - 32); round++)
                {
                    byte[] block = password.Concat(hash).ToArray();
                    // 64 copies make the length a multiple of 16 whatever the password length,
                    // which AES without padding needs.
                    byte[] repeated = new byte[block.Length * 64];
                    for (int i = 0; i < 64; i++)
                    {
                        block.CopyTo(repeated, i * block.Length);
                    }
                    // Key and IV come from the first 32 bytes of the current hash, which may be
                    // 32, 48 or 64 bytes long.
                    aes.Key = hash.Take(16).ToArray();
                    aes.IV = hash.Skip(16).Take(16).ToArray();
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        encrypted = encryptor.TransformFinalBlock(repeated, 0, repeated.Length);
                    }
                    // Since 256 leaves 1 modulo 3, the byte sum modulo 3 equals the 16 bytes read
                    // as one number modulo 3; it picks SHA-256, SHA-384 or SHA-512.
                    int remainder = encrypted.Take(16).Sum(b => b) % 3;
                    HashAlgorithm next = remainder == 0 ? (HashAlgorithm)SHA256.Create() : remainder == 1 ? (HashAlgorithm)SHA384.Create() : SHA512.Create();
                    hash = next.ComputeHash(encrypted);
                }
            }
            // Only 32 bytes are returned, the size of the hash stored in U.
            return hash.Take(32).ToArray();
        }

        private static byte[] Rc4(byte[] key, byte[] data)
        {
            // Key schedule: permutes 0 to 255 with the key bytes repeated; the key must hold at
            // least one byte.
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte swap = s[i];
                s[i] = s[j];
                s[j] = swap;
            }
            byte[] output = new byte[data.Length];
            // The keystream is XORed over the data, so one call both encrypts and decrypts.
            for (int k = 0, i = 0, j = 0; k < data.Length; k++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte swap = s[i];
                s[i] = s[j];
                s[j] = swap;
                output[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
            }
            return output;
        }

        /// <summary>
        /// Decrypts the strings and the stream data in an object read from the file; a
        /// cross-reference stream stays as it is.
        /// </summary>
        internal object Decrypt(object value, int number, int generation)
        {
            // Strings come back as new arrays; arrays and dictionaries are changed in place and
            // returned as the same object; names, numbers, booleans, null, references and
            // operators pass through unchanged.
            byte[] text = value as byte[];
            List<object> array = value as List<object>;
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            PdfStream stream = value as PdfStream;
            if (text != null)
            {
                return Decrypt(text, _stringMethod, number, generation);
            }
            for (int i = 0; array != null && i < array.Count; i++)
            {
                array[i] = Decrypt(array[i], number, generation);
            }
            // The keys are copied to a list first, since assigning to the dictionary while
            // enumerating its Keys would throw.
            foreach (string key in dictionary == null ? new List<string>() : dictionary.Keys.ToList())
            {
                dictionary[key] = Decrypt(dictionary[key], number, generation);
            }
            // A cross-reference stream is left whole, dictionary included; any other stream has
            // its dictionary's strings and then its data decrypted.
            if (stream != null && !"XRef".Equals(stream.Dictionary.ContainsKey("Type") ? stream.Dictionary["Type"] : null))
            {
                Decrypt(stream.Dictionary, number, generation);
                stream.Data = Decrypt(stream.Data, _streamMethod, number, generation);
            }
            return value;
        }

        /// <summary>
        /// RC4 and AESV2 use a key of the file key, the object's number and generation (and "sAlT"
        /// for AES); AESV3 uses the file key. AES data starts with its IV and ends with its padding.
        /// </summary>
        private byte[] Decrypt(byte[] data, string method, int number, int generation)
        {
            // None and any unrecognised method return the data unchanged.
            if (method != "V2" && method != "AESV2" && method != "AESV3")
            {
                return data;
            }
            byte[] key = _key;
            if (method != "AESV3")
            {
                // Adds the low three bytes of the object number and low two of the generation, in
                // BitConverter order; the MD5 is cut to key length plus 5, at most 16, so a 5-byte
                // key gives 10 bytes.
                IEnumerable<byte> input = _key.Concat(BitConverter.GetBytes(number).Take(3)).Concat(BitConverter.GetBytes(generation).Take(2));
                key = Md5.Hash((method == "AESV2" ? input.Concat(Encoding.ASCII.GetBytes("sAlT")) : input).ToArray()).Take(Math.Min(_key.Length + 5, 16)).ToArray();
            }
            if (method == "V2")
            {
                return Rc4(key, data);
            }
            // Fewer than 32 bytes cannot hold the 16-byte IV and one block, and give an empty
            // result.
            if (data.Length < 32)
            {
                return new byte[0];
            }
            byte[] plain = AesDecryptor.Decrypt(key, data.Take(16).ToArray(), data, 16, data.Length - 16);
            // A last byte from 1 to 16 is taken as the padding length and that many bytes are
            // dropped; any other value leaves the plaintext whole.
            int padding = plain[plain.Length - 1];
            return plain.Take(padding >= 1 && padding <= 16 ? plain.Length - padding : plain.Length).ToArray();
        }
    }
}
