/*
 * Decides where the launcher installs the game client, records that choice, creates and reads
 * Windows shortcuts, and searches the machine for clients that are already installed. NeedsFolder
 * and Resolve combine HasGame, LooksEmpty and Classify to judge whether a folder is usable and, if
 * it is not, which subfolder to install into. Remember stores the install root under a per-user
 * registry key, and FindClientsQuick reads it back along with the targets of the shortcuts that
 * CreateShortcut writes. FindClients adds a time-limited two-level folder walk, and every
 * candidate passes through AddClient for filtering and deduplication. Paths are compared only
 * after Norm lower-cases them and strips the trailing separator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace L2Update
{
    internal static class Install
    {
        /// <summary>
        /// Per-user registry subkey under HKEY_CURRENT_USER that is shared by Remember, which
        /// writes it, and FindClientsQuick, which reads it.
        /// </summary>
        private const string RegKey = @"Software\" + Brand.ServerName;

        /// <summary>
        /// Returns an HRESULT, where 0 means success; Downloads is the only caller.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
                                                       uint flags, IntPtr token, out string path);

        /// <summary>Лаунчер запустился не из папки клиента - нужна папка для установки.</summary>
        public static bool NeedsFolder(string root, string exe, LauncherSettings ls)
        {
            // An existing client always wins, so the launcher never asks for a folder when it
            // already runs next to a game. Otherwise a folder is needed if it is in a flagged
            // place or holds unrelated files.
            if (HasGame(root, ls)) return false;
            return Classify(root) != Place.Ok || !LooksEmpty(root, exe);
        }

        /// <summary>Клиент уже установлен в этой папке?</summary>
        public static bool HasGame(string dir, LauncherSettings ls)
        {
            try
            {
                // The configured game exe is checked first; the system subfolder markers catch
                // clients whose exe name differs from the settings. Any IO or path error counts as
                // no client.
                if (File.Exists(UpdateEngine.GameExe(dir, ls))) return true;
                string sys = Path.Combine(dir, "system");
                return File.Exists(Path.Combine(sys, "l2.exe")) || File.Exists(Path.Combine(sys, "l2.bin")) || File.Exists(Path.Combine(sys, "l2.ini"));
            }
            catch { return false; }
        }

        /// <summary>Папка пустая (для обновлятора) - сами себя не считаем содержимым.</summary>
        public static bool LooksEmpty(string dir, string exe)
        {
            try
            {
                // A missing folder counts as empty, because the installer can create it. An access
                // error in the catch counts as not empty.
                if (!Directory.Exists(dir)) return true;
                foreach (string p in Directory.EnumerateFileSystemEntries(dir))
                {
                    string n = Path.GetFileName(p);
                    // exe must be a full path in the same form the enumeration yields (dir
                    // combined with the file name), or the launcher itself will count as foreign
                    // content.
                    if (string.Equals(p, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(p, exe + ".old", StringComparison.OrdinalIgnoreCase)) continue;
                    // Prefix matches also skip suffixed variants of the settings and log files.
                    if (n.StartsWith(Names.SettingsFile, StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.StartsWith(Names.LogFile, StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.Equals(Names.TempDir, StringComparison.OrdinalIgnoreCase)) continue; // состояние обновления, не клиент
                    return false;
                }
                return true;
            }
            catch { return false; }
        }

        // ---- выбор папки ----
        public enum Place { Ok, Temp, ProgramFiles, OneDrive, UserFolder, DriveRoot }

        /// <summary>
        /// Checks run in order and the first match wins. User folders match only exactly, so
        /// C:\Users\me\Desktop gives UserFolder while C:\Users\me\Desktop\Game gives Ok.
        /// </summary>
        public static Place Classify(string dir)
        {
            string d = Norm(dir);
            // Norm strips the trailing separator, so "C:\" becomes "c:" (length 2) and is
            // DriveRoot. "D:\Games" becomes "d:\games"; its root normalizes to "d:", which
            // differs, so the checks continue.
            if (d.Length <= 3 || Norm(Path.GetPathRoot(d)) == d) return Place.DriveRoot;
            if (Inside(d, Path.GetTempPath())) return Place.Temp;
            if (Inside(d, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                || Inside(d, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
                || Inside(d, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) return Place.ProgramFiles;
            string od = Environment.GetEnvironmentVariable("OneDrive");
            // Besides the OneDrive environment variable, any path containing "\OneDrive" matches,
            // which covers a sync folder in a non-default location.
            if ((od != null && Inside(d, od)) || d.IndexOf("\\OneDrive", StringComparison.OrdinalIgnoreCase) >= 0) return Place.OneDrive;
            if (new[] { Downloads(),
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
                .Any(x => !string.IsNullOrEmpty(x) && Norm(x) == d)) return Place.UserFolder;
            return Place.Ok;
        }

        /// <summary>Куда ставить. Если выбранная папка уже пуста - ставим в неё; иначе создаём подпапку Torlavel.</summary>
        public static string Resolve(string picked, LauncherSettings ls, string exe)
        {
            // Install straight into the picked folder if it already holds a client or is
            // effectively empty. For example, an empty "D:\Games" returns itself, while a
            // non-empty one returns "D:\Games\" plus Brand.ServerName.
            if (HasGame(picked, ls) || LooksEmpty(picked, exe)) return picked;
            // A folder that is already named Torlavel is not nested again into Torlavel\Torlavel.
            if (Path.GetFileName(picked.TrimEnd('\\')).Equals(Brand.ServerName, StringComparison.OrdinalIgnoreCase)) return picked;
            return Path.Combine(picked, Brand.ServerName);
        }

        public static void Remember(string root)
        {
            // Failures are ignored, so a missing registry entry only costs the quick lookup in
            // FindClientsQuick.
            try { using (var k = Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue("Path", root); }
            catch { }
        }

        /// <summary>Ярлыки через Shell COM (IShellLinkW). Без PowerShell / WScript - не пугают SmartScreen.</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] private class ShellLink { }

        /// <summary>
        /// COM calls these methods by position, so their order must match the native interface
        /// layout; reordering or removing an entry calls the wrong method. The empty ShellLink
        /// class above is the COM object cast to this interface.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// These two paths are used both for creating shortcuts and for finding existing clients
        /// through their targets.
        /// </summary>
        public static string DesktopShortcut() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Brand.ServerName + ".lnk"); }
        public static string StartMenuShortcut() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Brand.ServerName + ".lnk"); }

        public static void CreateShortcut(string lnk, string target)
        {
            // Every exception propagates to the caller; the finally block still releases the COM
            // object.
            var sl = (IShellLinkW)new ShellLink();
            try
            {
                sl.SetPath(target);
                // The working directory is set to the exe's folder so that relative paths used by
                // the target resolve there.
                sl.SetWorkingDirectory(Path.GetDirectoryName(target));
                sl.SetIconLocation(target, 0);
                sl.SetDescription(Brand.ServerName);
                // The parent folder of the .lnk is created first, so that Save does not fail on a
                // missing Start Menu or desktop folder.
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Save(lnk, true);
            }
            finally { Marshal.ReleaseComObject(sl); }
        }

        /// <summary>Куда ведёт ярлык (для проверки наших ярлыков).</summary>
        public static string ShortcutTarget(string lnk)
        {
            // Returns null for a missing file and for any load or read failure, so callers treat
            // unreadable shortcuts as absent.
            if (!File.Exists(lnk)) return null;
            var sl = (IShellLinkW)new ShellLink();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Load(lnk, 0);
                var sb = new StringBuilder(1024);
                // The buffer holds up to 1024 characters; longer targets are not handled
                // specially.
                sl.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                return sb.ToString();
            }
            catch { return null; }
            finally { Marshal.ReleaseComObject(sl); }
        }

        public static bool ShortcutPointsTo(string lnk, string exe)
        {
            string t = ShortcutTarget(lnk);
            // Both sides go through Norm, so differences in case and a trailing separator do not
            // matter.
            return t != null && string.Equals(Norm(t), Norm(exe), StringComparison.OrdinalIgnoreCase);
        }

        // ---- поиск установленных клиентов ----
        /// <summary>Сначала быстро (ключ/ярлыки), потом по всем дискам с таймаутом - мало ли клиент на другом диске.</summary>
        public static List<string> FindClientsQuick(LauncherSettings ls, string except)
        {
            // Sources are tried in order: registry, then shortcut folders, then fixed spots on
            // each drive. AddClient drops duplicates, so one client reached several ways is listed
            // once.
            var found = new List<string>();
            try { using (var k = Registry.CurrentUser.OpenSubKey(RegKey)) if (k != null) AddClient(found, k.GetValue("Path") as string, ls, except); }
            catch { }
            foreach (string lnk in new[] { DesktopShortcut(), StartMenuShortcut() })
            {
                string tgt = ShortcutTarget(lnk);
                if (!string.IsNullOrEmpty(tgt)) AddClient(found, Path.GetDirectoryName(tgt), ls, except);
            }
            // For drive "C:\" the probes are C:\<name>, C:\Games\<name>, C:\Game\<name> and
            // C:\Игры\<name>, where <name> is Brand.ServerName; the empty entry means the drive
            // root itself.
            foreach (string drv in FixedDrives())
                foreach (string name in new[] { "", "Games", "Game", "Игры" })
                    AddClient(found, Path.Combine(Path.Combine(drv, name), Brand.ServerName), ls, except);
            return found;
        }

        /// <summary>Полный поиск: корни дисков + типовые папки. Не дольше budgetMs.</summary>
        public static List<string> FindClients(LauncherSettings ls, string except, int budgetMs)
        {
            // Quick results come first in the list, and the timed scan only appends to them.
            var found = FindClientsQuick(ls, except);
            var sw = Stopwatch.StartNew();
            var roots = FixedDrives().ToList();
            foreach (string d in new[] { Downloads(),
                          Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                          Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                          Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
                if (!string.IsNullOrEmpty(d)) roots.Add(d);
            foreach (string root in roots)
            {
                foreach (string d in SubDirs(root))
                {
                    // The budget is checked before each first-level subfolder. The second-level
                    // listing of that subfolder runs to completion once started.
                    if (sw.ElapsedMilliseconds > budgetMs) return found;
                    if (LooksOurs(d)) AddClient(found, d, ls, except);
                    // SkipScan only stops descending into system-like folders; the folder itself
                    // was already checked by LooksOurs.
                    if (SkipScan(d)) continue;
                    foreach (string d2 in SubDirs(d))
                        if (LooksOurs(d2)) AddClient(found, d2, ls, except);
                }
            }
            return found;
        }

        /// <summary>
        /// Applies every filter a candidate must pass, stores it as a full path without a trailing
        /// backslash, and swallows errors such as invalid path characters.
        /// </summary>
        private static void AddClient(List<string> found, string dir, LauncherSettings ls, string except)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return;
                // UNC paths are rejected before DriveInfo is built, because they have no drive
                // letter.
                if (dir.StartsWith(@"\\")) return; // сеть не трогаем
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                if (di.DriveType == DriveType.Network || di.DriveType == DriveType.NoRootDirectory) return;
                if (!Directory.Exists(dir)) return;
                if (!HasGame(dir, ls)) return;
                string full = Path.GetFullPath(dir).TrimEnd('\\');
                // except excludes one folder, compared after Norm, from the results.
                if (except != null && Norm(full) == Norm(except)) return;
                if (!found.Any(f => Norm(f) == Norm(full))) found.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// A cheap name or marker test that decides which scanned folders are worth the fuller
        /// HasGame check in AddClient.
        /// </summary>
        private static bool LooksOurs(string dir)
        {
            string n = Path.GetFileName(dir) ?? "";
            if (n.IndexOf("777", StringComparison.Ordinal) >= 0) return true;
            // Spaces are removed from the folder name first, so a folder named with
            // Brand.ServerName split by spaces still matches.
            if (n.Replace(" ", "").IndexOf(Brand.ServerName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try { return File.Exists(Path.Combine(dir, "CyneTro.exe")) || Directory.Exists(Path.Combine(dir, Names.TempDir)); }
            catch { return false; }
        }

        private static bool SkipScan(string dir)
        {
            // Names are lower-cased first; any name starting with "$" is skipped along with the
            // listed system and dependency folders.
            string n = (Path.GetFileName(dir) ?? "").ToLowerInvariant();
            return n == "windows" || n == "programdata" || n == "$recycle.bin" || n == "system volume information"
                || n == "recovery" || n == "perflogs" || n == "users" || n == "appdata" || n.StartsWith("$") || n == "node_modules";
        }

        private static IEnumerable<string> SubDirs(string dir)
        {
            // Access-denied and missing folders yield an empty list, so one unreadable folder does
            // not stop the scan.
            try { return Directory.GetDirectories(dir); }
            catch { return new string[0]; }
        }

        private static IEnumerable<string> FixedDrives()
        {
            // Only fixed drives that are ready are returned, as root names such as "C:\";
            // removable and network drives are never scanned.
            try { return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList(); }
            catch { return new List<string>(); }
        }

        private static string Norm(string p)
        {
            // For invalid paths, where GetFullPath throws, the fallback still lower-cases and
            // trims, and null becomes an empty string.
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant(); }
            catch { return (p ?? "").TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant(); }
        }

        private static bool Inside(string dir, string parent)
        {
            if (string.IsNullOrEmpty(parent)) return false;
            string p = Norm(parent);
            // Appending the separator stops a sibling with a shared prefix from matching:
            // "c:\temp2" is not inside "c:\temp".
            return dir == p || dir.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>Папка "Загрузки" пользователя (по GUID Known Folder, а не по английскому имени).</summary>
        private static string Downloads()
        {
            try
            {
                string p;
                // On a non-zero HRESULT or an exception, control falls through to the
                // profile-based path below.
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0) return p;
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
