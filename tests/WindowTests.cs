/*
 * These tests build MainForm in this process through Window, against a local Site, and drive it by
 * pressing its buttons or calling its private methods, then read back private fields and the files
 * the runs leave. A few also start the exe as a separate process and follow it through
 * updater.log, or put files into the game folder that the game exe acts on. Static state such as
 * Program flags, the language and Telemetry.Enabled persists between tests, so the constructor
 * resets part of it before each test; a test that changes other statics restores them itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using L2Update;
using Xunit;

namespace CyneTro.Tests
{
    // The main window in this process, against the update server stand-in, driven through its buttons.
    public class WindowTests
    {
        public WindowTests()
        {
            // xUnit makes a new instance for each test, so this resets the statics left behind by
            // an earlier test, including the rollback flags set by the last test.
            Program.RolledBack = false;
            Program.TestRestartWith = null;
            L.Set("en");
        }

        [Fact]
        public void StartupCheckOffersTheGameAndTheUpdateMakesItReady()
        {
            using (var site = new Site())
            {
                // The shortcut is deleted first so its presence afterwards comes from this start;
                // the folder's ini carries ShortcutDone=0.
                string lnk = Install.DesktopShortcut();
                if (File.Exists(lnk)) File.Delete(lnk);
                using (var w = new Window(site.GameFolder(null, "ShortcutDone=0\n")))
                {
                    // The first start puts a shortcut on the desktop, once.
                    Assert.True(Install.ShortcutPointsTo(lnk, Path.Combine(w.Root, "CyneTro.exe")));
                    // The ini is read again from disk to show the flag was saved, not just held in
                    // memory.
                    Assert.True(Settings.Load(Path.Combine(w.Root, "updater.ini")).ShortcutDone);
                    Assert.True(w.Idle());
                    // The short check's reels come to rest within seconds, not crawling on.
                    Assert.True(Env.WaitFor(() => w.Get<double[]>("_reelVel").All(v => v == 0), 6000));
                    Assert.Equal(L.T("St_NotInstalled"), w.Status);
                    Assert.Equal(L.T("Btn_Download"), w.Primary.Label());
                    w.Click(w.Primary);
                    // The click starts the run at once, before any wait.
                    Assert.Equal(UiState.Busy, w.Ui);
                    Assert.True(w.Idle());
                    Assert.Equal(UiState.Ready, w.Ui);
                    Assert.Equal(L.T("St_Updated"), w.Status);
                    Assert.True(File.Exists(Path.Combine(w.Root, "system", "l2.exe")));
                    // The reels land on 7-7-7 for a game that is ready.
                    Assert.All(w.Get<double[]>("_reelGoal"), g => Assert.Equal(7, (int)Math.Round(g) % 10));
                    Assert.Equal(L.T("Btn_Play"), w.Primary.Label());
                }
            }
        }

        [Fact]
        public void PauseHoldsTheDownloadUntilResumed()
        {
            // A 4 MB medium file makes the download last long enough for the pause to land before
            // it finishes.
            using (var site = new Site(o => o.MediumMb = 4))
            using (var w = new Window(site.GameFolder()))
            {
                Assert.True(w.Idle());
                w.Click(w.Primary);
                w.Click("Btn_Pause");
                Assert.Equal(L.T("Btn_Resume"), w.Get<Btn>("_update").Label());
                // After 2.5 s paused the run must still be Busy with the medium file not yet
                // written.
                Thread.Sleep(2500);
                Assert.Equal(UiState.Busy, w.Ui);
                Assert.Equal(L.T("Btn_PausedBig"), w.Primary.Label());
                Assert.False(File.Exists(Path.Combine(w.Root, "data", "medium.bin")));
                w.Click("Btn_Resume");
                Assert.True(w.Idle());
                Assert.Equal(UiState.Ready, w.Ui);
            }
        }

        [Fact]
        public void ClosingTheWindowCancelsTheRun()
        {
            using (var site = new Site(o => o.MediumMb = 4))
            {
                // No using block: disposing in the middle of a run is the event under test.
                var w = new Window(site.GameFolder());
                Assert.True(w.Idle());
                w.Click(w.Primary);
                w.Click("Btn_Pause");
                // The engine is taken before disposal, since the form cannot be queried
                // afterwards.
                var engine = w.Get<UpdateEngine>("_engine");
                w.Dispose();
                // Closing must bring the engine to Finished within 10 s, with a Canceled result.
                Assert.True(Env.WaitFor(() => engine.Stage == Stage.Finished, 10000));
                Assert.Equal(Outcome.Canceled, engine.Result);
            }
        }

        [Fact]
        public void ADamagedFileOnTheServerEndsPartialWithAReference()
        {
            // The server publishes this map damaged, so the run cannot verify it.
            using (var site = new Site(o => o.Damage = "maps/24_10.unr"))
            using (var w = new Window(site.GameFolder()))
            {
                Assert.True(w.Idle());
                w.Click(w.Primary);
                Assert.True(w.Idle());
                Assert.Equal(UiState.Failed, w.Ui);
                Assert.Equal(L.T("St_Partial"), w.Status);
                Assert.Equal(L.T("Err_Corrupt"), w.Get<string>("_problem"));
                string reference = w.Get<string>("_errorRef");
                Assert.StartsWith("E-", reference);
                // A repaint happens before the chip's visibility is checked.
                w.Form.Refresh();
                Assert.True(w.Get<Btn>("_chip").Visible);
                w.Click(w.Get<Btn>("_chip"));
                // Clicking the chip shows the same reference in the toast.
                Assert.Equal(L.F("Toast_Ref", reference), w.Toast);
            }
        }

        [Fact]
        public void AStoppedServerShowsOfflineAndPlayStaysOffered()
        {
            using (var site = new Site())
            {
                // The client is installed while the server is up and only then stopped, so Play
                // can still be offered offline.
                string dir = site.Installed();
                site.Stop();
                using (var w = new Window(dir))
                {
                    Assert.True(w.Idle());
                    Assert.Equal(UiState.Failed, w.Ui);
                    Assert.Equal(L.T("St_Offline"), w.Status);
                    Assert.Equal(L.T("Err_Network"), w.Get<string>("_problem"));
                    Assert.Equal(L.T("Btn_Play"), w.Primary.Label());
                    Assert.True(w.Primary.IsEnabled);
                }
            }
        }

        [Fact]
        public void PlayStartsTheGameWithItsArgumentsAndClosesTheLauncher()
        {
            // The published config carries these game arguments.
            using (var site = new Site(o => o.GameArgs = "-autologin test"))
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                Assert.Equal(L.T("St_UpToDate"), w.Status);
                w.Click("Btn_Play");
                // Closing on launch leaves the form either disposed or hidden.
                Assert.True(Env.WaitFor(() => w.Form.IsDisposed || !w.Form.Visible, 15000));
                string log = Env.Read(Path.Combine(w.Root, "system", "l2.args.log"));
                // The game exe writes its working folder and arguments joined by a bar into
                // l2.args.log.
                Assert.Equal(Path.Combine(w.Root, "system") + "|-autologin test", log.Trim());
                Assert.Contains("\"ev\":\"launch\"", site.Stats);
            }
        }

        [Fact]
        public void LaunchProblemsOpenTheHelpWithTheirCause()
        {
            using (var site = new Site())
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                // l2.exit holds 3, and the expected message shows that code as 0x00000003.
                File.WriteAllText(Path.Combine(w.Root, "system", "l2.exit"), "3");
                w.Click("Btn_Play");
                Assert.True(Env.WaitFor(() => w.Get<bool>("_modal"), 15000));
                Assert.Equal(L.F("Err_GameCrashed", "0x00000003"), w.Get<string>("_problem"));
                Assert.False(w.Form.IsDisposed);
                w.Click("Help_Close");

                // With the game exe gone the help opens at once, without a wait, giving the
                // missing-file cause.
                File.Delete(Path.Combine(w.Root, "system", "l2.exe"));
                w.Click("Btn_Play");
                Assert.True(w.Get<bool>("_modal"));
                Assert.Equal(L.T("Err_LaunchMissing"), w.Get<string>("_problem"));
            }
        }

        [Fact]
        public void MaintenanceLocksPlayUntilTheServerEndsIt()
        {
            // Maintenance is on from the start, so Play is locked as soon as the check ends.
            using (var site = new Site(o => { o.Maintenance = true; o.MaintenanceText = "Back at six."; }))
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                Assert.Equal(L.T("St_Maintenance"), w.Status);
                Assert.Equal(L.T("Btn_Maintenance"), w.Primary.Label());
                Assert.False(w.Primary.IsEnabled);

                site.Republish(o => o.Maintenance = false);
                // PollMaintenance is called directly after republishing, and the toast is awaited
                // because the result arrives later.
                w.Call("PollMaintenance");
                Assert.True(Env.WaitFor(() => w.Toast == L.T("Toast_MaintEnd"), 15000));
                Assert.Equal(L.T("St_UpToDate"), w.Status);
                Assert.Equal(L.T("Btn_Play"), w.Primary.Label());
                Assert.True(w.Primary.IsEnabled);
            }
        }

        [Fact]
        public void ResetFromTheWindowBacksUpTheSettingsFiles()
        {
            using (var site = new Site())
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                // The settings dialog's reset, past its question.
                w.Call("StartUpdate", false, false, true, false, false, false);
                Assert.True(w.Idle());
                // The expected toast is formatted with a count of 1.
                Assert.Equal(L.F("Toast_Reset", 1), w.Toast);
                Assert.True(Directory.Exists(Path.Combine(w.Root, ".l2update", "settings-backup")));
            }
        }

        [Fact]
        public void TheClanPatchToggleInstallsAndRemovesItsFiles()
        {
            using (var site = new Site())
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                string crests = Path.Combine(w.Root, "system", "Crests.utx");
                // The first click turns the optional set on and starts a run that installs its
                // files; the second removes them again.
                w.Click("Btn_Clan");
                Assert.Equal(L.T("Toast_ClanOn"), w.Toast);
                Assert.True(w.Idle());
                Assert.True(File.Exists(crests));
                w.Click("Btn_Clan");
                Assert.True(w.Idle());
                Assert.False(File.Exists(crests));
                // The ini records the set as off after the second toggle.
                Assert.Contains("ClanPatch=0", File.ReadAllText(Path.Combine(w.Root, "updater.ini")));
            }
        }

        [Fact]
        public void SettingsSaveTheScreenModeAModAndTheShortcut()
        {
            using (var site = new Site())
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                string lnk = Install.DesktopShortcut();
                if (File.Exists(lnk)) File.Delete(lnk);
                w.Click("Btn_Settings");
                Assert.True(w.Get<bool>("_settingsOpen"));
                var steps = w.Get<List<Btn>>("_setBtns").Where(b => b.Kind == BtnKind.Step).ToList();
                w.Click(steps[0]);                                  // windowed -> fullscreen
                w.Click(steps[5]);                                  // FPS limit 60 -> 90
                // The mod row is picked by the name in its SetRef tag instead of by position.
                w.Click(w.Get<List<Btn>>("_setBtns").Single(b => b.Kind == BtnKind.ModRow && ((SetRef)b.Tag).Name == "borderless"));
                w.Click("Inst_Desktop");
                w.Click("Set_Save");
                Assert.False(w.Get<bool>("_settingsOpen"));
                // The screen mode and shortcut are written on save, before any run.
                Assert.Equal("True", IniFile.Get(Path.Combine(w.Root, "system", "Option.ini"), "Video", "StartupFullScreen"));
                Assert.True(Install.ShortcutPointsTo(lnk, Path.Combine(w.Root, "CyneTro.exe")));
                // A mod change is applied by a run.
                Assert.True(w.Idle());
                Assert.True(File.Exists(Path.Combine(w.Root, "system", "Borderless.ini")));
                // The FPS step lands in SmartGuard.ini under Plugins.MultiWin as 90.
                Assert.Equal("90", IniFile.Get(Path.Combine(w.Root, "system", "SmartGuard.ini"), "Plugins.MultiWin", "MaxFps"));
                Assert.True(w.Settings.ModEnabled("borderless"));
            }
        }

        [Fact]
        public void PopupsSaveTheMirrorAndTheLanguage()
        {
            // The published config offers a mirror named Second.
            using (var site = new Site(o => o.Mirror = "Second"))
            using (var w = new Window(site.GameFolder()))
            {
                Assert.True(w.Idle());
                w.Click(w.Get<Btn>("_server"));
                Assert.Equal("server", w.Get<string>("_popup"));
                w.Click("Second");
                // Choosing an item closes the popup, which clears _popup.
                Assert.Null(w.Get<string>("_popup"));
                Assert.Equal(L.F("Toast_Mirror", "Second"), w.Toast);
                Assert.Contains("Mirror=Second", File.ReadAllText(Path.Combine(w.Root, "updater.ini")));

                // The language button opens a popup whose items carry language codes as icons.
                w.Click(w.Get<List<Btn>>("_btns").Single(b => b.Kind == BtnKind.Lang));
                w.Click(w.Get<List<Btn>>("_popupItems").Single(b => b.Icon == "es"));
                Assert.Equal("es", L.Code);
                // The row under the card keeps one gap between its buttons in the new language too.
                var row = w.Get<List<Btn>>("_btns").Where(b => b.Kind == BtnKind.Row).ToList();
                // Each button after the first is paired with the one before it; its left edge
                // minus the previous right edge must round to 8, e.g. 128 - 120.
                Assert.All(row.Skip(1).Select((b, i) => b.R.X - row[i].R.Right), gap => Assert.Equal(8, Math.Round(gap)));
                Assert.Contains("Language=es", File.ReadAllText(Path.Combine(w.Root, "updater.ini")));
                // The primary label is compared in the new language, since L.T now uses es.
                Assert.Equal(L.T("Btn_Download"), w.Primary.Label());
            }
        }

        [Fact]
        public void HelpChecksAllFilesAndReportsTheProblem()
        {
            using (var site = new Site())
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                w.Click("Lnk_Help");
                Assert.True(w.Get<bool>("_modal"));
                w.Click("Help_Check");
                Assert.True(w.Idle());
                // The help's check runs a full pass, and the log shows it with full=True.
                Assert.Contains("full=True", Env.Read(Path.Combine(w.Root, "updater.log")));

                w.Click("Lnk_Help");
                w.Click("Help_Report");
                // The report event's E- reference is pulled out of stats.jsonl and must match the
                // one in the toast.
                var sent = System.Text.RegularExpressions.Regex.Match(site.Stats, "\"ev\":\"report\".*?\"ref\":\"(E-[A-Z0-9]+)\"");
                Assert.True(sent.Success, site.Stats);
                Assert.Equal(L.F("Toast_ReportSent", sent.Groups[1].Value), w.Toast);

                // Without statistics the report is a zip on the desktop.
                Telemetry.Enabled = false;
                w.Click("Help_Report");
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Any report zip on the desktop whose name appears in the toast passes.
                Assert.Contains(Directory.GetFiles(desktop, "Torlavel_report_*.zip"), z => w.Toast == L.F("Toast_Report", Path.GetFileName(z)));
            }
        }

        [Fact]
        public void LinksFromTheConfigWinOverTheBuiltInOnes()
        {
            // The config publishes its own forum link beside the built-in ones.
            using (var site = new Site(o => o.Links["forum"] = "https://forum.example/local"))
            using (var w = new Window(site.Installed()))
            {
                Assert.True(w.Idle());
                string log = Environment.GetEnvironmentVariable("EXPLORER_LOG");
                w.Click("Nav_Forum");
                w.Click("Nav_Home");
                var lines = Env.Read(log).Trim().Split('\n');
                // The last two opened links are the config's forum link, then the built-in home
                // link from Brand.Nav.
                Assert.Equal("https://forum.example/local", lines[lines.Length - 2]);
                Assert.Equal(Brand.Nav[0][1], lines[lines.Length - 1]);

                // The footer's toggles are saved at once.
                w.Click("Chk_Debug");
                // The debug toggle changes Log.Verbose at once, not at the next start.
                Assert.True(Log.Verbose);
                w.Click("Btn_CloseOnLaunch");
                string ini = File.ReadAllText(Path.Combine(w.Root, "updater.ini"));
                Assert.Contains("Debug=1", ini);
                Assert.Contains("CloseOnLaunch=0", ini);
                // Nothing newer is published, so the updater check ends with the current-version
                // toast and Ready.
                w.Click("Btn_SelfUpdate");
                Assert.True(w.Idle());
                Assert.Equal(L.T("Toast_UpdaterCurrent"), w.Toast);
                Assert.Equal(UiState.Ready, w.Ui);
            }
        }

        [Fact]
        public void NoGameHereLeadsToAnotherFolderWhereTheUpdaterStartsAgain()
        {
            using (var site = new Site())
            {
                // A client whose window run found it up to date is the one offered elsewhere.
                string client = site.Installed();
                // A window run on the installed client ends Ready before a second folder is tried.
                using (var w = new Window(client)) Assert.True(w.Idle() && w.Ui == UiState.Ready);
                File.Delete(Install.DesktopShortcut());
                string dir = site.GameFolder();
                // A file that is not a game keeps the folder from being empty.
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a game");
                string target = Env.NewDir("chosen");
                try
                {
                    using (var w = new Window(dir))
                    {
                        Assert.True(w.Get<bool>("_noGame"));
                        // The window offers the client found earlier.
                        Assert.Equal(client, w.Get<string>("_foundClient"));
                        Assert.Equal(L.T("St_NoGame"), w.Status);
                        Assert.Equal(L.T("Btn_PickFolder"), w.Primary.Label());
                        // An unpacked archive under the temp folder is no place for the game.
                        Assert.Equal(Install.Place.Temp, Install.Classify(Path.Combine(Path.GetTempPath(), "archive")));
                        // Moving copies the exe and its ini to the target, marks the choice in the
                        // ini, and closes this window.
                        w.Call("MoveToFolder", target);
                        Assert.True(w.Form.IsDisposed || !w.Form.Visible);
                    }
                    Assert.True(File.Exists(Path.Combine(target, "CyneTro.exe")));
                    Assert.Contains("InstallChosen=1", File.ReadAllText(Path.Combine(target, "updater.ini")));
                    // The copy starts its own check in the new folder.
                    Assert.True(Env.WaitFor(() => Launcher.Log(target).Contains("Update start root=" + target), 60000));
                }
                finally { Env.KillIn(target); }
            }
        }

        [Fact]
        public void DemoSimulatesACheckWithTelemetryOff()
        {
            // An empty folder with demo on needs no server.
            string dir = Env.NewDir("demo");
            using (var w = new Window(dir, demo: true))
            {
                Assert.True(w.Idle(20000));
                Assert.False(Telemetry.Enabled);
                Assert.Equal(L.T("St_Available"), w.Status);
                Assert.Equal(L.T("Btn_UpdateBig"), w.Primary.Label());

                // Background art larger than the window is scaled down to cover it.
                var cache = (Dictionary<string, Bitmap>)typeof(Assets).GetField("Cache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var art = new Bitmap(1920, 1080);
                using (var g = Graphics.FromImage(art)) g.Clear(Color.Red);
                cache["bg.jpg"] = art;
                try
                {
                    using (var bg = (Bitmap)w.Call("RenderBackground"))
                        Assert.True(bg.GetPixel(bg.Width - 10, bg.Height / 2).R > 150);
                }
                finally { cache.Remove("bg.jpg"); }
            }
        }

        [Fact]
        public void SelfUpdateFromTheWindowRestartsIntoTheNewExe()
        {
            using (var site = new Site())
            {
                // The folder is installed with the current exe before the next build is published,
                // so the window's start finds an updater to install.
                string dir = site.Installed();
                site.Republish(o => o.Updater = Env.NextApp);
                try
                {
                    // No arguments, so the exe opens its window as a player would start it.
                    using (var p = Launcher.Start(dir, ""))
                    {
                        Assert.True(Env.WaitFor(() => Launcher.Log(dir).Contains("version=1.0.0.1"), 90000), Launcher.Log(dir));
                        Assert.Contains("Self-update installed, restarting.", Launcher.Log(dir));
                        Assert.Equal(new Version(1, 0, 0, 1), System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(dir, "CyneTro.exe")).Version);
                    }
                }
                finally { Env.KillIn(dir); }
            }
        }

        [Fact]
        public void ANewUpdaterThatCannotStartIsRolledBack()
        {
            string dir = Env.NewDir("rollback");
            // The "new" exe is broken; the previous one is the game stand-in, which records how it was started.
            File.WriteAllBytes(Path.Combine(dir, "CyneTro.exe"), new byte[] { 1, 2, 3 });
            File.Copy(Env.Game, Path.Combine(dir, "CyneTro.exe.old"));
            File.WriteAllText(Path.Combine(dir, "updater.ini"), "ShortcutDone=1\n");
            Program.TestRestartWith = "9.9.9.9";
            using (var w = new Window(dir))
            {
                // Rollback starts the previous exe with --rolledback, recorded in l2.args.log in
                // this folder.
                Assert.True(Env.WaitFor(() => Env.Read(Path.Combine(dir, "l2.args.log")).Contains("|--rolledback"), 20000));
                // The broken exe is kept aside as CyneTro.exe.bad.
                Assert.True(File.Exists(Path.Combine(dir, "CyneTro.exe.bad")));
                Assert.Equal("9.9.9.9", w.Settings.SkipUpdaterVersion);
                Assert.True(Env.WaitFor(() => w.Form.IsDisposed || !w.Form.Visible, 10000));
            }
            // The statics are reset by hand here because the second window in this test needs
            // RolledBack set.
            Program.TestRestartWith = null;
            Program.RolledBack = true;
            using (var w = new Window(dir))
                Assert.Equal(L.T("Toast_Rollback"), w.Toast);
        }
    }
}
