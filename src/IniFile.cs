using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace L2Update
{
    // Reads/writes a text file as an ordered sequence of lines,
    // without touching other content (ignores, comments, parameter order)
    internal static class IniFile
    {
        /// <summary>
        /// Code page 1251 is used both to read and to write, so Cyrillic text in client ini files
        /// comes back byte for byte.
        /// </summary>
        public static readonly Encoding Enc = Encoding.GetEncoding(1251);

        public static string Get(string path, string section, string key)
        {
            if (!File.Exists(path)) return null;
            bool inSec = false;
            foreach (string raw in File.ReadAllLines(path, Enc))
            {
                string l = raw.Trim();
                // Any line starting with "[" ends the current section, so a key is only matched
                // between its own header and the next one.
                if (l.StartsWith("[")) { inSec = l.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase); continue; }
                int eq = l.IndexOf('=');
                // eq > 0 skips lines that start with "=" as well as lines with no "="; the first
                // matching key wins.
                if (inSec && eq > 0 && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return l.Substring(eq + 1).Trim();
            }
            return null;
        }

        private static void Write(string path, List<string> lines)
        {
            // Lines are always rejoined with CRLF and a trailing newline, whatever endings the
            // file had before.
            Util.WriteAtomic(path, Enc.GetBytes(string.Join("\r\n", lines) + "\r\n"));
        }

        /// <summary>Sets a parameter; if it does not exist, adds it to the end of the section (creating it if there is none). Returns true if changed.</summary>
        public static bool Set(string path, string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path, Enc).ToList() : new List<string>();
            int secStart = -1, secEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("["))
                {
                    // The first header after the wanted section marks its end; without it secEnd
                    // stays at lines.Count, the end of the file.
                    if (secStart >= 0) { secEnd = i; break; }
                    if (t.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase)) secStart = i;
                }
            }
            if (secStart < 0)
            {
                // A blank line goes before the new section only when the file's last line is not
                // already blank.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                Write(path, lines);
                return true;
            }
            for (int i = secStart + 1; i < secEnd; i++)
            {
                string l = lines[i];
                int eq = l.IndexOf('=');
                if (eq > 0 && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps the file's own style: "key = value" stays spaced, "key=value" stays
                    // tight.
                    string sep = l.Substring(0, eq).EndsWith(" ") ? " = " : "=";
                    string nl = l.Substring(0, eq).TrimEnd() + sep + value;
                    // An unchanged value returns false without writing, so callers can tell
                    // whether the file was touched.
                    if (l.Substring(eq + 1).Trim() == value) return false;
                    lines[i] = nl; Write(path, lines); return true;
                }
            }
            // the parameter is missing — add it at the end of the section, before the trailing blank lines
            int ins = secEnd;
            while (ins > secStart + 1 && lines[ins - 1].Trim().Length == 0) ins--;
            lines.Insert(ins, key + "=" + value);
            Write(path, lines);
            return true;
        }
    }
}
