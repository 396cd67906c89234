/*
 * Appends timestamped lines to a log file under the given root, and at startup moves a file larger
 * than 2 MiB to a single ".1" copy. UpdateException carries a message key and an optional
 * argument.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace L2Update
{
    internal static class Log
    {
        private static string _path;
        public static string FilePath { get { return _path; } }
        private static readonly object Sync = new object();
        public static bool Verbose;

        public static void Debug(string msg) { if (Verbose) Write("[debug] " + msg); }

        public static void Init(string root)
        {
            _path = Path.Combine(root, Names.LogFile);
            try
            {
                var fi = new FileInfo(_path);
                // 2 * 1024 * 1024 = 2,097,152 bytes; any earlier ".1" file is deleted first so
                // File.Move does not fail on an existing target.
                if (fi.Exists && fi.Length > 2 * 1024 * 1024) { string old = _path + ".1"; if (File.Exists(old)) File.Delete(old); File.Move(_path, old); }
            }
            catch { }
        }

        public static void Write(string msg)
        {
            // Messages logged before Init are dropped, and write errors are swallowed so a failed
            // write does not reach the caller.
            if (_path == null) return;
            lock (Sync)
            {
                try { File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + msg + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
        }
    }

    internal sealed class UpdateException : Exception
    {
        public readonly string Key, Arg;
        public UpdateException(string key, string arg = null) : base(key + (arg != null ? ": " + arg : "")) { Key = key; Arg = arg; }
    }
}
