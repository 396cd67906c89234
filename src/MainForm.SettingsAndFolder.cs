/*
 * Draws the settings modal and carries out the folder, shortcut, debug and demo actions of the
 * updater window. DrawSettings paints a dimmed backdrop, the card, the graphics steppers, the
 * folder box and a clipped, scrollable list of mod rows, then draws the remaining hit zones from
 * _setBtns, whose rectangles it only reads. When no game sits beside the updater, ShowNoGame runs
 * a quick client search and, if that finds nothing, a time-bounded background search that posts
 * its result back to the UI thread. PickGameFolder either continues the update in place or hands
 * off to MoveToFolder, which copies the updater and its settings into the chosen folder, retargets
 * shortcuts, starts the copy and closes this window. RunDemo drives an UpdateEngine through
 * simulated stages and honours pause and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace L2Update
{
    sealed partial class MainForm : Form
    {
        // ===== Settings: a modal card with game options =====
        void DrawSettings(Graphics g)
        {
            // Alpha 180 over the whole client area darkens whatever is behind, so the card reads
            // as modal.
            using (var dim = new SolidBrush(Color.FromArgb(180, 4, 5, 7))) g.FillRectangle(dim, 0, 0, W, H);

            // ---- the card ----
            using (var path = RoundRect(SetR, 8))
            {
                // The gradient rectangle reaches one pixel above and below SetR, so the path's top
                // and bottom edges stay inside the gradient instead of picking up the brush's
                // tiled wrap colour.
                using (var f = new LinearGradientBrush(new RectangleF(SetR.X, SetR.Y - 1, SetR.Width, SetR.Height + 2), Color.FromArgb(252, 22, 20, 30), Color.FromArgb(252, 12, 14, 18), 90f))
                    g.FillPath(f, path);
                NeonPath(g, path, Brand.Violet, Brand.VioletCore, 1);
            }
            using (var title = new SolidBrush(Brand.Text))
                g.DrawString(L.T("Set_Title"), _fTitle, title, SetR.X + 32, SetR.Y + 26, StringFormat.GenericTypographic);
            NeonLine(g, SetR.X + 32, SetR.Y + 66, SetR.X + 32 + 120, Brand.Violet);

            float x = SetR.X + 32;

            // ---- left column: graphics options ----
            DrawSpaced(g, L.T("Set_Screen"), _fLabel, Color.FromArgb(210, Brand.Cyan), x, SetR.Y + 88, 1.8f);
            DrawStepper(g, 0, L.T("Set_Mode"), L.T(_setMode == 0 ? "Set_Full" : "Set_Window"), _optOk);
            // _setRes is clamped to 0, so an index of -1 still shows the first resolution, and an
            // empty list shows a dash; "1920x1080" is displayed as "1920 × 1080".
            DrawStepper(g, 1, L.T("Set_Res"), _resList.Count > 0 ? _resList[Math.Max(0, _setRes)].Replace("x", " × ") : "—", _optOk);
            // The FPS row exists only when _fpsOk, and a list value of 0 shows the "off" label;
            // without this row the hint below moves up from StepR(3) to StepR(2).
            if (_fpsOk)
                DrawStepper(g, 2, L.T("Set_Fps"), _fpsList[_setFps] == 0 ? L.T("Set_FpsOff") : _fpsList[_setFps].ToString(), true);
            DrawParagraph(g, L.T(_optOk ? "Set_ScreenHint" : "Set_NoGame"), _fSmall, Brand.Muted,
                new RectangleF(x, StepR(_fpsOk ? 3 : 2).Y + 2, 300, 34));

            DrawSpaced(g, L.T("Set_Other"), _fLabel, Color.FromArgb(210, Brand.Cyan), x, StatsY - 26, 1.8f);
            DrawParagraph(g, L.T("Set_StatsHint"), _fSmall, Brand.Muted, new RectangleF(x + 26, StatsY + 58, 274, 48));

            // ---- divider + folder button under the options ----
            using (var line = new Pen(Color.FromArgb(110, Brand.Line), 1))
            {
                g.DrawLine(line, SetR.X + 360, SetR.Y + 92, SetR.X + 360, ModsArea.Bottom);
                g.DrawLine(line, x, FolderY - 38, SetR.Right - 32, FolderY - 38);
            }
            DrawSpaced(g, L.T("Inst_Folder"), _fLabel, Color.FromArgb(210, Brand.Cyan), x, FolderY - 24, 1.8f);
            DrawText(g, L.T("Set_FolderHint"), _fSmall, Brand.Muted, new RectangleF(x + 200, FolderY - 25, SetR.Right - 32 - x - 200, 18), StringAlignment.Far, true);
            using (var p = RoundRect(_setFolderBox, 4))
            {
                using (var f = new SolidBrush(Color.FromArgb(235, Brand.Panel))) g.FillPath(f, p);
                using (var pen = new Pen(Brand.Line)) g.DrawPath(pen, p);
            }
            // Compact shortens the path to about 92% of the box's inner width, so a long folder
            // path fits on one line.
            DrawText(g, Compact(g, _root, _fBtn, (_setFolderBox.Width - 24) * 0.92f), _fBtn, Brand.Text, new RectangleF(_setFolderBox.X + 12, _setFolderBox.Y, _setFolderBox.Width - 20, _setFolderBox.Height), StringAlignment.Near, true, StringAlignment.Center);

            // ---- right column: mod packs ----
            DrawSpaced(g, L.T("Set_Mods"), _fLabel, Color.FromArgb(210, Brand.Cyan), ModsArea.X, SetR.Y + 88, 1.8f);
            if (_mods.Count == 0)
                DrawParagraph(g, L.T("Set_NoMods"), _fBody, Brand.Muted, new RectangleF(ModsArea.X, ModsArea.Y + 6, ModsArea.Width, 60));
            else
            {
                DrawText(g, L.T("Set_ModsHint"), _fSmall, Brand.Muted, new RectangleF(ModsArea.X, SetR.Y + 87, ModsArea.Width, 18), StringAlignment.Far, true);
                var st = g.Save();
                g.SetClip(ModsArea, CombineMode.Intersect);           // ModRowH is fixed, so rows outside the area are skipped
                // Any row that overlaps the area is drawn, and the clip trims the part that hangs
                // outside, so partly scrolled rows show cut off rather than vanishing.
                foreach (var s in _setBtns) if (s.Kind == BtnKind.ModRow && s.R.Bottom > ModsArea.Y && s.R.Y < ModsArea.Bottom)
                    DrawModRow(g, s);
                // Restoring the saved state removes the clip, so the buttons drawn afterwards are
                // not cut to the mods area.
                g.Restore(st);
                float total = _mods.Count * ModRowH;
                if (total > ModsArea.Height)
                {
                    // The thumb height is the visible fraction of the list, and _modScroll in
                    // 0..(total − height) maps onto the free track; with height 200 and total 400,
                    // barH is 100, and _modScroll 100 puts barY at Y + 50.
                    float barH = ModsArea.Height * ModsArea.Height / total, barY = ModsArea.Y + (ModsArea.Height - barH) * _modScroll / (total - ModsArea.Height);
                    using (var track = new SolidBrush(Color.FromArgb(50, Brand.Muted))) g.FillRectangle(track, ModsArea.Right + 4, ModsArea.Y, 3, ModsArea.Height);
                    using (var thumb = new SolidBrush(Color.FromArgb(200, Brand.Cyan))) g.FillRectangle(thumb, ModsArea.Right + 4, barY, 3, barH);
                }
            }

            // ---- controls (hit zones) ----
            foreach (var b in _setBtns)
            {
                // Mod rows were already drawn inside the clip, and drawing them again here would
                // paint them outside the list area.
                if (b.Kind == BtnKind.ModRow) continue;
                if (b.Kind == BtnKind.Step)
                {
                    // Hover only highlights an enabled step button; disabled ones get a faint
                    // muted glyph and no highlight.
                    bool en = b.IsEnabled, on = b == _hover && en;
                    if (on) using (var p = RoundRect(b.R, 4))
                        using (var f = new SolidBrush(Color.FromArgb(40, Brand.Cyan))) g.FillPath(f, p);
                    DrawGlyph(g, b.Icon, new RectangleF(b.R.X + b.R.Width / 2 - 6, b.R.Y + b.R.Height / 2 - 6, 12, 12),
                        en ? (on ? Color.White : Brand.Cyan) : Color.FromArgb(70, Brand.Muted), 1.6f);
                    continue;
                }
                if (b.Kind == BtnKind.SetCheck)
                {
                    bool hover = b == _hover;
                    DrawCheckBox(g, new RectangleF(b.R.X + 1, b.R.Y + 4, 16, 16), b.IsChecked, hover);
                    using (var ct = new SolidBrush(hover ? Color.White : Brand.Text))
                        g.DrawString(b.Label(), _fBody, ct, b.R.X + 26, b.R.Y + 3, StringFormat.GenericTypographic);
                    continue;
                }
                // Every other kind falls through to the generic modal button.
                DrawModalButton(g, b);
            }
        }

        // A graphics stepper row: label on the left, value in a box between the step buttons.
        void DrawStepper(Graphics g, int row, string label, string value, bool enabled)
        {
            // StepR gives the value box; the label sits at the card's left margin and is
            // vertically centred using the font height, while the value text is inset 30 px on
            // each side to leave room for the step buttons.
            RectangleF r = StepR(row);
            using (var lb = new SolidBrush(enabled ? Color.FromArgb(228, Brand.Text) : Brand.Muted))
                g.DrawString(label, _fBody, lb, SetR.X + 32, r.Y + (r.Height - _fBody.GetHeight(g)) / 2 + 0.5f, StringFormat.GenericTypographic);
            using (var p = RoundRect(r, 4))
            {
                using (var f = new SolidBrush(Color.FromArgb(235, Brand.Panel))) g.FillPath(f, p);
                using (var pen = new Pen(Brand.Line)) g.DrawPath(pen, p);
            }
            DrawText(g, value, _fBtn, enabled ? Brand.Text : Brand.Muted, new RectangleF(r.X + 30, r.Y, r.Width - 60, r.Height), StringAlignment.Center, true, StringAlignment.Center);
        }

        // One optional mod: checkbox + bold title + muted description, spanning into the divider column.
        void DrawModRow(Graphics g, Btn b)
        {
            // Tag must hold a SetRef; any other object makes this cast throw.
            SetRef m = (SetRef)b.Tag;
            RectangleF r = b.R;
            bool hover = b == _hover;
            // The hover plate extends 6 px left and 4 px up beyond the row so it frames the
            // checkbox.
            if (hover) using (var p = RoundRect(new RectangleF(r.X - 6, r.Y - 4, r.Width + 6, r.Height + 2), 4))
                using (var f = new SolidBrush(Color.FromArgb(26, Brand.Cyan))) g.FillPath(f, p);
            DrawCheckBox(g, new RectangleF(r.X + 1, r.Y + 3, 16, 16), b.IsChecked, hover);
            // When a mod has no Title, its Name is shown instead.
            string title = string.IsNullOrEmpty(m.Title) ? m.Name : m.Title;
            DrawText(g, title, _fBtn, hover ? Color.White : Brand.Text, new RectangleF(r.X + 26, r.Y + 1, r.Width - 30, 20), StringAlignment.Near, true);
            if (!string.IsNullOrEmpty(m.Description))
                DrawParagraph(g, m.Description, _fSmall, Brand.Muted, new RectangleF(r.X + 26, r.Y + 22, r.Width - 30, 32));
            using (var sep = new Pen(Color.FromArgb(90, Brand.Line))) g.DrawLine(sep, r.X, r.Bottom + 1, r.Right - 6, r.Bottom + 1);
        }

        // ===== Actions =====
        // No game next to this file: don't fail, offer to find it or to choose the folder.
        void ShowNoGame()
        {
            _noGame = true;
            _ui = UiState.Idle;
            // The quick search runs first on the UI thread, and the slower search starts only when
            // it returns nothing.
            var quick = Install.FindClientsQuick(_launcher, _root);
            _foundClient = quick.Count > 0 ? quick[0] : null;
            Log.Write("No game next to the updater: " + _root + (_foundClient != null ? ", found " + _foundClient : ""));
            if (_foundClient == null)
            {
                // The thread captures these values now instead of reading the fields later while
                // the UI may change them.
                var ls = _launcher; string except = _root;
                new Thread(() =>
                {
                    List<string> found;
                    // Any search exception becomes an empty list, so the callback still logs and
                    // repaints.
                    try { found = Install.FindClients(ls, except, 4000); } catch { found = new List<string>(); }    // bounded: 4 s
                    try
                    {
                        // BeginInvoke moves the result back onto the UI thread; the surrounding
                        // catch absorbs the exception it raises if the window is already closed.
                        BeginInvoke((Action)(() =>
                        {
                            if (_foundClient == null && found.Count > 0) _foundClient = found[0];   // any click has already acted otherwise
                            Log.Write("Client search: " + (found.Count == 0 ? "nothing found" : string.Join("; ", found)));
                            Invalidate();
                        }));
                    }
                    catch { }
                }) { IsBackground = true, Name = "client-search" }.Start();
            }
            Invalidate();
        }

        // Install card: choose another folder — ready to play once the update finishes.
        void PickGameFolder()
        {
            // Picking a folder is ignored while an update is running.
            if (_ui == UiState.Busy) return;
            string target;
            using (var dlg = new FolderBrowserDialog { Description = L.F("Inst_Pick", Brand.ServerName), ShowNewFolderButton = true })
            {
                // The dialog opens at the found client if there is one, otherwise at the current
                // root, but only when that path exists.
                string start = _foundClient ?? _root;
                if (Directory.Exists(start)) dlg.SelectedPath = start;
                if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
                // The resolved path is normalised and its trailing backslash trimmed, so
                // "C:\Games\L2\" and "C:\Games\L2" compare equal below.
                target = Path.GetFullPath(Install.Resolve(dlg.SelectedPath, _launcher, _exe)).TrimEnd('\\');
            }
            // A temporary location is refused with a toast, and nothing is copied.
            if (Install.Classify(target) == Install.Place.Temp)
            {
                ShowToast(L.T("Inst_Warn_Temp"));
                return;
            }
            // The comparison ignores case, as Windows paths do.
            if (string.Equals(target, _root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                // the user confirmed this is the game folder — remember it and continue from here
                _settings.InstallChosen = true;
                _settings.Save();
                Log.Write("Game folder chosen: " + target);
                StartUpdate(forceFull: false, selfOnly: false, checkOnly: false, skipOffer: true);
                return;
            }
            MoveToFolder(target);
        }

        // Copy the updater next to the game and start from there — pressing Play in the launcher opens the game folder's copy.
        void MoveToFolder(string target)
        {
            // The copy in the target always gets the same fixed file name, whatever this
            // executable is called.
            string copy = Path.Combine(target, "CyneTro.exe");
            try
            {
                Directory.CreateDirectory(target);
                Version have = null;
                try
                {
                    // A missing file or an unparsable version leaves have as null, which forces
                    // the copy below.
                    if (File.Exists(copy)) have = new Version(FileVersionInfo.GetVersionInfo(copy).FileVersion);
                }
                catch { }
                // The file is overwritten only when its version is unknown or older than the
                // running assembly; an equal or newer copy is kept.
                if (have == null || have < Assembly.GetExecutingAssembly().GetName().Version)
                    File.Copy(_exe, copy, true);
                else
                    Log.Write("Game folder already has updater " + have + " — kept");
                string ini = Path.Combine(target, Names.SettingsFile), ourIni = Path.Combine(_root, Names.SettingsFile);
                // The settings file is copied only when the target has none, but Language and
                // InstallChosen are written into it either way.
                if (!File.Exists(ini) && File.Exists(ourIni)) File.Copy(ourIni, ini);
                var s = Settings.Load(ini);
                s.Language = _settings.Language;
                s.InstallChosen = true;
                s.Save();
            }
            catch (Exception ex)
            {
                Log.Write("Game folder failed " + target + ": " + ex.Message);
                // Access-denied errors get their own localised text instead of the raw exception
                // message.
                ShowToast(L.F("Inst_Failed", ex is UnauthorizedAccessException ? L.T("Inst_NoAccess") : ex.Message));
                return;
            }
            // Only shortcuts that pointed at this executable are retargeted to the copy, and each
            // failure is logged separately so one shortcut's error doesn't skip the other.
            foreach (string lnk in new[] { Install.DesktopShortcut(), Install.StartMenuShortcut() })
            {
                try
                {
                    if (Install.ShortcutPointsTo(lnk, _exe)) Install.CreateShortcut(lnk, copy);
                }
                catch (Exception ex) { Log.Write("Shortcut update failed: " + ex.Message); }
            }
            Log.Write("Game folder chosen: " + target + " (updater copied there)");
            try
            {
                // Close runs only after Process.Start succeeds, so a failed start leaves this
                // window open with a toast.
                Process.Start(new ProcessStartInfo(copy) { WorkingDirectory = target, UseShellExecute = false });
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("Start in game folder failed: " + ex);
                ShowToast(L.F("Inst_Failed", ex.Message));
            }
        }

        void OpenGameFolder()
        {
            // The path is quoted so that folders with spaces open as one argument.
            try { Process.Start("explorer.exe", "\"" + _root + "\""); }
            catch (Exception ex) { Log.Write("Open folder failed: " + ex.Message); }
        }

        void CreateDesktopShortcutOnce()
        {
            // The flag is saved before any check, so the shortcut is attempted at most once even
            // if it already exists or creation fails.
            _settings.ShortcutDone = true;
            _settings.Save();
            string lnk = Install.DesktopShortcut();
            // An existing desktop shortcut is left untouched and no toast is shown.
            if (File.Exists(lnk)) return;
            try
            {
                Install.CreateShortcut(lnk, _exe);
                Log.Write("Desktop shortcut created: " + lnk);
                ShowToast(L.F("Toast_Shortcut", Brand.ServerName));
            }
            catch (Exception ex) { Log.Write("Desktop shortcut failed: " + ex.Message); }
        }

        void ApplyShortcut(bool on)
        {
            _settings.ShortcutDone = true;
            string lnk = Install.DesktopShortcut();
            try
            {
                if (on) Install.CreateShortcut(lnk, _exe);
                else if (Install.ShortcutPointsTo(lnk, _exe)) File.Delete(lnk);
                Log.Write("Desktop shortcut " + (on ? "created" : "removed"));
            }
            catch (Exception ex) { Log.Write("Desktop shortcut change failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds launcher settings for the demo; MaintenanceText is set only when maint is true,
        /// and null otherwise.
        /// </summary>
        static LauncherSettings DemoLauncher(bool maint)
        {
            return new LauncherSettings
            {
                Maintenance = maint,
                MaintenanceText = maint ? "Плановые технические работы до 18:00 МСК. Следите за новостями в Telegram." : null
            };
        }

        /// <summary>
        /// Three sample optional mods for the demo to list in the mods column.
        /// </summary>
        static List<SetRef> DemoMods()
        {
            return new List<SetRef>
            {
                new SetRef { Name = "borderless", Optional = "mod", Title = "Окно без рамки", Description = "Игра в окне без рамки на весь экран — удобно переключаться по Alt+Tab." },
                new SetRef { Name = "classic-ui", Optional = "mod", Title = "Классический интерфейс", Description = "Старые панели и шрифты Interlude вместо обновлённых." },
                new SetRef { Name = "lowfx", Optional = "mod", Title = "Упрощённая графика", Description = "Без неба и лишних эффектов — больше FPS на слабых ПК и в массовом PvP." }
            };
        }

        void ToggleDebug()
        {
            _settings.Debug = !_settings.Debug;
            // Log verbosity follows the flag at once, and saving keeps it for the next start.
            Log.Verbose = _settings.Debug;
            _settings.Save();
            ShowToast(L.T(_settings.Debug ? "Toast_DebugOn" : "Toast_DebugOff"));
        }

        static void RunDemo(UpdateEngine e, bool selfOnly, CancellationToken ct)
        {
            // Waiting on the token's handle lets cancellation end a sleep at once; the thrown
            // exception is caught below and recorded as Canceled.
            Action<int> sleep = ms => { if (ct.WaitHandle.WaitOne(ms)) throw new OperationCanceledException(); };
            // wake polls every 50 ms while the engine is paused, and the sleep inside it still
            // responds to cancellation.
            Action wake = () => { while (e.Paused) sleep(50); };
            try
            {
                e.Stage = Stage.Config;
                sleep(800);
                e.MirrorNames = new List<string> { "RU", "DE", "World" };
                e.HasClanSet = true;
                e.Launcher = DemoLauncher(false);
                e.Mods = DemoMods();
                // A self-only run stops after the config stage and reports the updater as current.
                if (selfOnly) { e.Result = Outcome.UpdaterCurrent; return; }

                e.Stage = Stage.Manifest;
                sleep(500);
                e.Stage = Stage.Checking;
                e.FilesTotal = 1857;
                e.BytesTotal = 10754195456L;
                for (int i = 0; i <= 70; i++)
                {
                    wake();
                    // Integer division keeps the counters whole; at i = 35 the bytes are half done
                    // and files read 1857 * 35 / 70 = 928.
                    e.BytesDone = e.BytesTotal * i / 70;
                    e.FilesDone = 1857 * i / 70;
                    sleep(35);
                }
                if (e.CheckOnly)
                {
                    e.PendingFiles = 38;
                    e.PendingBytes = 859832320;
                    e.Result = Outcome.Available;
                    return;
                }

                string[] names = { "system/Engine.dll", "textures/LineageMonsters.utx", "animations/DarkElf.ukx", "maps/24_10.unr", "systextures/Interface.utx", "system/Interface.u" };
                e.Stage = Stage.Downloading;
                e.FilesTotal = 38; e.FilesDone = 0; e.BytesTotal = 859832320L; e.BytesDone = 0;
                // _demoRuns persists across runs, so the first run succeeds, the second fails at
                // step 120 of 220, and the pattern alternates.
                bool fail = ++_demoRuns % 2 == 0;
                for (int i = 0; i <= 220; i++)
                {
                    wake();
                    e.BytesDone = e.BytesTotal * i / 220;
                    e.FilesDone = 38 * i / 220;
                    // The shown file changes every 14 steps and cycles through the six names.
                    e.CurrentFile = names[(i / 14) % names.Length];
                    sleep(35);
                    if (fail && i == 120) { e.Result = Outcome.Failed; e.ErrorKey = "Err_Download"; return; }
                }
                e.Result = Outcome.Updated;
            }
            catch (OperationCanceledException) { e.Result = Outcome.Canceled; }
            finally { e.Stage = Stage.Finished; }
        }
    }
}
