using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace L2Update
{
    // Start-up, update runs, PLAY, maintenance, reports and the preview.
    sealed partial class MainForm
    {
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _taskbar = new TaskbarProgress(Handle);
            // Windows 11 rounds the corners of the borderless window.
            try { int round = 2; Native.DwmSetWindowAttribute(Handle, 33, ref round, sizeof(int)); }
            catch { /* decorative */ }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
            Program.SignalStarted();
            if (Demo)
            {
                Telemetry.Enabled = false;
                _launcher = DemoLauncher(false);
                _mods = DemoMods();
            }
            if (Program.RolledBack) ShowToast(L.T("Toast_Rollback"));
            if (!_settings.ShortcutDone) CreateDesktopShortcutOnce();
            if (Program.TestRestartWith != null)
            {
                _ui = UiState.Busy;
                _restarting = true;
                RestartIntoNewVersion(Program.TestRestartWith);
                return;
            }
            if (!Demo && !_settings.InstallChosen && Install.NeedsFolder(_root, _exe, _launcher))
            {
                ShowNoGame();
                SetStatus("St_NoGame", Install.Classify(_root) == Install.Place.Temp ? "Det_Archive" : "Det_NoGame");
            }
            else if (Brand.AutoCheckOnStart) StartUpdate(false, false, checkOnly: true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            _timer.Stop();
            // Closing during a run cancels it; the engine leaves its partial files for a resume.
            if (_cts != null) _cts.Cancel();
            var w = _worker;
            if (w != null) w.Join(3000);
        }

        /// <summary>
        /// One pass of the engine on a worker thread. The third and fourth positional flags are
        /// the settings reset and the full re-check after a clan or mod change.
        /// </summary>
        void StartUpdate(bool forceFull, bool selfOnly, bool resetSettings = false, bool reverify = false,
            bool checkOnly = false, bool skipOffer = false)
        {
            if (_ui == UiState.Busy || _restarting) return;
            var e = new UpdateEngine(_root, _settings, _exe)
            {
                SelfUpdateOnly = selfOnly,
                ResetSettings = resetSettings,
                CheckOnly = checkOnly
            };
            if (!skipOffer) e.ConfirmFreshInstall = ConfirmFreshInstall;
            _prevUi = _ui;
            _engine = e;
            _selfCheck = selfOnly;
            _ui = UiState.Busy;
            _speed = 0;
            if (!selfOnly) { _problem = null; _errorRef = null; _available = false; _offline = false; _noGame = false; }
            _popup = null;
            _leverDown = true;
            var cts = _cts = new CancellationTokenSource();
            bool full = forceFull || reverify;
            _worker = new Thread(() =>
            {
                if (Demo) RunDemo(e, selfOnly, cts.Token);
                else e.Run(full, cts.Token);
                // The form may be gone when the run was canceled by closing it.
                try { BeginInvoke((Action)(() => OnRunFinished(e))); } catch { }
            }) { IsBackground = true, Name = "update" };
            _worker.Start();
            Invalidate();
        }

        bool ConfirmFreshInstall(long bytes)
        {
            Func<bool> ask = () => MessageBox.Show(this, L.F("Ask_Install", _root, L.Bytes(bytes), Brand.ServerName), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            return InvokeRequired ? (bool)Invoke(ask) : ask();
        }

        void OnRunFinished(UpdateEngine e)
        {
            if (e != _engine) return;
            _worker = null;
            // What the run learnt is kept as the headless run keeps it.
            if (e.MirrorNames != null)
            {
                _settings.KnownMirrors = string.Join(",", e.MirrorNames);
                _settings.HasClanPatch = e.HasClanSet;
                if (!string.IsNullOrEmpty(e.RemoteUpdaterVersion)) _settings.KnownUpdaterVersion = e.RemoteUpdaterVersion;
                if (!Demo) _settings.Save();
            }
            if (e.Launcher != null) _launcher = e.Launcher;
            if (e.Mods != null) _mods = e.Mods;
            if (!_selfCheck) _gameRun = e;
            BuildButtons();

            switch (e.Result)
            {
                case Outcome.UpToDate:
                case Outcome.Updated:
                    _ui = UiState.Ready;
                    // Only a folder known to hold the game is remembered, so the no-game search
                    // started elsewhere later finds this client.
                    if (!Demo) Install.Remember(_root);
                    if (Maint) SetStatus("St_Maintenance", "Det_Maintenance");
                    else SetStatus(e.Result == Outcome.UpToDate ? "St_UpToDate" : "St_Updated", "Det_Ready");
                    _maintNext = DateTime.UtcNow.AddSeconds(MaintPollSeconds);
                    LandReels(true);
                    break;
                case Outcome.Available:
                    _ui = UiState.Idle;
                    _available = true;
                    if (e.PendingInstall) SetStatus("St_NotInstalled", "Det_NotInstalled", L.Bytes(e.PendingBytes));
                    else SetStatus("St_Available", "Det_Available", L.Bytes(e.PendingBytes));
                    LandReels(false);
                    break;
                case Outcome.Partial:
                    _ui = UiState.Failed;
                    SetStatus("St_Partial", "Det_Failed", e.FilesFailed);
                    _problem = L.F(e.ErrorKey ?? "Err_Download", e.ErrorArg);
                    _errorRef = e.ErrorRef;
                    LandReels(false);
                    break;
                case Outcome.Failed:
                    _ui = UiState.Failed;
                    _offline = e.NetworkFailure;
                    SetStatus(e.NetworkFailure ? "St_Offline" : "St_Error", null);
                    _problem = L.F(e.ErrorKey ?? "Err_Unknown", e.ErrorArg);
                    _errorRef = e.ErrorRef;
                    LandReels(false);
                    break;
                case Outcome.UpdaterCurrent:
                    _ui = _prevUi;
                    ShowToast(L.T("Toast_UpdaterCurrent"));
                    break;
                case Outcome.Restart:
                    _restarting = true;
                    RestartIntoNewVersion(e.NewUpdaterVersion);
                    return;
                default:
                    _ui = UiState.Idle;
                    SetStatus("St_Canceled", null);
                    LandReels(false);
                    break;
            }
            if (e.ResetSettings && e.Result != Outcome.Failed) ShowToast(L.F("Toast_Reset", e.ResetCount));
            if (_taskbar != null) _taskbar.Set(_ui == UiState.Failed ? TaskbarProgress.Error : TaskbarProgress.None, 1);
            if (ActiveForm != this && IsHandleCreated) Native.Flash(Handle);
            if (_rerunAfter)
            {
                // Settings saved during the run are applied by one more run.
                _rerunAfter = false;
                StartUpdate(false, false);
            }
            Invalidate();
        }

        // ================= PLAY =================

        void Play()
        {
            if (_offline && MessageBox.Show(this, L.T("Ask_PlayOffline"), Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;
            string exe = UpdateEngine.GameExe(_root, _launcher);
            string args = _launcher != null && !string.IsNullOrEmpty(_launcher.GameArgs) ? _launcher.GameArgs : Brand.GameArgs;
            Process p;
            try
            {
                p = Process.Start(new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
            }
            catch (Win32Exception ex)
            {
                int code = ex.NativeErrorCode;
                Log.Write("Game start failed (" + code + "): " + ex.Message);
                // 1260 and 4551: policy or Smart App Control; 225/226: antivirus; 2, 3, 193: missing or broken.
                string text = code == 1260 || code == 4551 ? L.T("Err_LaunchBlocked")
                    : code == 225 || code == 226 ? L.T("Err_LaunchVirus")
                    : code == 2 || code == 3 || code == 193 ? L.T("Err_LaunchMissing")
                    : L.F("Msg_LaunchFailed", ex.Message);
                Telemetry.Send("launch", "res", "error", "code", code);
                ShowProblem(text);
                return;
            }
            catch (Exception ex)
            {
                Log.Write("Game start failed: " + ex);
                Telemetry.Send("launch", "res", "error", "arg", Telemetry.Scrub(ex.Message));
                ShowProblem(L.F("Msg_LaunchFailed", ex.Message));
                return;
            }
            Log.Write("Game started: " + exe + " " + args);
            // A game that closes at once with an error code is reported instead of closing the launcher.
            new Thread(() =>
            {
                int exit = 0;
                try { if (p.WaitForExit(4000)) exit = p.ExitCode; } catch { }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (exit != 0)
                        {
                            Log.Write("Game exited at once, code " + exit);
                            Telemetry.Send("launch", "res", "crash", "code", exit);
                            ShowProblem(L.F("Err_GameCrashed", "0x" + exit.ToString("X8")));
                            return;
                        }
                        Telemetry.Send("launch", "res", "ok");
                        if (_settings.CloseOnLaunch) Close();
                    }));
                }
                catch { }
            }) { IsBackground = true, Name = "game-watch" }.Start();
        }

        // Launch problems open the help with the problem on top; its steps name the cure.
        void ShowProblem(string text)
        {
            _problem = text;
            OpenHelp();
        }

        // ================= maintenance =================

        void PollMaintenance()
        {
            _maintPolling = true;
            var e = _gameRun ?? new UpdateEngine(_root, _settings, _exe);
            new Thread(() =>
            {
                bool ok = !Demo && e.RefreshConfig(CancellationToken.None);
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        _maintPolling = false;
                        _maintNext = DateTime.UtcNow.AddSeconds(MaintPollSeconds);
                        if (!ok) return;
                        _launcher = e.Launcher;
                        if (Maint || _ui != UiState.Ready) return;
                        Log.Write("Maintenance is over.");
                        SetStatus(_gameRun != null && _gameRun.Result == Outcome.Updated ? "St_Updated" : "St_UpToDate", "Det_Ready");
                        ShowToast(L.T("Toast_MaintEnd"));
                    }));
                }
                catch { }
            }) { IsBackground = true, Name = "maint-poll" }.Start();
        }

        // ================= help: report a problem =================

        void ReportProblem()
        {
            if (Telemetry.Enabled && !string.IsNullOrEmpty(Telemetry.Url))
            {
                string r = Telemetry.NewRef();
                if (Telemetry.SendNow("report", "ref", r, "state", _ui.ToString(), "err", _problem,
                        "log", Telemetry.Scrub(Telemetry.LogTail(300))))
                {
                    Log.Write("Problem report sent, ref " + r);
                    try { Clipboard.SetText(r); } catch (Exception ex) { Log.Write("Clipboard: " + ex.Message); }
                    ShowToast(L.F("Toast_ReportSent", r));
                    return;
                }
            }
            try
            {
                string zip = Diag.CreateReport(_root, _exe, _ui + (_problem != null ? ": " + _problem : ""));
                ShowToast(L.F("Toast_Report", Path.GetFileName(zip)));
            }
            catch (Exception ex)
            {
                Log.Write("Report failed: " + ex);
                ShowToast(L.F("Err_Unknown", ex.Message));
            }
        }

        // ================= --preview =================

        /// <summary>Paints the window in one state into a PNG without showing it.</summary>
        public static void RenderPreview(string root, string exe, Settings settings, string path, string scenario)
        {
            using (var f = new MainForm(root, exe, settings))
            {
                f.Demo = true;
                f._s = 1f;
                f.ClientSize = new Size(W, H);
                f._launcher = DemoLauncher(scenario == "maint");
                f._mods = DemoMods();
                f.BuildButtons();
                f.SetScenario(scenario);
                using (var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    using (var bg = f.RenderBackground())
                    {
                        g.DrawImageUnscaled(bg, 0, 0);
                        f.DrawScene(g);
                    }
                    bmp.Save(path, ImageFormat.Png);
                }
            }
            Log.Write("Preview " + scenario + " saved to " + path);
        }

        void SetScenario(string scenario)
        {
            // Figures like the demo run's.
            var e = new UpdateEngine(_root, _settings, _exe)
            {
                Stage = Stage.Downloading, FilesTotal = 38, FilesDone = 17, BytesTotal = 859832320L,
                BytesDone = 344000000L, CurrentFile = "textures/LineageMonsters.utx", Launcher = _launcher, Mods = _mods
            };
            switch (scenario)
            {
                case "busy":
                    _engine = e;
                    _ui = UiState.Busy;
                    _speed = 6.4 * 1048576;
                    for (int i = 0; i < 3; i++) { _reelVel[i] = 0.3; _reelPos[i] = 2.4 + i * 3.3; }
                    break;
                case "ready":
                case "maint":
                    e.Result = Outcome.UpToDate; e.FilesTotal = e.FilesDone = 1857;
                    _gameRun = e;
                    _ui = UiState.Ready;
                    if (Maint) SetStatus("St_Maintenance", "Det_Maintenance");
                    else SetStatus("St_UpToDate", "Det_Ready");
                    for (int i = 0; i < 3; i++) _reelPos[i] = _reelGoal[i] = 7;
                    break;
                case "failed":
                    _ui = UiState.Failed;
                    SetStatus("St_Error", null);
                    _problem = L.T("Err_Download");
                    _errorRef = Telemetry.NewRef();
                    break;
                case "nogame":
                    _noGame = true;
                    SetStatus("St_NoGame", "Det_NoGame");
                    break;
                case "settings":
                    OpenSettings();
                    break;
                case "help":
                    _problem = L.T("Err_LaunchMissing");
                    OpenHelp();
                    break;
                default:
                    SetStatus("St_Idle", "Det_Idle");
                    break;
            }
        }
    }
}
