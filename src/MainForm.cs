/*
 * Restarts the updater into a freshly installed copy and rolls back to the previous executable if
 * that copy never signals that it started. Also routes the main button, clan-patch toggle, reset
 * and self-update actions into StartUpdate, and runs the in-window settings modal. OpenSettings
 * first reads Option.ini and the FPS ini through ReadGameSettings and then builds the modal's Btn
 * objects, whose lambdas read and write the shared _set* fields. SaveSettings compares those _set*
 * fields against the _orig* snapshot taken at open and writes only what changed. It may then
 * re-run the update, or defer that while one is busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace L2Update
{
    internal sealed partial class MainForm : Form
    {
        // --- Перезапуск в обновлённом апдейтере ---

        /// <summary>
        /// Запускает новый exe с --updated, ждёт сигнального события и закрывается.
        /// Если новая версия не стартовала — откатывает на .old и помечает версию плохой.
        /// </summary>
        private bool RestartIntoNewVersion(string newVersion)
        {
            // Both are declared outside the try so the watcher thread's lambda can capture them
            // after a successful launch.
            EventWaitHandle started;
            Process proc;
            try
            {
                // The named manual-reset handle is held before launch; once the event is set it
                // stays signaled until this side observes it.
                started = new EventWaitHandle(false, EventResetMode.ManualReset,
                    Program.StartedEventName);
                // Мьютекс экземпляра отпускаем до старта нового процесса.
                Program.ReleaseInstance();

                // Any exception here, from the event or the launch, goes to the catch below, which
                // rolls back immediately.
                proc = Process.Start(new ProcessStartInfo(_exe, "--updated")
                {
                    UseShellExecute = false,
                    WorkingDirectory = _root
                });
            }
            catch (Exception ex)
            {
                Log.Write("Restart failed: " + ex.Message);
                Rollback(newVersion);
                // Close is posted rather than called, so it runs after this method returns; the
                // method reports true on this path as well as on the normal one.
                BeginInvoke((Action)Close);
                return true;
            }

            // Проверка успеха — в фоне, чтобы не блокировать окно.
            new Thread(() =>
            {
                // The loop polls the event every 250 ms for at most 120 s and stops early when the
                // event is signaled or the new process has exited. For example, a crash at 3 s
                // ends the wait at about 3 s with up still false.
                bool up = false;
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 120)
                {
                    if (started.WaitOne(250)) { up = true; break; }
                    // If HasExited itself throws, the loop stops as if the process had exited.
                    try { if (proc.HasExited) break; } catch { break; }
                }

                // A false value here covers both the 120 s timeout and an early exit of the new
                // process.
                if (!up)
                {
                    Log.Write("New updater " + newVersion + " did not start (exit="
                        + SafeExitCode(proc) + "), rolling back.");
                    // A still-running new process is killed and given up to 3 s to end before the
                    // files are swapped; any error in this step is ignored.
                    try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(3000); } catch { }
                    Rollback(newVersion);
                }

                // BeginInvoke can throw once the form's handle is gone, and that error is
                // swallowed.
                try { BeginInvoke((Action)Close); } catch { }
            })
            {
                IsBackground = false,   // откат должен завершиться и после закрытия окна
                Name = "restart-watch"
            }.Start();

            return true;
        }

        /// <summary>
        /// Restores &lt;exe&gt;.old as the executable, keeps the rejected build as &lt;exe&gt;.bad,
        /// records the bad version to skip, and starts the restored exe with --rolledback.
        /// </summary>
        private void Rollback(string badVersion)
        {
            try
            {
                string prev = _exe + ".old", bad = _exe + ".bad";
                // Without the .old copy, nothing is changed and the skip version is not recorded.
                if (!File.Exists(prev)) { Log.Write("Rollback impossible: " + prev + " missing"); return; }
                // An existing .bad is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(bad)) File.Delete(bad);
                if (File.Exists(_exe)) File.Move(_exe, bad);
                // If the move fails with an IOException, the .old file is copied over instead,
                // which leaves .old in place.
                try { File.Move(prev, _exe); }
                catch (IOException) { File.Copy(prev, _exe, true); }

                // A null version is stored as an empty string.
                _settings.SkipUpdaterVersion = badVersion ?? "";
                _settings.Save();

                Process.Start(new ProcessStartInfo(_exe, "--rolledback")
                {
                    UseShellExecute = false,
                    WorkingDirectory = _root
                });
                Log.Write("Rolled back to previous updater; version " + badVersion + " will be skipped.");
            }
            catch (Exception ex)
            {
                // The full exception text is logged here, not just its message, and the partial
                // file state is left as it is.
                Log.Write("Rollback failed: " + ex);
            }
        }

        private static string SafeExitCode(Process p)
        {
            // The exit code is shown as eight hex digits, so -1 becomes 0xFFFFFFFF; a
            // still-running process shows "running", and any exception shows "?".
            try { return p.HasExited ? "0x" + p.ExitCode.ToString("X8") : "running"; }
            catch { return "?"; }
        }

        private void OnUpdateClick()
        {
            // While busy, the main button toggles pause, except during a self-check; it redraws
            // either way and does not start a new run.
            if (_ui == UiState.Busy)
            {
                if (_engine != null && !_selfCheck) _engine.Paused = !_engine.Paused;
                Invalidate();
                return;
            }
            // With no game folder known, the button opens the folder picker instead of updating.
            if (_noGame) { PickGameFolder(); return; }
            StartUpdate(false, false);
        }

        private void ToggleClan()
        {
            if (_ui == UiState.Busy) { ShowToast(L.T("Toast_Busy")); return; }
            // Turning the patch on is refused only when no clan patch is available; turning it off
            // is always allowed.
            if (!_settings.HasClanPatch && !_settings.ClanPatch)
            {
                ShowToast(L.T("Toast_NoClan"));
                return;
            }
            _settings.ClanPatch = !_settings.ClanPatch;
            _settings.Save();
            ShowToast(L.T(_settings.ClanPatch ? "Toast_ClanOn" : "Toast_ClanOff"));
            // The change is applied by an update run; reverify is requested whenever the UI is not
            // in the Ready state.
            StartUpdate(false, false, false, /*reverify*/ _ui != UiState.Ready);
        }

        private void OnReset()
        {
            if (MessageBox.Show(this, L.T("Ask_Reset"), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The reset runs only after an explicit Yes in the dialog.
            StartUpdate(false, false, /*resetSettings*/ true);
        }

        private void OnSelfUpdate()
        {
            StartUpdate(/*force*/ false, /*self*/ true);
        }

        // --- Настройки игры (Option.ini, SmartGuard.ini) ---

        private void OpenSettings()
        {
            // Opening settings dismisses any popup and modal flag so only the settings panel is
            // active.
            _popup = null; _modal = false;
            _optIni = Path.Combine(_root, Brand.OptionIni);
            _fpsIni = Path.Combine(_root, Brand.FpsIni);
            try { ReadGameSettings(); }
            catch (Exception ex)
            {
                Log.Write("Game settings read failed: " + ex.Message);
                _optOk = _fpsOk = false;
            }
            // The selection is a case-insensitive set of the names of currently enabled mods,
            // which SaveSettings later compares against.
            _setMods = new HashSet<string>(_mods.Where(m => _settings.ModEnabled(m.Name)).Select(m => m.Name),
                StringComparer.OrdinalIgnoreCase);
            _setStats = _settings.SendStats;
            // Current and original shortcut states start equal; if the check throws, the shortcut
            // is treated as absent.
            try { _setShortcut = _origShortcut = Install.ShortcutPointsTo(Install.DesktopShortcut(), _exe); }
            catch { _setShortcut = _origShortcut = false; }
            _modScroll = 0;
            BuildSettingsButtons();
            _settingsOpen = true;
            _hover = null;
            Invalidate();
        }

        private void ReadGameSettings()
        {
            _optOk = File.Exists(_optIni);
            // Mode 0 means fullscreen and 1 means windowed; a missing Option.ini or any value
            // other than "True" gives windowed.
            _setMode = (_optOk && string.Equals(IniFile.Get(_optIni, "Video", "StartupFullScreen"),
                "True", StringComparison.OrdinalIgnoreCase)) ? 0 : 1;

            _resList = DisplayModes.List();
            string game = null;
            int gx, gy;
            // A resolution from the ini counts only when both coordinates parse and are positive.
            if (_optOk &&
                int.TryParse(IniFile.Get(_optIni, "Video", "GamePlayViewportX"), out gx) &&
                int.TryParse(IniFile.Get(_optIni, "Video", "GamePlayViewportY"), out gy) &&
                gx > 0 && gy > 0)
            {
                game = gx + "x" + gy;
            }
            // An unlisted game resolution such as 1366x768 is appended and the list is re-sorted
            // numerically by width, then height.
            if (game != null && !_resList.Contains(game))
            {
                _resList.Add(game);
                _resList = _resList
                    .OrderBy(r => ResPart(r, 0)).ThenBy(r => ResPart(r, 1)).ToList();
            }
            // Without a valid game resolution, the last entry is selected; an empty list would
            // give -1.
            _setRes = game != null ? _resList.IndexOf(game) : _resList.Count - 1;

            string cur = File.Exists(_fpsIni)
                ? IniFile.Get(_fpsIni, "Plugins.MultiWin", "MaxFps") : null;
            // FPS editing is enabled only when the MaxFps key exists in the FPS ini.
            _fpsOk = cur != null;

            int fps = _settings.FpsLimit;
            // A negative stored limit means it has not been set by the launcher, so the ini value
            // is used; unparsable or negative values become 0.
            if (fps < 0)
            {
                int v;
                fps = int.TryParse(cur, out v) ? Math.Max(0, v) : 0;
            }
            _fpsList = FpsSteps.ToList();
            // A value outside the fixed steps, such as 75, is inserted in sorted order so the
            // stepper can still show it.
            if (!_fpsList.Contains(fps)) { _fpsList.Add(fps); _fpsList.Sort(); }
            _setFps = _fpsList.IndexOf(fps);

            // This snapshot is the baseline SaveSettings uses to detect changes.
            _origMode = _setMode; _origRes = _setRes; _origFps = _setFps;
        }

        /// <summary>
        /// For "1920x1080", index 0 gives 1920 and index 1 gives 1080; malformed strings give 0, so
        /// they sort first.
        /// </summary>
        private static int ResPart(string r, int i)
        {
            int v;
            var p = r.Split('x');
            return p.Length == 2 && int.TryParse(p[i], out v) ? v : 0;
        }

        // Геометрия переключателей по строкам: 0 режим · 1 разрешение · 2 FPS
        private static RectangleF StepR(int row)
        {
            // Rows are 44 px apart, so row 2 (FPS) starts 200 px below the panel top.
            float rx = SetR.X + 32 + 112, ry = SetR.Y + 112 + row * 44, rw = 188f;
            return new RectangleF(rx, ry, rw, 34f);
        }
        private static float StatsY { get { return SetR.Y + 318; } }
        private static float FolderY { get { return SetR.Y + 490; } }

        private void BuildSettingsButtons()
        {
            // Buttons are rebuilt from scratch on each open so their enable lambdas reflect the
            // freshly read state.
            _setBtns.Clear();
            _setBtns.Add(new Btn { Kind = BtnKind.ModalClose, Click = CloseSettings,
                R = new RectangleF(SetR.Right - 50, SetR.Y + 18, 32f, 32f) });

            // Both arrows of the mode stepper flip between 0 and 1 and ignore the direction.
            AddStepper(0, () => _optOk, () => _optOk, d => _setMode = 1 - _setMode);
            AddStepper(1, () => _optOk && _setRes > 0, () => _optOk && _setRes < _resList.Count - 1,
                d => _setRes += d);
            // Without a readable MaxFps key, no FPS stepper is created at all.
            if (_fpsOk)
                AddStepper(2, () => _setFps > 0, () => _setFps < _fpsList.Count - 1,
                    d => _setFps += d);

            // Чекбоксы — слева
            _setBtns.Add(new Btn { Kind = BtnKind.SetCheck,
                Label = () => L.T("Set_Stats"), Checked = () => _setStats, Click = () => _setStats = !_setStats,
                R = new RectangleF(SetR.X + 32, StatsY + 30, 300f, 24f) });
            // The shortcut checkbox sits at StatsY, 30 px above the statistics checkbox.
            _setBtns.Add(new Btn { Kind = BtnKind.SetCheck,
                Label = () => L.T("Inst_Desktop"), Checked = () => _setShortcut,
                Click = () => _setShortcut = !_setShortcut,
                R = new RectangleF(SetR.X + 32, StatsY, 300f, 24f) });

            foreach (var m in _mods)
            {
                // Each closure gets its own mod; clicking removes the name if present, otherwise
                // adds it.
                var mod = m;
                _setBtns.Add(new Btn { Kind = BtnKind.ModRow, Tag = mod,
                    Checked = () => _setMods.Contains(mod.Name),
                    Click = () => { if (!_setMods.Remove(mod.Name)) _setMods.Add(mod.Name); } });
            }
            // Mod rows get their rectangles only from LayoutMods, based on the current scroll
            // offset.
            LayoutMods();

            // The 1×1 bitmap exists only to obtain a Graphics object for text measurement.
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe))
            {
                float by = SetR.Bottom - 66;

                var save = new Btn { Kind = BtnKind.ModalPrimary, Label = () => L.T("Set_Save"),
                    Click = SaveSettings };
                var cancel = new Btn { Kind = BtnKind.ModalSecondary, Label = () => L.T("Set_Cancel"),
                                       Click = CloseSettings };
                var reset = new Btn
                {
                    Kind = BtnKind.ModalSecondary,
                    Label = () => L.T("Set_Reset"),
                    Click = () => { CloseSettings(); OnReset(); },
                    Enabled = () => _ui != UiState.Busy && !_noGame
                };
                // Widths are the text width plus padding, with a floor; a 130 px label gives
                // max(150, 174) = 174.
                float wSave = Math.Max(150f, Measure(g, save.Label(), _fBtn) + 44);
                float wCancel = Math.Max(110f, Measure(g, cancel.Label(), _fBtn) + 36);
                // Save is right-aligned, Cancel sits 12 px to its left, and Reset is left-aligned
                // at the panel margin.
                save.R = new RectangleF(SetR.Right - 32 - wSave, by, wSave, 42);
                cancel.R = new RectangleF(save.R.X - 12 - wCancel, by, wCancel, 42);
                reset.R = new RectangleF(SetR.X + 32, by,
                    Measure(g, reset.Label(), _fBtn) + 36, 42);

                // Папка игры — через диалог, внутри только показ пути
                float wChange = Math.Max(130f, Measure(g, L.T("Inst_Change"), _fBtn) + 36);
                float wOpen = Math.Max(110f, Measure(g, L.T("Set_Open"), _fBtn) + 36);
                var change = new Btn { Kind = BtnKind.ModalSecondary, Label = () => L.T("Inst_Change"),
                    Click = () => { CloseSettings(); PickGameFolder(); },
                    Enabled = () => _ui != UiState.Busy };
                change.R = new RectangleF(SetR.Right - 32 - wChange, FolderY, wChange, 40);
                var open = new Btn { Kind = BtnKind.ModalSecondary, Label = () => L.T("Set_Open"),
                    Click = OpenGameFolder,
                    R = new RectangleF(change.R.X - 12 - wOpen, FolderY, wOpen, 40) };
                // The path box stretches from the left margin to 12 px before the Open button.
                _setFolderBox = new RectangleF(SetR.X + 32, FolderY,
                    open.R.X - 12 - (SetR.X + 32), 40);

                _setBtns.Add(open); _setBtns.Add(change);
                _setBtns.Add(reset); _setBtns.Add(cancel); _setBtns.Add(save);
            }
        }

        private void AddStepper(int row, Func<bool> canPrev, Func<bool> canNext, Action<int> move)
        {
            // Two 34 px arrow buttons are placed at the ends of the row rectangle; they pass -1 or
            // +1 to the move callback.
            var r = StepR(row);
            _setBtns.Add(new Btn
            {
                Kind = BtnKind.Step, Icon = "left", Enabled = canPrev,
                Click = () => move(-1),
                R = new RectangleF(r.X, r.Y, 34, r.Height)
            });
            _setBtns.Add(new Btn
            {
                Kind = BtnKind.Step, Icon = "right", Enabled = canNext,
                Click = () => move(+1),
                R = new RectangleF(r.Right - 34, r.Y, 34, r.Height)
            });
        }

        // Карточки модов раскладываются с учётом прокрутки
        private void LayoutMods()
        {
            // Row n is placed at n × ModRowH minus the scroll offset and is 58 px tall, so
            // scrolling shifts every card equally.
            int n = 0;
            foreach (var b in _setBtns.Where(b => b.Kind == BtnKind.ModRow))
                b.R = new RectangleF(ModsArea.X, ModsArea.Y + n++ * ModRowH - _modScroll, ModsArea.Width, 58f);
        }

        private void CloseSettings()
        {
            _settingsOpen = false;
            _hover = null;
            Invalidate();
        }

        /// <summary>
        /// Steps run in order: a failed Option.ini write returns before any launcher setting is
        /// changed or saved.
        /// </summary>
        private void SaveSettings()
        {
            bool screenChanged = false, optChanged = false;

            // 1) Режим и разрешение — Option.ini
            if (_optOk && (_setMode != _origMode || _setRes != _origRes))
            {
                try
                {
                    IniFile.Set(_optIni, "Video", "StartupFullScreen", _setMode == 0 ? "True" : "False");
                    // Width and height are split back out of the selected list entry.
                    IniFile.Set(_optIni, "Video", "GamePlayViewportX", ResPart(_resList[_setRes], 0).ToString());
                    IniFile.Set(_optIni, "Video", "GamePlayViewportY", ResPart(_resList[_setRes], 1).ToString());
                    screenChanged = true;
                    Log.Write("Screen settings saved: " + (_setMode == 0 ? "fullscreen " : "windowed ") + _resList[_setRes]);
                }
                catch (Exception ex)
                {
                    Log.Write("Option.ini not saved: " + ex.Message);
                    ShowToast(L.F("Err_Unknown", ex.Message));
                    return;
                }
            }

            // 2) FPS лаунчера — своя настройка
            if (_fpsOk && _setFps != _origFps)
            {
                // The FPS limit is stored in the launcher's own settings, not written to the ini
                // here.
                _settings.FpsLimit = _fpsList[_setFps];
                optChanged = true;
            }

            // 3) Моды
            var beforeSet = new HashSet<string>(
                _mods.Where(m => _settings.ModEnabled(m.Name)).Select(m => m.Name),
                StringComparer.OrdinalIgnoreCase);
            // Mods are rewritten only when the chosen set differs from the currently enabled set,
            // and then every mod's flag is written.
            if (!beforeSet.SetEquals(_setMods))
            {
                foreach (var m in _mods) _settings.SetMod(m.Name, _setMods.Contains(m.Name));
                Log.Write("Mods: " + (_setMods.Count == 0 ? "none" : string.Join(",", _setMods)));
                optChanged = true;
            }

            // 4) Статистика и ярлык
            if (_settings.SendStats != _setStats)
                Log.Write("Statistics " + (_setStats ? "enabled" : "disabled"));
            // The statistics flag is assigned unconditionally; telemetry stays off in Demo mode
            // even when stats are enabled.
            _settings.SendStats = _setStats;
            if (_setShortcut != _origShortcut) ApplyShortcut(_setShortcut);
            Telemetry.Enabled = _setStats && !Demo;

            _settings.Save();
            CloseSettings();

            // Screen-only or checkbox-only changes just confirm the save; only FPS or mod changes
            // lead to an update run.
            if (!optChanged)
            {
                ShowToast(L.T(screenChanged ? "Toast_SavedScreen" : "Toast_Saved"));
                return;
            }
            if (_noGame) { ShowToast(L.T("Toast_Saved")); return; }
            if (_ui == UiState.Busy)
            {
                // During a busy run, the re-run is flagged for later instead of starting a second
                // update.
                _rerunAfter = true;
                ShowToast(L.T("Toast_SavedLater"));
                return;
            }
            ShowToast(L.T("Toast_SavedApply"));
            // Reverify is requested whenever the UI is not in the Ready state, as in ToggleClan.
            StartUpdate(false, false, false, /*reverify*/ _ui != UiState.Ready);
        }
    }
}
