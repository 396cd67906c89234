/*
 * The shared test scaffolding is four pieces. Env finds the builds relative to the test assembly,
 * makes unique folders, picks ports, and polls conditions while pumping WinForms messages. Site
 * publishes the sample client into a fresh served folder and runs a Server there, while Launcher
 * runs the exe under mono as a child process in a given folder. Window builds MainForm in this
 * process after setting up the log, settings, language and telemetry, then reaches its private
 * fields and methods by reflection so tests can press buttons and read state. Site and Launcher
 * work together: GameFolder points the folder's updater.ini at the Site, and Launcher.Run then
 * drives it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using L2Update;
using UpdateServer;
using Xunit;

// The window tests share static state (log, language, telemetry), so nothing runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneTro.Tests
{
    // Where test.sh put the builds: build/app, build/app-next, build/game, build/t for the folders.
    static class Env
    {
        /// <summary>
        /// Build is the parent of the test output folder, so app, app-next, game and t are its
        /// subfolders; Client sits one more level up, under stubs.
        /// </summary>
        public static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public static readonly string App = Path.Combine(Build, "app", "CyneTro.exe");
        public static readonly string NextApp = Path.Combine(Build, "app-next", "CyneTro.exe");
        public static readonly string Game = Path.Combine(Build, "game", "l2.exe");
        public static readonly string Client = Path.Combine(Build, "..", "stubs", "sample-client");

        // Not under the temp folder (test.sh sets it beside this one): the launcher treats a
        // temporary folder as an unpacked archive.
        public static string NewDir(string name)
        {
            // Eight hex characters from a hyphenless Guid keep folders unique across tests and
            // runs, e.g. game-3f2a9c1b.
            string d = Path.Combine(Build, "t", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped again so the
            // Server can bind the same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 20 ms and calls DoEvents, so a form on this thread keeps painting and
        /// running timers while the test waits; one last check after the deadline still counts a
        /// condition that turned true at the end.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int ms = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (cond()) return true;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return cond();
        }

        /// <summary>
        /// A missing file reads as empty, so Contains checks fail instead of throwing.
        /// </summary>
        public static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        // Ends the launchers that a test started from its folder.
        public static void KillIn(string dir)
        {
            // Matches mono processes whose /proc cmdline mentions the folder; processes that exit
            // or cannot be read are skipped by the empty catch.
            foreach (var p in Process.GetProcesses())
                try
                {
                    if (p.ProcessName.StartsWith("mono") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(dir)) p.Kill();
                }
                catch { }
        }
    }

    // The sample client published by the update server stand-in on a free port.
    sealed class Site : IDisposable
    {
        public readonly PublishOptions Options;
        Server _server;

        /// <summary>
        /// The tweak runs before Publish, so every option change shapes the published content.
        /// </summary>
        public Site(Action<PublishOptions> tweak = null)
        {
            Options = new PublishOptions { Client = Env.Client, Www = Env.NewDir("www"), Port = Env.FreePort(), Game = Env.Game };
            if (tweak != null) tweak(Options);
            Publisher.Publish(Options);
            Start();
        }

        public string ConfigUrl { get { return Publisher.BaseUrl(Options.Port) + "config.xml"; } }
        public string Stats { get { return Env.Read(Path.Combine(Options.Www, "stats.jsonl")); } }
        /// <summary>
        /// Split on newlines; a trailing newline leaves an empty last entry.
        /// </summary>
        public string[] Requests { get { return Env.Read(Path.Combine(Options.Www, "requests.log")).Split('\n'); } }

        /// <summary>
        /// Options are changed in place and published again while the server keeps running.
        /// </summary>
        public void Republish(Action<PublishOptions> tweak) { tweak(Options); Publisher.Publish(Options); }
        /// <summary>
        /// Each Start makes a new Server on the same folder and port, so a stopped site can be
        /// brought back.
        /// </summary>
        public void Start() { _server = new Server(Options.Www, Options.Port); }
        /// <summary>
        /// Nulling the field makes a second Stop, or Dispose after Stop, do nothing.
        /// </summary>
        public void Stop() { if (_server != null) _server.Dispose(); _server = null; }
        public void Dispose() { Stop(); }

        // A game folder holding the updater alone, pointed at this server.
        public string GameFolder(string exe = null, string ini = "")
        {
            string dir = Env.NewDir("game");
            File.Copy(exe ?? Env.App, Path.Combine(dir, "CyneTro.exe"));
            // ShortcutDone=1 keeps runs from creating a desktop shortcut; the caller's extra ini
            // text is appended last.
            File.WriteAllText(Path.Combine(dir, "updater.ini"), "ConfigUrl=" + ConfigUrl + "\nShortcutDone=1\n" + ini);
            return dir;
        }

        // A game folder with the client installed by one headless run.
        public string Installed(string ini = "")
        {
            string dir = GameFolder(null, ini);
            // Fails the test at once if the installing run does not exit with 0.
            Assert.Equal(0, Launcher.Run(dir, "--headless"));
            return dir;
        }
    }

    // The launcher as its own process, started the way a player or a script starts it.
    static class Launcher
    {
        public static Process Start(string dir, string args)
        {
            // The exe path is quoted for mono, and UseShellExecute is off so the process starts
            // directly with the game folder as its working folder.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "CyneTro.exe") + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = dir
            });
        }

        public static int Run(string dir, string args)
        {
            using (var p = Start(dir, args))
            {
                // A run that takes over 180 s fails the test; the exit code is read only after the
                // process has ended.
                Assert.True(p.WaitForExit(180000), "launcher did not finish: " + args);
                return p.ExitCode;
            }
        }

        public static string Log(string dir) { return Env.Read(Path.Combine(dir, "updater.log")); }
    }

    // The main window in this process, shown, with its private state at hand.
    sealed class Window : IDisposable
    {
        public readonly MainForm Form;
        public readonly Settings Settings;
        public readonly string Root;

        public Window(string root, bool demo = false)
        {
            Root = root;
            // Order matters: the log comes first, then settings, whose language and debug flag
            // configure the static L and Log before the form is built.
            Log.Init(root);
            Settings = Settings.Load(Path.Combine(root, "updater.ini"));
            L.Set(Settings.Language);
            Log.Verbose = Settings.Debug;
            // The telemetry URL is cleared before Init is given the folder and settings.
            Telemetry.Url = null;
            Telemetry.Init(root, Settings);
            Form = new MainForm(root, Path.Combine(root, "CyneTro.exe"), Settings);
            Form.Demo = demo;
            Form.Show();
            // The wait's result is ignored; a form that never shows fails later asserts instead.
            Env.WaitFor(() => Form.Visible, 5000);
        }

        public T Get<T>(string field)
        {
            // Fields are found by name, public or not; a wrong name yields a null FieldInfo and a
            // NullReferenceException here.
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            // Only non-public instance methods are searched, and args must match the method's
            // parameters.
            return typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        public UiState Ui { get { return Get<UiState>("_ui"); } }
        /// <summary>
        /// _stKey holds a text key, which is translated through the current language.
        /// </summary>
        public string Status { get { return L.T(Get<string>("_stKey")); } }
        public string Toast { get { return Get<string>("_toast"); } }
        public Btn Primary { get { return Get<Btn>("_primary"); } }

        /// <summary>
        /// Waits until the form leaves Busy, 90 s by default.
        /// </summary>
        public bool Idle(int ms = 90000) { return Env.WaitFor(() => Ui != UiState.Busy, ms); }

        // The button whose text is the given key's, on whatever is on top.
        public Btn Button(string key)
        {
            string text = L.T(key);
            // Dialog buttons are searched before settings, popup and main buttons, so a button on
            // top wins over one with the same text beneath it; buttons without a Label are
            // skipped.
            foreach (string list in new[] { "_modalBtns", "_setBtns", "_popupItems", "_btns" })
                foreach (Btn b in Get<IEnumerable>(list))
                    if (b.Label != null && b.Label() == text) return b;
            throw new InvalidOperationException("no button " + key);
        }

        public void Click(Btn b)
        {
            // A disabled button fails the test instead of being pressed anyway; DoEvents then
            // handles what the press queued.
            Assert.True(b.IsEnabled, "button is disabled");
            Call("Press", b);
            Application.DoEvents();
        }

        public void Click(string key) { Click(Button(key)); }

        public void Dispose()
        {
            // Close only if the form is still alive, since Play or a folder move may already have
            // closed it.
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
