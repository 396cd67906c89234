/*
 * These are the building blocks of updating. They cover CRC-32 and SHA-256 hashing, gzip packing,
 * replace-by-temp-file writes, relative path checks, glob matching, XML reading and writing of the
 * update config, set manifests and launcher settings, and mirror URL building. UpdateConfig.Parse
 * yields the mirrors and SetRef entries, and each SetRef names a manifest that Manifest.Parse
 * turns into FileEntry items stamped with the set name. Urls.FileUrl joins a mirror, that set
 * name, the file path and its CRC into a download address. PathSafety maps manifest paths under a
 * local root, and the hashes let a caller compare local or downloaded files against the manifest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace L2Update
{
    // CRC-32 (IEEE polynomial), table-driven slice-by-8.
    public sealed class Crc32
    {
        /// <summary>
        /// Eight lookup tables of 256 entries sit back to back, and table k starts at index k*256.
        /// </summary>
        static readonly uint[] T = BuildTable();

        /// <summary>
        /// The first loop builds the classic byte-wise table by shifting each byte value eight
        /// times, XORing in the reflected polynomial whenever the low bit is set. The second loop
        /// derives table k from table k-1 by feeding one more zero byte, so table k gives a byte's
        /// effect when k further bytes follow it.
        /// </summary>
        static uint[] BuildTable()
        {
            uint[] t = new uint[256 * 8];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            for (int i = 0; i < 256; i++)
                for (int k = 1; k < 8; k++)
                    t[k * 256 + i] = (t[(k - 1) * 256 + i] >> 8) ^ t[t[(k - 1) * 256 + i] & 0xFF];
            return t;
        }

        /// <summary>
        /// The running state starts as all ones and is inverted only when read. Because one
        /// instance accumulates across Update calls and has no reset, each stream needs a fresh
        /// instance.
        /// </summary>
        uint _crc = 0xFFFFFFFFu;

        /// <summary>
        /// The method handles eight bytes per step. The first four are read little-endian and XORed
        /// with the running CRC, the next four are read plain, and each byte is looked up in the
        /// table matching how many bytes follow it in the block. Any remainder goes through the
        /// byte-wise loop; for example, len 13 runs one block and then five single bytes.
        /// </summary>
        public void Update(byte[] b, int off, int len)
        {
            uint c = _crc;
            uint[] t = T;
            while (len >= 8)
            {
                // The shifts yield an int whose top bit may be set, and the cast to uint keeps the
                // bit pattern unchanged.
                uint one = (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24)) ^ c;
                uint two = (uint)(b[off + 4] | (b[off + 5] << 8) | (b[off + 6] << 16) | (b[off + 7] << 24));
                // 1792 is 7*256, the table for the first byte of the block, which has seven bytes
                // after it; the last byte uses table 0.
                uint r  = t[1792 + (int)(one & 0xFF)];
                r ^= t[1536 + (int)((one >> 8) & 0xFF)];
                r ^= t[1280 + (int)((one >> 16) & 0xFF)];
                r ^= t[1024 + (int)(one >> 24)];
                r ^= t[768  + (int)(two & 0xFF)];
                r ^= t[512  + (int)((two >> 8) & 0xFF)];
                r ^= t[256  + (int)((two >> 16) & 0xFF)];
                r ^= t[(int)(two >> 24)];
                c = r;
                off += 8;
                len -= 8;
            }
            while (len-- > 0) c = (c >> 8) ^ t[(c ^ b[off++]) & 0xFF];
            _crc = c;
        }

        /// <summary>
        /// Reading the value does not alter the state, so it can be taken mid-stream. With no input
        /// it is ~0xFFFFFFFF, which is 0.
        /// </summary>
        public uint Value { get { return ~_crc; } }

        /// <summary>
        /// The file is read in 1 MiB chunks with ReadWrite and Delete sharing, so a file that
        /// others hold open can still be hashed. Cancellation is checked after each read, before
        /// that chunk is hashed. The progress callback receives each chunk's byte count, not a
        /// running total.
        /// </summary>
        public static uint OfFile(string path, CancellationToken ct, Action<long> progress)
        {
            Crc32 crc = new Crc32();
            byte[] buf = new byte[1 << 20];
            using (FileStream fs = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16,
                FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    crc.Update(buf, 0, n);
                    if (progress != null) progress(n);
                }
            }
            return crc.Value;
        }

        /// <summary>
        /// The result is always eight lowercase digits, zero-padded; 0x1a becomes "0000001a". This
        /// is the form Manifest writes in its c attribute and Urls.Stored puts into file names.
        /// </summary>
        public static string Hex(uint v) { return v.ToString("x8"); }
    }

    public static class Util
    {
        /// <summary>
        /// Unlike Crc32.OfFile, this opens the file with read-only sharing, so opening fails with
        /// an IOException if another handle already has write access.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
                return ToHex(sha.ComputeHash(fs));
        }

        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data));
        }

        /// <summary>
        /// The output is lowercase with two digits per byte, matching the lowercase form
        /// Manifest.Parse normalizes h to. An empty array yields an empty string.
        /// </summary>
        public static string ToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The gzip stream leaves the MemoryStream open, and disposing it first writes the gzip
        /// footer. ToArray must therefore come after that inner using block, or the output would be
        /// cut short.
        /// </summary>
        public static byte[] Gzip(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                    gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The whole decompressed result is held in memory, so output size is bounded only by what
        /// the data expands to.
        /// </summary>
        public static byte[] Gunzip(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream outp = new MemoryStream())
            {
                gz.CopyTo(outp);
                return outp.ToArray();
            }
        }

        /// <summary>
        /// Invariant integer parsing throws on empty, non-numeric or out-of-range text. Since
        /// GetAttribute returns an empty string for an absent attribute, any missing number parsed
        /// here fails the whole parse.
        /// </summary>
        public static long ParseLong(string s)
        {
            return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant formatting emits no group separators, so the output round-trips through
        /// ParseLong.
        /// </summary>
        public static string Inv(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        // Atomic enough on NTFS; if Replace fails, falls back to delete + move.
        public static void WriteAtomic(string path, byte[] data)
        {
            string tmp = path + ".tmp";
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            try { File.Replace(tmp, path, null, true); }
            catch (IOException)
            {
                File.Delete(path);
                File.Move(tmp, path);
            }
        }
    }

    public static class PathSafety
    {
        static readonly char[] Invalid = Path.GetInvalidFileNameChars();
        /// <summary>
        /// This matches device names alone or with any extension, so "nul.txt" and "COM1" match,
        /// but "com10" does not, because only one digit is allowed.
        /// </summary>
        static readonly Regex Reserved = new Regex(
            "^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\\..*)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Only forward-slash paths of at most 400 characters pass. Backslashes, any colon, a
        /// leading slash, empty segments ("a//b" or a trailing "/"), "." or ".." segments, invalid
        /// file-name characters, trailing dots or spaces, leading spaces and device names are all
        /// rejected. For example, "system/l2.ini" passes while "system/../x" fails.
        /// </summary>
        public static bool IsSafeRelative(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.Length > 400) return false;
            if (rel.IndexOf('\\') >= 0 || rel.IndexOf(':') >= 0 || rel[0] == '/') return false;
            foreach (string seg in rel.Split('/'))
            {
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
                if (seg.IndexOfAny(Invalid) >= 0) return false;
                if (seg.EndsWith(".") || seg.EndsWith(" ") || seg.StartsWith(" ")) return false;
                if (Reserved.IsMatch(seg)) return false;
            }
            return true;
        }

        /// <summary>
        /// The checked path is joined to root with backslashes, then normalized by GetFullPath and
        /// required to start with root plus a separator. That means a root of "C:\Game" cannot
        /// admit "C:\Game2\x". Null means rejected. Root is compared as given, so it needs to be
        /// absolute and already in the form GetFullPath produces.
        /// </summary>
        public static string Resolve(string root, string rel)
        {
            if (!IsSafeRelative(rel)) return null;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
            string r = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
    }

    // Globs: "link2/logs/*"; "Option.ini"; "*.cnt"; "link2/favorites.ini".
    public sealed class GlobSet
    {
        readonly List<Regex> _byName = new List<Regex>();   // against basename
        readonly List<Regex> _byPath = new List<Regex>();   // against full relative path

        public int Count { get { return _byName.Count + _byPath.Count; } }

        public void Add(string pattern)
        {
            pattern = pattern.Trim().Replace('\\', '/').TrimStart('/');
            if (pattern.Length == 0) return;
            if (pattern.EndsWith("/")) pattern += "**";
            List<Regex> target = pattern.IndexOf('/') >= 0 ? _byPath : _byName;
            target.Add(new Regex("^" + ToRegex(pattern) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        static string ToRegex(string p)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (c == '*' && i + 1 < p.Length && p[i + 1] == '*')
                {
                    if (i + 2 < p.Length && p[i + 2] == '/') { sb.Append("(?:.*/)?"); i += 2; }
                    else { sb.Append(".*"); i++; }
                }
                else if (c == '*') sb.Append("[^/]*");
                else if (c == '?') sb.Append("[^/]");
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Input paths are not normalized the way patterns are, so they must already use forward
        /// slashes. With no slash, LastIndexOf gives -1, so the basename is the whole string.
        /// Matching is case-insensitive.
        /// </summary>
        public bool IsMatch(string rel)
        {
            string name = rel.Substring(rel.LastIndexOf('/') + 1);
            foreach (Regex r in _byName) if (r.IsMatch(name)) return true;
            foreach (Regex r in _byPath) if (r.IsMatch(rel)) return true;
            return false;
        }
    }

    public sealed class FileEntry
    {
        public string Path;      public long Size;
        public uint Crc;         public long Packed;
        public bool MissingOnly; // never replaced, only loaded if it is missing
        public string Sha256;    // hex lowercase; optional in the manifest
        public string Set;       // taken from the owning manifest; not serialized per file
    }

    public sealed class Manifest
    {
        public readonly List<FileEntry> Files = new List<FileEntry>();
        public readonly List<string> Deletes = new List<string>();
        public string Set;
        public string Version;

        /// <summary>
        /// The output is BOM-less UTF-8 with one-space indents, and all F elements come before all
        /// D elements. The h attribute is written only when set, and o only when true. Set is
        /// written once on the root, because Parse stamps it back onto every entry.
        /// </summary>
        public byte[] ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings s = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = " " };
                using (XmlWriter w = XmlWriter.Create(ms, s))
                {
                    w.WriteStartElement("Manifest");
                    w.WriteAttributeString("set", Set);
                    w.WriteAttributeString("version", Version);
                    foreach (FileEntry f in Files)
                    {
                        w.WriteStartElement("F");
                        w.WriteAttributeString("p", f.Path);
                        w.WriteAttributeString("s", Util.Inv(f.Size));
                        w.WriteAttributeString("c", Crc32.Hex(f.Crc));
                        w.WriteAttributeString("z", Util.Inv(f.Packed));
                        if (!string.IsNullOrEmpty(f.Sha256)) w.WriteAttributeString("h", f.Sha256);
                        if (f.MissingOnly) w.WriteAttributeString("o", "1");
                        w.WriteEndElement();
                    }
                    foreach (string d in Deletes)
                    {
                        w.WriteStartElement("D");
                        w.WriteAttributeString("p", d);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A document type declaration makes loading throw, and no resolver is set, so external
        /// resources are never fetched. A wrong root throws InvalidDataException, and a missing or
        /// malformed s, c or z throws from parsing. Only direct F and D children are read. A hash
        /// not exactly 64 characters long is dropped to null instead of rejected, and o counts only
        /// when it is exactly "1".
        /// </summary>
        public static Manifest Parse(byte[] xml)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(xml))
            {
                using (XmlReader r = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    doc.Load(r);
            }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "Manifest") throw new InvalidDataException("bad manifest root");
            Manifest m = new Manifest { Set = root.GetAttribute("set"), Version = root.GetAttribute("version") };
            foreach (XmlNode n in root.SelectNodes("F"))
            {
                XmlElement e = (XmlElement)n;
                string sha = e.GetAttribute("h");
                m.Files.Add(new FileEntry
                {
                    Path = e.GetAttribute("p"),
                    Size = Util.ParseLong(e.GetAttribute("s")),
                    Crc = uint.Parse(e.GetAttribute("c"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Packed = Util.ParseLong(e.GetAttribute("z")),
                    MissingOnly = e.GetAttribute("o") == "1",
                    Sha256 = sha.Length == 64 ? sha.ToLowerInvariant() : null,
                    Set = m.Set
                });
            }
            foreach (XmlNode n in root.SelectNodes("D")) m.Deletes.Add(((XmlElement)n).GetAttribute("p"));
            return m;
        }
    }

    // One set of the config (base / interface). Size/Sha256 describe the set's manifest.
    public sealed class SetRef
    {
        public string Name;          // "base", "interface"
        public string ManifestUrl;
        public long Size;
        public string Sha256;
        public string Optional;      // path glob
        public string Title;         // display title
        public string Description;
    }

    // Launcher settings carried in config.xml.
    public sealed class LauncherSettings
    {
        /// <summary>
        /// These keys are only a list; the Links dictionary accepts any key.
        /// </summary>
        public static readonly string[] LinkKeys =
        {
            "home", "register", "donate", "about", "forum", "vk", "telegram", "discord", "support"
        };

        public readonly Dictionary<string, string> Links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Maintenance;
        public string MaintenanceText;
        public string GameExe;
        public string GameArgs;
        public string StatsUrl;

        /// <summary>
        /// Links with empty URLs are skipped, and they come out in dictionary enumeration order.
        /// Maintenance is written whenever the flag is set, even with empty text, and Parse
        /// restores the flag from the element's mere presence. Game appears only when exe or args
        /// is non-empty.
        /// </summary>
        public void Write(XmlWriter w)
        {
            w.WriteStartElement("Launcher");
            foreach (KeyValuePair<string, string> kv in Links)
                if (!string.IsNullOrEmpty(kv.Value))
                {
                    w.WriteStartElement("Link");
                    w.WriteAttributeString("key", kv.Key);
                    w.WriteAttributeString("url", kv.Value);
                    w.WriteEndElement();
                }
            if (Maintenance)
            {
                w.WriteStartElement("Maintenance");
                w.WriteString(MaintenanceText ?? "");
                w.WriteEndElement();
            }
            if (!string.IsNullOrEmpty(GameExe) || !string.IsNullOrEmpty(GameArgs))
            {
                w.WriteStartElement("Game");
                if (!string.IsNullOrEmpty(GameExe)) w.WriteAttributeString("exe", GameExe);
                if (!string.IsNullOrEmpty(GameArgs)) w.WriteAttributeString("args", GameArgs);
                w.WriteEndElement();
            }
            if (!string.IsNullOrEmpty(StatsUrl))
            {
                w.WriteStartElement("Stats");
                w.WriteAttributeString("url", StatsUrl);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Link keys are case-insensitive, and a repeated key keeps the last URL. Absent exe or
        /// args attributes come back as empty strings, not null.
        /// </summary>
        public static LauncherSettings Parse(XmlElement e)
        {
            LauncherSettings ls = new LauncherSettings();
            foreach (XmlNode n in e.SelectNodes("Link"))
            {
                XmlElement el = (XmlElement)n;
                ls.Links[el.GetAttribute("key")] = el.GetAttribute("url");
            }
            XmlElement m = e.SelectSingleNode("Maintenance") as XmlElement;
            if (m != null)
            {
                ls.Maintenance = true;
                ls.MaintenanceText = m.InnerText.Trim();
            }
            XmlElement g = e.SelectSingleNode("Game") as XmlElement;
            if (g != null)
            {
                ls.GameExe = g.GetAttribute("exe");
                ls.GameArgs = g.GetAttribute("args");
            }
            XmlElement s = e.SelectSingleNode("Stats") as XmlElement;
            if (s != null)
                ls.StatsUrl = s.GetAttribute("url");
            return ls;
        }

        /// <summary>
        /// Unlike Manifest, this uses the default indent, and Launcher becomes the document root.
        /// </summary>
        public byte[] ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms,
                    new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    Write(w);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The root element goes to Parse without its name being checked.
        /// </summary>
        public static LauncherSettings FromXml(byte[] xml)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(xml))
                using (XmlReader r = XmlReader.Create(ms,
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    doc.Load(r);
            return Parse(doc.DocumentElement);
        }
    }

    // A content mirror.
    public sealed class MirrorRef
    {
        public string Name;     // display name
        public string Url;      // ends with "/"

        // Trims the url, makes it end with "/", and uses the host as the name if none is given.
        public static MirrorRef Make(string name, string url)
        {
            url = url.Trim();
            if (!url.EndsWith("/")) url += "/";
            if (string.IsNullOrEmpty(name))
            {
                Uri u;
                name = Uri.TryCreate(url, UriKind.Absolute, out u) ? u.Host : url;
            }
            return new MirrorRef { Name = name.Trim(), Url = url };
        }
    }

    public sealed class UpdateConfig
    {
        public readonly List<MirrorRef> Mirrors = new List<MirrorRef>();
        public readonly List<SetRef> Sets = new List<SetRef>();
        public string Generated;
        public string UpdaterVersion;
        public string UpdaterUrl;
        public string UpdaterSha256;
        public long UpdaterSize;

        public LauncherSettings Launcher;

        /// <summary>
        /// Elements are written in the order Updater, Mirror, Set, Launcher. Updater is emitted
        /// only when a version is set, and each mirror URL is written as element text with its name
        /// as an attribute.
        /// </summary>
        public byte[] ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings s = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
                using (XmlWriter w = XmlWriter.Create(ms, s))
                {
                    w.WriteStartElement("UpdateConfig");
                    w.WriteAttributeString("generated", Generated);
                    if (!string.IsNullOrEmpty(UpdaterVersion))
                    {
                        w.WriteStartElement("Updater");
                        w.WriteAttributeString("version", UpdaterVersion);
                        w.WriteAttributeString("url", UpdaterUrl);
                        w.WriteAttributeString("size", Util.Inv(UpdaterSize));
                        w.WriteAttributeString("sha256", UpdaterSha256);
                        w.WriteEndElement();
                    }
                    foreach (MirrorRef m in Mirrors)
                    {
                        w.WriteStartElement("Mirror");
                        w.WriteAttributeString("name", m.Name);
                        w.WriteString(m.Url);
                        w.WriteEndElement();
                    }
                    foreach (SetRef set in Sets)
                    {
                        w.WriteStartElement("Set");
                        w.WriteAttributeString("name", set.Name);
                        w.WriteAttributeString("manifest", set.ManifestUrl);
                        w.WriteAttributeString("size", Util.Inv(set.Size));
                        w.WriteAttributeString("sha256", set.Sha256);
                        if (!string.IsNullOrEmpty(set.Optional)) w.WriteAttributeString("optional", set.Optional);
                        if (!string.IsNullOrEmpty(set.Title)) w.WriteAttributeString("title", set.Title);
                        if (!string.IsNullOrEmpty(set.Description)) w.WriteAttributeString("description", set.Description);
                        w.WriteEndElement();
                    }
                    if (Launcher != null) Launcher.Write(w);
                    w.WriteEndElement();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An Updater size that is missing or bad quietly becomes 0, but a Set size goes through
        /// ParseLong and throws. Mirrors with blank text are skipped. Missing Set attributes become
        /// empty strings, and Launcher stays null when that element is absent.
        /// </summary>
        public static UpdateConfig Parse(byte[] xml)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(xml))
            {
                using (XmlReader r = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    doc.Load(r);
            }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "UpdateConfig") throw new InvalidDataException("bad config root");
            UpdateConfig c = new UpdateConfig { Generated = root.GetAttribute("generated") };
            XmlElement up = root.SelectSingleNode("Updater") as XmlElement;
            if (up != null)
            {
                c.UpdaterVersion = up.GetAttribute("version");
                c.UpdaterUrl = up.GetAttribute("url");
                c.UpdaterSha256 = up.GetAttribute("sha256");
                long sz; long.TryParse(up.GetAttribute("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out sz);
                c.UpdaterSize = sz;
            }
            foreach (XmlNode n in root.SelectNodes("Mirror"))
            {
                string u = n.InnerText.Trim();
                if (u.Length > 0) c.Mirrors.Add(MirrorRef.Make(((XmlElement)n).GetAttribute("name"), u));
            }
            foreach (XmlNode n in root.SelectNodes("Set"))
            {
                XmlElement e = (XmlElement)n;
                c.Sets.Add(new SetRef
                {
                    Name = e.GetAttribute("name"),
                    ManifestUrl = e.GetAttribute("manifest"),
                    Size = Util.ParseLong(e.GetAttribute("size")),
                    Sha256 = e.GetAttribute("sha256"),
                    Optional = e.GetAttribute("optional"),
                    Title = e.GetAttribute("title"),
                    Description = e.GetAttribute("description")
                });
            }
            XmlElement lsEl = root.SelectSingleNode("Launcher") as XmlElement;
            if (lsEl != null) c.Launcher = LauncherSettings.Parse(lsEl);
            return c;
        }
    }

    // URLs at the mirror: each content set is in its own folder,
    // files are stored as crc-named gzip.
    public static class Urls
    {
        /// <summary>
        /// Each segment is percent-encoded on its own so the slashes stay separators; "my file.txt"
        /// becomes "my%20file.txt".
        /// </summary>
        public static string Escape(string rel)
        {
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// For example, path "system/l2.ini" with CRC 0x1a becomes "system/l2.ini.0000001a.gz", so
        /// a changed file gets a new stored name.
        /// </summary>
        public static string Stored(string path, uint crc)
        {
            return path + "." + Crc32.Hex(crc) + ".gz";
        }

        /// <summary>
        /// The mirror must end with "/", which MirrorRef.Make guarantees, and f.Set must be filled
        /// in, as Manifest.Parse does. For set "base", this gives the mirror followed by
        /// "base/system/l2.ini.0000001a.gz".
        /// </summary>
        public static string FileUrl(string mirror, FileEntry f)
        {
            return mirror + Escape(f.Set) + "/" + Escape(Stored(f.Path, f.Crc));
        }
    }
}
