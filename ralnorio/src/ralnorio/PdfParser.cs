/*
 * Turns PDF syntax in a byte array into plain .NET values and the PdfReference, PdfStream and
 * PdfOperator classes. One parser works over one array through a Position cursor that every read
 * advances, so a caller can set Position to an offset and call ReadObject to get the object there.
 * ReadObject looks at the first byte after white space and comments and hands off to the name,
 * string, array, dictionary, number and keyword readers, which call back into it for nested
 * objects. A dictionary followed by the stream keyword becomes a PdfStream, and the document, when
 * given, resolves an indirect /Length; the same parser yields content-stream operators as
 * PdfOperator values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ralnorio
{
    /// <summary>
    /// Reads PDF objects from a byte array, from the file itself or from a content stream.
    /// </summary>
    internal class PdfParser
    {
        /// <summary>
        /// One character a byte, as names and keywords are read.
        /// </summary>
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly byte[] _data;
        private readonly PdfDocument _document;
        /// <summary>
        /// Index of the next unread byte; callers may move it, and SkipWhite, AtEnd and each reader
        /// leave it just past what they consumed.
        /// </summary>
        internal int Position;

        /// <summary>
        /// The document, when given, resolves an indirect stream /Length.
        /// </summary>
        internal PdfParser(byte[] data, int position, PdfDocument document)
        {
            _data = data;
            Position = position;
            _document = document;
        }

        internal static bool IsWhite(int c)
        {
            // The six PDF white-space bytes: NUL, tab, line feed, form feed, carriage return and
            // space.
            return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
        }

        internal static bool IsDelimiter(int c)
        {
            // The ten PDF delimiters; each ends a name, number or keyword in ReadRegular.
            return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }

        /// <summary>
        /// True when only white space and comments are left.
        /// </summary>
        internal bool AtEnd
        {
            get
            {
                // Getting this property moves Position past white space and comments, so
                // ReadObject can test _data[Position] right after asking it.
                SkipWhite();
                return Position >= _data.Length;
            }
        }

        internal void SkipWhite()
        {
            while (Position < _data.Length)
            {
                // A comment runs up to, not including, its end-of-line byte, which the next pass
                // skips as white space.
                if (_data[Position] == '%')
                {
                    while (Position < _data.Length && _data[Position] != 10 && _data[Position] != 13)
                    {
                        Position++;
                    }
                }
                else if (IsWhite(_data[Position]))
                {
                    Position++;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the next object. Two integers followed by R make a reference, and a dictionary
        /// followed by the stream keyword makes a stream.
        /// </summary>
        internal object ReadObject()
        {
            if (AtEnd)
            {
                throw new InvalidDataException("Unexpected end of PDF data.");
            }
            byte c = _data[Position];
            if (c == '/')
            {
                return ReadName();
            }
            if (c == '(')
            {
                return ReadLiteralString();
            }
            // Elements are read recursively until a closing bracket, which is then stepped over.
            if (c == '[')
            {
                Position++;
                List<object> array = new List<object>();
                while (!AtEnd && _data[Position] != ']')
                {
                    array.Add(ReadObject());
                }
                Position++;
                return array;
            }
            // Two angle brackets open a dictionary; one opens a hex string.
            if (c == '<' && Peek(1) == '<')
            {
                return ReadDictionary();
            }
            if (c == '<')
            {
                return ReadHexString();
            }
            // Only ), >, ], { and } can get here, since comments were skipped and the other
            // delimiters were handled above; each comes back alone as a one-character operator.
            if (IsDelimiter(c))
            {
                Position++;
                return new PdfOperator(((char)c).ToString());
            }
            if (c == '+' || c == '-' || c == '.' || (c >= '0' && c <= '9'))
            {
                return ReadNumberOrReference();
            }
            // The first byte is neither white nor a delimiter, so the word has at least one
            // character; anything but the three literal keywords, such as obj or an operator,
            // becomes a PdfOperator.
            string word = ReadRegular();
            switch (word)
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                    return null;
                default:
                    return new PdfOperator(word);
            }
        }

        private int Peek(int offset)
        {
            // Gives -1 past the end, which none of the byte tests made on it matches.
            return Position + offset < _data.Length ? _data[Position + offset] : -1;
        }

        private string ReadRegular()
        {
            int start = Position;
            while (Position < _data.Length && !IsWhite(_data[Position]) && !IsDelimiter(_data[Position]))
            {
                Position++;
            }
            return Latin1.GetString(_data, start, Position - start);
        }

        private object ReadNumberOrReference()
        {
            string text = ReadRegular();
            // A dot, or text that is no int (a lone sign, a value beyond int range), makes a real;
            // text that does not parse as a double gives 0.0.
            if (text.IndexOf('.') >= 0 || !int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number))
            {
                double real;
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real);
                return real;
            }
            // Looks ahead for a generation number and R, so 12 0 R returns PdfReference(12, 0).
            int start = Position;
            SkipWhite();
            if (Peek(0) >= '0' && Peek(0) <= '9')
            {
                string generation = ReadRegular();
                SkipWhite();
                // R must stand alone, so 1 0 RG in a content stream is not taken for a reference.
                if (Peek(0) == 'R' && (Peek(1) == -1 || IsWhite(Peek(1)) || IsDelimiter(Peek(1))) && int.TryParse(generation, out int generationNumber))
                {
                    Position++;
                    return new PdfReference(number, generationNumber);
                }
            }
            // Anything else, such as 12 0 obj, rewinds to just after the first number, which is
            // returned; the next read sees the 0 again.
            Position = start;
            return number;
        }

        /// <summary>
        /// A name without its slash, with #xx escapes resolved; each byte becomes one character.
        /// </summary>
        private string ReadName()
        {
            Position++;
            StringBuilder name = new StringBuilder(ReadRegular());
            // Escapes are replaced right to left so each removal only shifts characters already
            // checked; A#20B becomes A B.
            for (int i = name.Length - 3; i >= 0; i--)
            {
                if (name[i] == '#' && int.TryParse(name.ToString(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                {
                    name.Remove(i, 3).Insert(i, (char)code);
                }
            }
            return name.ToString();
        }

        private byte[] ReadLiteralString()
        {
            Position++;
            MemoryStream text = new MemoryStream();
            // Unescaped parentheses nest, so (a(b)c) keeps its inner pair; the string ends at the
            // parenthesis that brings depth to zero, or at the end of the data.
            int depth = 1;
            while (Position < _data.Length)
            {
                byte c = _data[Position++];
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && --depth == 0)
                {
                    break;
                }
                else if (c == '\\' && Position < _data.Length)
                {
                    // An escaped byte never reaches the depth tests above, so \( and \) are
                    // written as plain parentheses and \\ as one backslash.
                    c = _data[Position++];
                    int escaped = "nrtbf".IndexOf((char)c);
                    if (escaped >= 0)
                    {
                        c = (byte)"\n\r\t\b\f"[escaped];
                    }
                    else if (c >= '0' && c <= '7')
                    {
                        // Up to three octal digits: \101 gives 65; the byte cast keeps the low
                        // eight bits of larger values such as \777.
                        int code = c - '0';
                        for (int digits = 1; digits < 3 && Peek(0) >= '0' && Peek(0) <= '7'; digits++)
                        {
                            code = code * 8 + _data[Position++] - '0';
                        }
                        c = (byte)code;
                    }
                    else if (c == 13 || c == 10)
                    {
                        // A backslash before CR, LF or CR LF continues the line and writes
                        // nothing.
                        if (c == 13 && Peek(0) == 10)
                        {
                            Position++;
                        }
                        continue;
                    }
                }
                text.WriteByte(c);
            }
            return text.ToArray();
        }

        private byte[] ReadHexString()
        {
            // ++Position steps over the opening <; decoding stops at >, which is then searched for
            // so Position lands after it, or at the end of the data when there is none.
            byte[] text = StreamFilters.DecodeAsciiHex(_data, ++Position);
            int end = Array.IndexOf(_data, (byte)'>', Position);
            Position = end < 0 ? _data.Length : end + 1;
            return text;
        }

        private object ReadDictionary()
        {
            Position += 2;
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // Keys that are not names are read with their values and dropped; a repeated key keeps
            // its last value.
            while (!AtEnd && _data[Position] != '>')
            {
                string key = ReadObject() as string;
                object value = ReadObject();
                if (key != null)
                {
                    dictionary[key] = value;
                }
            }
            // Steps over >>; only a stream keyword after white space or comments is consumed,
            // otherwise Position goes back to just after >>.
            Position += 2;
            int end = Position;
            SkipWhite();
            if (Position + 6 <= _data.Length && Encoding.ASCII.GetString(_data, Position, 6) == "stream")
            {
                Position += 6;
                return ReadStream(dictionary);
            }
            Position = end;
            return dictionary;
        }

        /// <summary>
        /// The data runs for /Length bytes when the endstream keyword follows there; otherwise up
        /// to the endstream keyword, without the end-of-line before it.
        /// </summary>
        private PdfStream ReadStream(Dictionary<string, object> dictionary)
        {
            // The keyword is followed by CR LF, LF or CR; whichever is there is skipped.
            if (Peek(0) == 13)
            {
                Position++;
            }
            if (Peek(0) == 10)
            {
                Position++;
            }
            int start = Position;
            object length = null;
            dictionary.TryGetValue("Length", out length);
            // Without a document an indirect /Length stays a PdfReference, which is no int, so the
            // endstream search below is used.
            if (_document != null)
            {
                length = _document.Resolve(length);
            }
            // Position jumps to start + /Length only when the length is an int within the data;
            // otherwise it goes to the end, where the endstream test fails.
            Position = length is int && (int)length >= 0 && start + (int)length <= _data.Length ? start + (int)length : _data.Length;
            SkipWhite();
            // The cast runs only when the keyword follows a valid length, since every other case
            // leaves Position at the end. With /Length 5 and hello, LF, endstream the data is
            // hello; with /Length 3 the keyword is not at start + 3, the search below finds it,
            // and the trimmed data is again hello.
            int end = Position + 9 <= _data.Length && Encoding.ASCII.GetString(_data, Position, 9) == "endstream" ? start + (int)length : -1;
            if (end < 0)
            {
                end = PdfDocument.IndexOf(_data, "endstream", start);
                end = end < 0 ? _data.Length : end;
                Position = end;
                // One LF and then one CR are trimmed, so a CR LF, LF or CR before the keyword is
                // left out of the data.
                if (end > start && _data[end - 1] == 10)
                {
                    end--;
                }
                if (end > start && _data[end - 1] == 13)
                {
                    end--;
                }
            }
            // Moves past the endstream keyword.
            Position += 9;
            byte[] data = new byte[end - start];
            Array.Copy(_data, start, data, 0, data.Length);
            return new PdfStream(dictionary, data);
        }
    }
}
