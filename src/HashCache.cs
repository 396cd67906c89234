/*
 * Caches a CRC32 per relative file path, keyed case-insensitively and valid only while the file's
 * size and modification ticks match what was stored. Load reads the tab-separated file into the
 * map. TryGet and Set read and update the map under a lock on it. Save writes the map back only
 * when Set has changed something since the last successful save.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace L2Update
{
    // Cache file lines: relative path | size | mtime(ticks) | crc32
    internal sealed class HashCache
    {
        private struct E { public long Size, Mtime; public uint Crc; }
        private readonly Dictionary<string, E> _map = new Dictionary<string, E>(StringComparer.OrdinalIgnoreCase);
        private string _path;
        private bool _dirty;

        public static HashCache Load(string path)
        {
            var c = new HashCache { _path = path };
            try
            {
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        // Lines without exactly four tab-separated fields are skipped; a number
                        // that fails to parse throws, and the catch below discards every entry
                        // read so far, so the cache starts empty.
                        if (f.Length == 4)
                            c._map[f[0]] = new E { Size = long.Parse(f[1]), Mtime = long.Parse(f[2]),
                                Crc = uint.Parse(f[3], System.Globalization.NumberStyles.HexNumber) };
                    }
            }
            catch (Exception e) { Log.Write("Hash cache load failed: " + e.Message); c._map.Clear(); }
            return c;
        }

        public bool TryGet(string rel, long size, long mtime, out uint crc)
        {
            lock (_map)
            {
                E e;
                // An entry with the same path but a different size or mtime counts as a miss, so
                // the caller recomputes the CRC and overwrites the entry with Set.
                if (_map.TryGetValue(rel, out e) && e.Size == size && e.Mtime == mtime) { crc = e.Crc; return true; }
            }
            crc = 0; return false;
        }

        public void Set(string rel, long size, long mtime, uint crc)
        {
            lock (_map) { _map[rel] = new E { Size = size, Mtime = mtime, Crc = crc }; _dirty = true; }
        }

        public void Save()
        {
            lock (_map)
            {
                if (!_dirty) return;
                try
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var kv in _map)
                        sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
                          .Append(kv.Value.Mtime).Append('\t').Append(Crc32.Hex(kv.Value.Crc)).Append('\n');
                    Util.WriteAtomic(_path, new System.Text.UTF8Encoding(false).GetBytes(sb.ToString()));
                    _dirty = false;
                }
                catch (Exception e) { Log.Write("Hash cache save failed: " + e.Message); }
            }
        }
    }
}
