/*
 * Starts the updater: it sets up logging, settings, language and networking, then handles the
 * preview and report modes, which return before any instance lock is taken. Every other run takes
 * a named mutex keyed on a hash of the install folder, so only one updater per folder runs at a
 * time, while copies in different folders do not block each other. A process relaunched after an
 * update, rollback or elevation waits up to 15 seconds for the previous holder to let go. The lock
 * holder then runs either the headless update engine or the window, and releases the mutex when
 * that returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace L2Update
{
    static class Program
    {
        /// <summary>
        /// Set from "--updated"; SignalStarted does nothing unless this is true.
        /// </summary>
        public static bool JustUpdated;
        public static bool RolledBack;
        /// <summary>
        /// Value that follows "--test-restart", or null when the flag is absent or is the last
        /// argument.
        /// </summary>
        public static string TestRestartWith;
        /// <summary>
        /// Set in Main before the window or the engine runs, so SignalStarted always has a name to
        /// open.
        /// </summary>
        public static string StartedEventName;

        /// <summary>
        /// Kept so ReleaseInstance can release the lock before Main's finally block runs.
        /// </summary>
        static Mutex _mutex;
        /// <summary>
        /// Makes ReleaseInstance safe to call more than once.
        /// </summary>
        static bool _mutexOwned;

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string exe = Application.ExecutablePath;
            string root = Path.GetDirectoryName(exe);

            Log.Init(root);
            Settings settings = Settings.Load(Path.Combine(root, Names.SettingsFile));
            L.Set(settings.Language);
            Log.Verbose = settings.Debug;
            Net.Init();

            // Preview and report run before telemetry and the instance lock, so they work even
            // while another updater is open.
            string previewScenario = Arg(args, "--preview");
            if (previewScenario != null)
            {
                MainForm.RenderPreview(root, exe, settings, previewScenario, Arg(args, "--scenario") ?? "busy");
                return 0;
            }

            if (Has(args, "--report"))
            {
                try
                {
                    // Exit code 0 on success and 1 on failure; without "--quiet" Explorer opens
                    // with the report selected.
                    string path = Diag.CreateReport(root, exe, "cli");
                    if (!Has(args, "--quiet"))
                        Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    return 0;
                }
                catch (Exception ex)
                {
                    Log.Write("Report failed: " + ex);
                    return 1;
                }
            }

            Telemetry.Init(root, settings);

            TestRestartWith = Arg(args, "--test-restart");

            bool headless = Has(args, "--headless");
            JustUpdated = Has(args, "--updated");
            RolledBack = Has(args, "--rolledback");
            // Any of these flags means another process has just started this one and may still
            // hold the mutex.
            bool relaunched = JustUpdated || RolledBack || Has(args, "--elevated");
            // After an update the previous process may still hold the old exe, so cleanup is put
            // off until the lock is held or the start is signalled.
            if (!JustUpdated)
                CleanupOldExe(exe);

            // Lower-casing the path before hashing makes "C:\Game" and "c:\game" share one lock;
            // the first 16 characters of the hash name both the mutex and the started event.
            string instTag = Util.Sha256(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant())).Substring(0, 16);
            StartedEventName = @"Local\CyneTroStarted_" + instTag;

            bool owned;
            // Asks for ownership at creation; owned comes back false when another process already
            // holds the mutex.
            var mutex = new Mutex(true, @"Local\CyneTro_" + instTag, out owned);
            try
            {
                if (!owned)
                {
                    // A timeout of 0 only tests the lock; an abandoned mutex means the last holder
                    // died without releasing it, and ownership passes to this thread.
                    try { owned = mutex.WaitOne(relaunched ? 15000 : 0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        // Exit code 2 marks a second instance; after an update the started event
                        // is still set so whatever waits on it is not left hanging.
                        if (JustUpdated) SignalStarted();
                        if (!headless) BringExistingToFront();
                        return 2;
                    }
                }
                _mutex = mutex;
                _mutexOwned = true;

                try
                {
                    if (headless)
                    {
                        if (JustUpdated) CleanupOldExe(exe);
                        return RunHeadless(root, exe, settings, args);
                    }

                    // UI-thread errors are reported and shown, and the app keeps running; the
                    // fatal handler below only queues its report with a fatal flag, because the
                    // process is ending.
                    Application.ThreadException += (s, e) =>
                    {
                        Log.Write("UI exception: " + e.Exception);
                        Telemetry.Send("crash",
                            "err", e.Exception.GetType().Name,
                            "arg", Telemetry.Scrub(e.Exception.Message),
                            "log", Telemetry.Scrub(e.Exception.ToString()));
                        MessageBox.Show(L.F("Err_Unknown", e.Exception.Message), "CyneTro",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    };
                    AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    {
                        Log.Write("Fatal: " + e.ExceptionObject);
                        var ex = e.ExceptionObject as Exception;
                        Telemetry.Enqueue("crash",
                            "err", ex != null ? ex.GetType().Name : "Fatal",
                            "arg", ex != null ? Telemetry.Scrub(ex.Message) : null,
                            "log", Telemetry.Scrub(Convert.ToString(e.ExceptionObject)),
                            "fatal", true);
                    };

                    bool demo = Has(args, "--demo");
                    // "--elevated" stops a second prompt after elevation, which would otherwise
                    // loop if the folder still cannot be written.
                    if (!demo && !Has(args, "--elevated") && !CanWrite(root))
                        if (TryRelaunchAsAdmin(root, exe)) return 0;

                    var form = new MainForm(root, exe, settings);
                    form.Demo = demo;
                    Application.Run(form);
                    Telemetry.Flush(2000);
                    return 0;
                }
                finally { ReleaseInstance(); }
            }
            finally { if (mutex != null) mutex.Dispose(); }
        }

        /// <summary>
        /// Exceptions from ReleaseMutex are swallowed, for example when it is called from a thread
        /// that does not own the mutex.
        /// </summary>
        public static void ReleaseInstance()
        {
            if (!_mutexOwned) return;
            _mutexOwned = false;
            try { _mutex.ReleaseMutex(); } catch { }
        }

        /// <summary>
        /// The event is manual-reset, so it stays set for any waiter that opens it later; three
        /// seconds after that, a background thread deletes the ".old" exe.
        /// </summary>
        public static void SignalStarted()
        {
            if (!JustUpdated) return;
            try
            {
                using (var evt = new EventWaitHandle(false, EventResetMode.ManualReset, StartedEventName))
                    evt.Set();
            }
            catch { }
            new Thread(() => { Thread.Sleep(3000); CleanupOldExe(Application.ExecutablePath); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs with no prompts: a fresh install is always confirmed, and "--reset",
        /// "--self-update" and "--full" pick the mode.
        /// </summary>
        static int RunHeadless(string root, string exe, Settings settings, string[] args)
        {
            var eng = new UpdateEngine(root, settings, exe);
            eng.ConfirmFreshInstall = gb => true;
            eng.ResetSettings = Has(args, "--reset");
            eng.SelfUpdateOnly = Has(args, "--self-update");
            eng.Run(Has(args, "--full"), CancellationToken.None);
            Telemetry.Flush(3000);

            // Settings are saved only when the engine learned the mirror list.
            if (eng.MirrorNames != null)
            {
                settings.KnownMirrors = string.Join(",", eng.MirrorNames);
                settings.HasClanPatch = eng.HasClanSet;
                if (!string.IsNullOrEmpty(eng.RemoteUpdaterVersion))
                    settings.KnownUpdaterVersion = eng.RemoteUpdaterVersion;
                settings.Save();
            }

            // Example: args {"--headless", "--updated", "C:\Game\"} become "--updated"
            // "--headless" "C:\Game\\", so the closing quote is not escaped.
            if (eng.Result == Outcome.Restart)
            {
                // Puts "--updated" first exactly once, keeps the rest of the arguments and passes
                // them to the new exe. Each one is quoted, so a value with a space stays one
                // argument; trailing backslashes are doubled so they do not escape the quote.
                var reargs = args.Where(a => a != "--updated").ToList();
                reargs.Insert(0, "--updated");
                Process.Start(new ProcessStartInfo(exe, string.Join(" ", reargs.Select(
                    a => "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\+)$", "$1$1") + "\"")))
                {
                    UseShellExecute = false,
                    WorkingDirectory = root
                });
                return 0;
            }
            // Exit code 0 for up to date, updated or updater current; any other result gives 1.
            return eng.Result == Outcome.UpToDate || eng.Result == Outcome.Updated
                || eng.Result == Outcome.UpdaterCurrent ? 0 : 1;
        }

        /// <summary>
        /// Writes and deletes a test file under the temp folder; only an access-denied error counts
        /// as not writable, and any other failure counts as writable so no admin prompt is shown.
        /// </summary>
        static bool CanWrite(string root)
        {
            try
            {
                string w = Path.Combine(root, Names.TempDir);
                Directory.CreateDirectory(w);
                string t = Path.Combine(w, "write.test");
                File.WriteAllText(t, "ok");
                File.Delete(t);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// The "runas" verb needs UseShellExecute; cancelling the UAC prompt throws Win32Exception,
        /// and the app then goes on without elevation.
        /// </summary>
        static bool TryRelaunchAsAdmin(string root, string exe)
        {
            if (MessageBox.Show(L.F("Ask_Admin", root), "CyneTro",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
            try
            {
                Process.Start(new ProcessStartInfo(exe, "--elevated")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WorkingDirectory = root
                });
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Log.Write("Elevation declined: " + ex.Message);
                return false;
            }
        }

        // Brings the running window to the front instead of exiting silently.
        static void BringExistingToFront()
        {
            // Looks for a top-level window titled exactly "CyneTro"; if none is found, nothing
            // happens.
            IntPtr h = Native.FindWindow(null, "CyneTro");
            if (h == IntPtr.Zero) return;
            Native.ShowWindow(h, 9);          // SW_RESTORE
            Native.SetForegroundWindow(h);
        }

        /// <summary>
        /// Tries up to 40 times, 250 ms apart (about 10 seconds), while the exiting process still
        /// locks the file, then gives up silently.
        /// </summary>
        static void CleanupOldExe(string exe)
        {
            string old = exe + ".old";
            if (!File.Exists(old)) return;
            // Removes the old exe that the previous run left behind.
            new Thread(() =>
            {
                for (int i = 0; i < 40; i++)
                {
                    try { File.Delete(old); return; }
                    catch { Thread.Sleep(250); }
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Whole-argument match that ignores case.
        /// </summary>
        static bool Has(string[] args, string name)
        {
            return args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the argument after the first match; a name given as the last argument yields
        /// null.
        /// </summary>
        static string Arg(string[] args, string name)
        {
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
    }
}
