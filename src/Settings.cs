/*
 * Holds the launcher's user preferences and persists them as key=value lines in a UTF-8 file. Load
 * starts from the field defaults and overrides the known keys found in the file; keys are
 * case-insensitive, and unknown keys, blank lines and lines starting with ';' or '#' are ignored.
 * When the file does not exist, Load picks the language from the UI culture instead. Save rebuilds
 * the whole file from the fields, so comments or unknown keys from the read file are not kept. The
 * mod and mirror lists are plain comma-separated strings, read and edited through the helper
 * members.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace L2Update
{
    internal sealed class Settings
    {
        public string Language = "ru";                 // ru | en | uk
        public string PreferredMirror = "";            // last mirror one that worked
        public string MirrorChoice = "Auto";           // "Auto" or a mirror name
        public bool ClanPatch;
        public bool HasClanPatch;
        public bool Debug;
        public string SkipUpdaterVersion = "";         // dismissed self-update offer
        public string KnownMirrors = "";               // cached mirror names, comma-separated
        public string KnownUpdaterVersion = "";
        public string EnabledMods = "";                // comma-separated
        public int FpsLimit = -1;                      // -1 = not managed
        public bool SendStats = true;
        public string InstallId = "";                  // anonymous UUID of installation for statistics
        public bool CloseOnLaunch = true;
        public bool ShortcutDone = false;
        public bool InstallChosen = false;
        public int Threads = 8;
        public string ConfigUrl = "";

        /// <summary>Whether a newer updater version is known and not dismissed.</summary>
        public bool UpdaterOutdated()
        {
            Version v;
            // No offer is made when no version is known, when the string does not parse, or when
            // it equals the dismissed SkipUpdaterVersion; that check is an exact, case-sensitive
            // string match.
            if (string.IsNullOrEmpty(KnownUpdaterVersion) || KnownUpdaterVersion == SkipUpdaterVersion ||
                !Version.TryParse(KnownUpdaterVersion, out v)) return false;
            // Version compares component by component, so "1.10.0" counts as newer than "1.9.0",
            // unlike a plain string comparison.
            return v > Assembly.GetExecutingAssembly().GetName().Version;
        }

        public bool ModEnabled(string name)
        {
            // Entries are trimmed and compared case-insensitively, so "Foo" matches "a, foo ,b".
            return EnabledMods.Split(',').Any(m => m.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void SetMod(string name, bool on)
        {
            // Every existing occurrence, ignoring case, and every empty entry are removed before
            // the optional append. Enabling twice therefore never duplicates a name, disabling a
            // missing name changes nothing, and the other mods keep their order.
            var l = EnabledMods.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Trim()).Where(m => !m.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (on) l.Add(name);
            EnabledMods = string.Join(",", l);
        }

        private string _path;

        public static Settings Load(string path)
        {
            var s = new Settings { _path = path };
            try
            {
                if (File.Exists(path))
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                        switch (k.ToLowerInvariant())
                        {
                            case "language": s.Language = v; break;
                            case "preferredmirror": s.PreferredMirror = v; break;
                            // An empty Mirror value falls back to "Auto" rather than an empty
                            // name.
                            case "mirror": s.MirrorChoice = v.Length == 0 ? "Auto" : v; break;
                            case "knownmirrors": s.KnownMirrors = v; break;
                            case "clanpatch": s.ClanPatch = Flag(v); break;
                            case "hasclanpatch": s.HasClanPatch = Flag(v); break;
                            case "debug": s.Debug = Flag(v); break;
                            case "skipupdaterversion": s.SkipUpdaterVersion = v; break;
                            case "knownupdaterversion": s.KnownUpdaterVersion = v; break;
                            case "mods": s.EnabledMods = v; break;
                            // A non-numeric FpsLimit keeps the default -1.
                            case "fpslimit": int fl; if (int.TryParse(v, out fl)) s.FpsLimit = fl; break;
                            case "sendstats": s.SendStats = Flag(v); break;
                            case "installid": s.InstallId = v; break;
                            case "shortcutdone": s.ShortcutDone = Flag(v); break;
                            case "installchosen": s.InstallChosen = Flag(v); break;
                            case "closeonlaunch": s.CloseOnLaunch = Flag(v); break;
                            // A stored value is clamped to 1..8, so "Threads=20" gives 8 and
                            // "Threads=0" gives 1.
                            case "threads": int th; if (int.TryParse(v, out th)) s.Threads = Math.Max(1, Math.Min(8, th)); break;
                            case "configurl": s.ConfigUrl = v; break;
                        }
                    }
                else
                {
                    string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    // Belarusian and Kazakh cultures map to Russian, Ukrainian to Ukrainian, and
                    // every other culture to English; this runs only when no settings file exists
                    // yet.
                    s.Language = sys == "uk" ? "uk" : (sys == "ru" || sys == "be" || sys == "kk" ? "ru" : "en");
                }
            }
            catch (Exception e) { Log.Write("Settings load failed: " + e.Message); }
            // If reading throws, the fields parsed before the failure are kept and the rest stay
            // at their defaults.
            return s;
        }

        /// <summary>
        /// Only "1" or "true" in any case counts as on; "yes" or "0" are off.
        /// </summary>
        private static bool Flag(string v) { return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }

        public string[] MirrorNames
        {
            get { return KnownMirrors.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("; CyneTro");
                sb.AppendLine("Language=" + Language);
                sb.AppendLine("CloseOnLaunch=" + (CloseOnLaunch ? "1" : "0"));
                // Threads is written only when it differs from the default 8, and the optional
                // strings and flags below are written only when set, so Load leaves their defaults
                // in place.
                if (Threads != 8) sb.AppendLine("Threads=" + Threads);
                sb.AppendLine("Mirror=" + MirrorChoice);
                sb.AppendLine("ClanPatch=" + (ClanPatch ? "1" : "0"));
                sb.AppendLine("Debug=" + (Debug ? "1" : "0"));
                sb.AppendLine("PreferredMirror=" + PreferredMirror);
                sb.AppendLine("KnownMirrors=" + KnownMirrors);
                sb.AppendLine("HasClanPatch=" + (HasClanPatch ? "1" : "0"));
                if (!string.IsNullOrEmpty(SkipUpdaterVersion)) sb.AppendLine("SkipUpdaterVersion=" + SkipUpdaterVersion);
                if (!string.IsNullOrEmpty(KnownUpdaterVersion)) sb.AppendLine("KnownUpdaterVersion=" + KnownUpdaterVersion);
                sb.AppendLine("Mods=" + EnabledMods);
                sb.AppendLine("FpsLimit=" + FpsLimit);
                sb.AppendLine("SendStats=" + (SendStats ? "1" : "0"));
                if (!string.IsNullOrEmpty(InstallId)) sb.AppendLine("InstallId=" + InstallId);
                if (ShortcutDone) sb.AppendLine("ShortcutDone=1");
                if (InstallChosen) sb.AppendLine("InstallChosen=1");
                if (!string.IsNullOrEmpty(ConfigUrl)) sb.AppendLine("ConfigUrl=" + ConfigUrl);
                // The lock is static, so saves from any Settings instance are serialized while
                // writing; the text itself is built outside the lock.
                lock (SaveSync) Util.WriteAtomic(_path, new UTF8Encoding(false).GetBytes(sb.ToString()));
            }
            catch (Exception e) { Log.Write("Settings save failed: " + e.Message); }
        }
        private static readonly object SaveSync = new object();
    }
}
