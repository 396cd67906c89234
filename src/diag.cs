using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;

namespace L2Update
{
    /// <summary>
    /// Генератор отчёта для техподдержки: одна zip-кнопка вместо просьбы "сделайте
    /// несколько скриншотов". В архив кладём всё, что нужно понять проблему без
    /// компьютера: отчёт, лог обновления, updater.ini.
    /// </summary>
    static class Diag
    {
        /// <summary>
        /// Дата компиляции exe без внешних зависимостей: штамп времени из
        /// IMAGE_NT_HEADERS. Нужна, чтобы по отчёту сразу видеть,
        /// обновился ли сам апдейтер.
        /// </summary>
        public static DateTime BuildTimeUtc(string exe)
        {
            // Any failure, such as a missing file, a locked file or a short header, yields
            // DateTime.MinValue instead of an exception.
            try
            {
                byte[] h = new byte[2048];
                using (FileStream fs = File.OpenRead(exe)) fs.Read(h, 0, h.Length);
                int pe = BitConverter.ToInt32(h, 0x3C); // e_lfanew
                // The link timestamp sits 8 bytes into the PE header: 4 bytes of "PE\0\0"
                // signature, 2 of Machine, 2 of NumberOfSections. If e_lfanew points past the 2048
                // bytes read, the indexer throws and MinValue is returned.
                uint stamp = BitConverter.ToUInt32(h, pe + 8);
                // The stamp counts seconds since the Unix epoch, so 0x60000000 (1610612736) maps
                // to 2021-01-14 08:25:36 UTC.
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(stamp);
            }
            catch { return DateTime.MinValue; }
        }

        public static string WindowsVersion()
        {
            Version os = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so only a build number of 22000 or higher
            // separates it from Windows 10.
            string name = os.Major == 10
                ? (os.Build >= 22000 ? "Windows 11" : "Windows 10")
                : "Windows " + os.Major + "." + os.Minor;
            return name + " (build " + os.Build + ")" + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
        }

        /// <summary>Создаёт zip в Рабочем столе и возвращает его путь.</summary>
        public static string CreateReport(string root, string exe, string state)
        {
            StringBuilder r = new StringBuilder();
            // Один вид строки на всех полях вместо повторения r.Append(...).
            Action<string,object> P = delegate(string k, object v) { r.Append(k).Append(": ").Append(v).Append("\r\n"); };

            P("Сервер", Brand.ServerName);
            P("Версия апдейтера", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            P("Время (локальное)", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture));
            P("Время (UTC)", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            P("Windows", WindowsVersion());
            P(".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            P("Папка игры", root);
            // These are case-insensitive substring checks on the path, so any folder whose name
            // contains these words also counts.
            P("В OneDrive", root.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0);
            P("В Program Files", root.IndexOf("Program Files", StringComparison.OrdinalIgnoreCase) >= 0);
            try
            {
                // GetPathRoot returns null for a relative root, and DriveInfo then throws; the
                // catch records the message as the disk line.
                DriveInfo di = new DriveInfo(Path.GetPathRoot(root));
                P("Диск", di.Name + " " + di.DriveFormat + ", свободно " + L.Bytes(di.AvailableFreeSpace) + " из " + L.Bytes(di.TotalSize));
            }
            catch (Exception e) { P("Диск", e.Message); }
            string clientExe = Path.Combine(root, Brand.GameExe);
            P("Файл игры", File.Exists(clientExe) ? clientExe + " (" + new FileInfo(clientExe).Length + " байт)" : "НЕ НАЙДЕН: " + clientExe);
            // The screen line is simply omitted when the primary screen cannot be read.
            try { P("Экран", Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height); }
            catch { }
            P("Состояние апдейтера", state);

            // На Рабочий стол, чтобы пользователь сразу нашёл zip и прислал файл; если
            // Рабочий стол недоступен — в папку игры.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) desktop = root;
            string zip = Path.Combine(desktop, Brand.ServerName + "_report_" + DateTime.Now.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".zip");
            // Повторный отчёт в ту же минуту получает то же имя: затираем старый файл,
            // более новый отчёт всё равно полнее старого.
            if (File.Exists(zip)) File.Delete(zip);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // UTF8Encoding(true) writes a BOM so that Notepad displays the Cyrillic keys
                // correctly.
                using (StreamWriter w = new StreamWriter(z.CreateEntry("report.txt").Open(), new UTF8Encoding(true))) w.Write(r.ToString());
                // updater.log.1 is included alongside the current log so that the previous run is
                // kept too; any file that is absent is skipped.
                foreach (string f in new[] { Names.LogFile, Names.LogFile + ".1", Names.SettingsFile })
                {
                    string p = Path.Combine(root, f);
                    if (!File.Exists(p)) continue;
                    // FileShare: файл может быть открыт на запись другим процессом.
                    using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dst = z.CreateEntry(f).Open())
                        s.CopyTo(dst);
                }
            }
            Log.Write("Support report created: " + zip);
            return zip;
        }
    }
}
