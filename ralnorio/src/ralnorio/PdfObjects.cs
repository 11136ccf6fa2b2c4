using System.Collections.Generic;

namespace ralnorio
{
    // A PDF object is held as a plain .NET value: null, bool, int, double, byte[] (a string),
    // string (a name, without its slash), List<object> (an array), Dictionary<string, object>
    // (a dictionary), or one of the classes below.

    internal sealed class PdfReference
    {
        internal readonly int Number;
        internal readonly int Generation;

        internal PdfReference(int number, int generation)
        {
            Number = number;
            Generation = generation;
        }
    }

    /// <summary>
    /// A stream's dictionary and its data as the file holds it, decrypted but not decoded.
    /// </summary>
    internal sealed class PdfStream
    {
        internal readonly Dictionary<string, object> Dictionary;
        internal byte[] Data;

        internal PdfStream(Dictionary<string, object> dictionary, byte[] data)
        {
            Dictionary = dictionary;
            Data = data;
        }
    }

    /// <summary>
    /// A bare keyword: a content stream operator, or obj, xref, trailer and the like in the file.
    /// </summary>
    internal sealed class PdfOperator
    {
        internal readonly string Name;

        internal PdfOperator(string name)
        {
            Name = name;
        }
    }
}
