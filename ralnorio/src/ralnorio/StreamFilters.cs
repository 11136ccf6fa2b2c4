/*
 * Maps filter names to StreamKind values and decodes the kinds that turn into plain bytes. Decode
 * picks the decoder for a kind and, for Flate and LZW, runs the result through Predict, which
 * reads /Predictor, /Colors, /BitsPerComponent and /Columns from the decode parameters through
 * document.Get. ReadBits and WriteBits give bit-level access for the TIFF predictor and the LZW
 * decoder, and DecodeAsciiHex also serves the parser for hex strings. Each decoder takes a whole
 * byte array and returns its output as another array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ralnorio
{
    /// <summary>
    /// The stream filters that give plain bytes: Flate with its predictors, LZW, RunLength,
    /// ASCIIHex and ASCII85.
    /// </summary>
    internal static class StreamFilters
    {
        /// <summary>
        /// Full names and their abbreviations map to one kind; the image codecs get their own
        /// kinds, and an unknown name gives Weird.
        /// </summary>
        internal static StreamKind GetKind(string filterName)
        {
            switch (filterName)
            {
                case "FlateDecode":
                case "Fl":
                    return StreamKind.Flate;
                case "LZWDecode":
                case "LZW":
                    return StreamKind.Lzw;
                case "RunLengthDecode":
                case "RL":
                    return StreamKind.RunLength;
                case "ASCIIHexDecode":
                case "AHx":
                    return StreamKind.AsciiHex;
                case "ASCII85Decode":
                case "A85":
                    return StreamKind.Ascii85;
                case "DCTDecode":
                case "DCT":
                    return StreamKind.Dct;
                case "CCITTFaxDecode":
                case "CCF":
                    return StreamKind.CcittFax;
                case "JBIG2Decode":
                    return StreamKind.Jbig2;
                case "JPXDecode":
                    return StreamKind.Jpx;
                default:
                    return StreamKind.Weird;
            }
        }

        internal static byte[] Decode(StreamKind kind, byte[] data, PdfDocument document, Dictionary<string, object> parameters)
        {
            switch (kind)
            {
                case StreamKind.Flate:
                    return Predict(Inflate(data), document, parameters);
                case StreamKind.Lzw:
                    // /EarlyChange defaults to 1 when missing or not an integer.
                    object earlyChange = document.Get(parameters, "EarlyChange");
                    return Predict(DecodeLzw(data, earlyChange is int ? (int)earlyChange : 1), document, parameters);
                case StreamKind.RunLength:
                    return DecodeRunLength(data);
                case StreamKind.AsciiHex:
                    return DecodeAsciiHex(data, 0);
                // Any kind not listed above, the image kinds and Weird included, reaches the
                // ASCII85 decoder.
                default:
                    return DecodeAscii85(data);
            }
        }

        /// <summary>
        /// Zlib data: the two header bytes are skipped and the rest is raw deflate.
        /// </summary>
        private static byte[] Inflate(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data, 2, Math.Max(0, data.Length - 2)))
            using (DeflateStream inflater = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                inflater.CopyTo(output);
                return output.ToArray();
            }
        }

        private static int GetInt(PdfDocument document, Dictionary<string, object> parameters, string key, int defaultValue)
        {
            object value = document.Get(parameters, key);
            // A real or missing value gives the default.
            return value is int ? (int)value : defaultValue;
        }

        /// <summary>
        /// Undoes a TIFF (2) or PNG (10 and up) predictor; each PNG row starts with its own filter
        /// type.
        /// </summary>
        private static byte[] Predict(byte[] data, PdfDocument document, Dictionary<string, object> parameters)
        {
            int predictor = GetInt(document, parameters, "Predictor", 1);
            // 1 or less, or a missing /Predictor, means no prediction.
            if (predictor < 2)
            {
                return data;
            }
            int colors = GetInt(document, parameters, "Colors", 1);
            int bits = GetInt(document, parameters, "BitsPerComponent", 8);
            int columns = GetInt(document, parameters, "Columns", 1);
            // Bytes per row, rounded up: 5 columns of 3 colors at 8 bits give 15; 10 columns of 1
            // color at 1 bit give 2.
            int rowLength = (columns * colors * bits + 7) / 8;
            // Bytes per pixel for the PNG neighbours, at least 1, so below 8 bits per pixel the
            // left neighbour is the previous byte.
            int pixelLength = Math.Max(1, colors * bits / 8);
            if (predictor == 2)
            {
                byte[] output = (byte[])data.Clone();
                int mask = (1 << bits) - 1;
                // TIFF predictor, on a copy at any bit depth: each sample from the second pixel on
                // adds the same component of the pixel to its left, modulo 2^bits, and going left
                // to right that sample is already decoded. row counts bytes, so row * 8 is a bit
                // offset; a trailing partial row is left as it is.
                for (int row = 0; row + rowLength <= output.Length; row += rowLength)
                {
                    for (int sample = colors; sample < columns * colors; sample++)
                    {
                        long position = row * 8L + (long)sample * bits;
                        WriteBits(output, position, bits, (ReadBits(output, position, bits) + ReadBits(output, position - colors * bits, bits)) & mask);
                    }
                }
                return output;
            }
            // Any predictor above 2 takes the PNG path: rows of rowLength + 1 bytes, the first
            // being the filter type; a trailing incomplete row is dropped.
            int rows = data.Length / (rowLength + 1);
            byte[] result = new byte[rows * rowLength];
            for (int row = 0; row < rows; row++)
            {
                int type = data[row * (rowLength + 1)];
                int input = row * (rowLength + 1) + 1;
                int start = row * rowLength;
                for (int i = 0; i < rowLength; i++)
                {
                    // Neighbours outside the image count as 0; they are read from result, so they
                    // are already decoded.
                    int left = i >= pixelLength ? result[start + i - pixelLength] : 0;
                    int up = row > 0 ? result[start + i - rowLength] : 0;
                    int upLeft = row > 0 && i >= pixelLength ? result[start + i - rowLength - pixelLength] : 0;
                    int value = data[input + i];
                    // Types 1 to 4 are Sub, Up, Average and Paeth; 0 and any other type keep the
                    // byte as it is. The byte cast below wraps the sums modulo 256.
                    switch (type)
                    {
                        case 1:
                            value += left;
                            break;
                        case 2:
                            value += up;
                            break;
                        case 3:
                            value += (left + up) / 2;
                            break;
                        case 4:
                            // Paeth picks the neighbour nearest left + up - upLeft, preferring
                            // left, then up: left 10, up 20, upLeft 15 give estimate 15 and
                            // distances 5, 5 and 0, so upLeft.
                            int estimate = left + up - upLeft;
                            int distanceLeft = Math.Abs(estimate - left);
                            int distanceUp = Math.Abs(estimate - up);
                            int distanceUpLeft = Math.Abs(estimate - upLeft);
                            value += distanceLeft <= distanceUp && distanceLeft <= distanceUpLeft ? left : distanceUp <= distanceUpLeft ? up : upLeft;
                            break;
                    }
                    result[start + i] = (byte)value;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads count bits (1 to 16) at a bit position, most significant first.
        /// </summary>
        internal static int ReadBits(byte[] data, long position, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++, position++)
            {
                // position >> 3 is the byte and 7 - (position & 7) the bit within it: three bits
                // of 0xB4 from position 0 read 101, which is 5.
                value = value << 1 | data[position >> 3] >> (int)(7 - (position & 7)) & 1;
            }
            return value;
        }

        private static void WriteBits(byte[] data, long position, int count, int value)
        {
            // Writes the low count bits of value, most significant first, setting or clearing each
            // bit and leaving the rest of the byte alone.
            for (int i = count - 1; i >= 0; i--, position++)
            {
                int mask = 1 << (int)(7 - (position & 7));
                data[position >> 3] = (byte)((value >> i & 1) != 0 ? data[position >> 3] | mask : data[position >> 3] & ~mask);
            }
        }

        /// <summary>
        /// Codes of 9 to 12 bits; 256 clears the table and 257 ends the data. With earlyChange 1
        /// the code length grows one code early.
        /// </summary>
        private static byte[] DecodeLzw(byte[] data, int earlyChange)
        {
            MemoryStream output = new MemoryStream();
            List<byte[]> table = new List<byte[]>();
            byte[] previous = null;
            int codeLength = 9;
            // The loop ends when fewer than codeLength bits remain, so trailing padding bits are
            // ignored.
            for (long position = 0; position + codeLength <= data.Length * 8L;)
            {
                int code = ReadBits(data, position, codeLength);
                position += codeLength;
                // The table starts empty, so the first code sets it up as a clear would: 256
                // single-byte entries plus placeholder slots for 256 and 257, with codes back to 9
                // bits.
                if (code == 256 || table.Count == 0)
                {
                    table.Clear();
                    for (int i = 0; i < 258; i++)
                    {
                        table.Add(new[] { (byte)i });
                    }
                    codeLength = 9;
                    previous = null;
                    if (code == 256)
                    {
                        continue;
                    }
                }
                // Decoding stops at end-of-data 257, at a code beyond the next free entry, or at
                // that entry when there is no previous string to build it from.
                if (code == 257 || code > table.Count || code == table.Count && previous == null)
                {
                    break;
                }
                // A code equal to the next free entry is the string not yet added: previous plus
                // its own first byte.
                byte[] entry = code < table.Count ? table[code] : Concat(previous, previous[0]);
                output.Write(entry, 0, entry.Length);
                // Each code after the first since a clear adds previous plus the first byte of
                // this entry, up to 4096 entries.
                if (previous != null && table.Count < 4096)
                {
                    table.Add(Concat(previous, entry[0]));
                }
                previous = entry;
                // With earlyChange 1 the length goes to 10 bits once the table holds 511 entries,
                // one before 512 would need it; with 0 it waits for 512. It never passes 12.
                if (table.Count + earlyChange >= 1 << codeLength && codeLength < 12)
                {
                    codeLength++;
                }
            }
            return output.ToArray();
        }

        private static byte[] Concat(byte[] first, byte last)
        {
            byte[] result = new byte[first.Length + 1];
            first.CopyTo(result, 0);
            result[first.Length] = last;
            return result;
        }

        private static byte[] DecodeRunLength(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // A length byte of 128 ends the data.
            for (int i = 0; i < data.Length && data[i] != 128;)
            {
                int length = data[i++];
                // 0 to 127 copy the next length + 1 bytes, fewer if the data runs out.
                if (length < 128)
                {
                    output.Write(data, i, Math.Min(length + 1, data.Length - i));
                    i += length + 1;
                }
                else if (i < data.Length)
                {
                    // 129 to 255 repeat the next byte 257 - length times, so 254 gives 3 copies;
                    // with no next byte the loop ends.
                    for (int repeat = 0; repeat < 257 - length; repeat++)
                    {
                        output.WriteByte(data[i]);
                    }
                    i++;
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Hex digit pairs from start up to '>', other characters passed over; a last lone digit
        /// counts as if 0 followed it. The parser reads hex strings with it too.
        /// </summary>
        internal static byte[] DecodeAsciiHex(byte[] data, int start)
        {
            MemoryStream output = new MemoryStream();
            // high holds a first digit waiting for its pair, or -1; bytes that are no hex digit,
            // such as white space, are passed over: 4 1> gives 0x41 and 7> gives 0x70.
            int high = -1;
            for (int i = start; i < data.Length && data[i] != '>'; i++)
            {
                int digit = HexValue(data[i]);
                if (digit >= 0 && high < 0)
                {
                    high = digit;
                }
                else if (digit >= 0)
                {
                    output.WriteByte((byte)(high * 16 + digit));
                    high = -1;
                }
            }
            if (high >= 0)
            {
                output.WriteByte((byte)(high * 16));
            }
            return output.ToArray();
        }

        private static int HexValue(int c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            // OR with 32 turns A to F into a to f and leaves lower case as it is, so F gives 15;
            // other bytes fall outside the range and give -1.
            c |= 32;
            return c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
        }

        /// <summary>
        /// Groups of five characters give four bytes, z gives four zeros, and a last group of n
        /// characters gives n - 1 bytes; ~> ends the data.
        /// </summary>
        private static byte[] DecodeAscii85(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // A long holds any five-digit group up to 85^5 - 1, which passes 2^32 - 1; only its
            // low 32 bits are written.
            long group = 0;
            int count = 0;
            for (int i = 0; i <= data.Length; i++)
            {
                // A virtual ~ after the last byte flushes a final group even when the data has no
                // ~>.
                int c = i < data.Length ? data[i] : '~';
                // z counts only at the start of a group; elsewhere it, like every other byte
                // outside ! to u, such as white space, is passed over.
                if (c == 'z' && count == 0)
                {
                    output.Write(new byte[4], 0, 4);
                }
                else if (c >= '!' && c <= 'u')
                {
                    group = group * 85 + c - '!';
                    if (++count == 5)
                    {
                        output.Write(new[] { (byte)(group >> 24), (byte)(group >> 16), (byte)(group >> 8), (byte)group }, 0, 4);
                        group = 0;
                        count = 0;
                    }
                }
                else if (c == '~')
                {
                    // A final group of n characters is padded to five with u digits, value 84, and
                    // gives n - 1 bytes; a lone leftover character gives none.
                    if (count > 1)
                    {
                        for (int pad = count; pad < 5; pad++)
                        {
                            group = group * 85 + 84;
                        }
                        output.Write(new[] { (byte)(group >> 24), (byte)(group >> 16), (byte)(group >> 8), (byte)group }, 0, count - 1);
                    }
                    break;
                }
            }
            return output.ToArray();
        }
    }
}
