/*
 * Signals a reparse point found inside the client folder, as an IOException.
 */
using System.IO;

namespace L2Update
{
    internal sealed class UnsafePathException : IOException
    {
        public UnsafePathException(string path) : base("reparse point inside client folder: " + path) { }
    }
}
