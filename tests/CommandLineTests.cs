/*
 * Each test starts the launcher exe as a separate process through Launcher.Run and checks three
 * things: its exit code, the files it leaves in the game folder, and what the local server wrote
 * to its stats and request logs. Every test builds its own Site, which publishes the sample client
 * to a fresh folder and serves it on a free port; disposing the Site stops that server. Several
 * tests run the exe more than once on one folder, so a later run sees the cache, log and settings
 * left by the earlier one.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CyneTro.Tests
{
    // CyneTro.exe started with arguments, as a separate process against the update server stand-in.
    public class CommandLineTests
    {
        [Fact]
        public void HeadlessInstallsTheClientThenFindsItUpToDate()
        {
            using (var site = new Site())
            {
                string dir = site.GameFolder();
                // Exit code 0 marks a headless pass that ended without failure; the offline test
                // expects 1 when the server is stopped.
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                // The installed map must match the copy under the sample client's base folder, so
                // the run really downloaded the published content.
                Assert.Equal(File.ReadAllText(Path.Combine(Env.Client, "base", "maps", "24_10.unr")),
                    File.ReadAllText(Path.Combine(dir, "maps", "24_10.unr")));
                Assert.True(File.Exists(Path.Combine(dir, "system", "l2.exe")));
                // Optional sets stay away until they are switched on.
                Assert.False(File.Exists(Path.Combine(dir, "system", "Crests.utx")));
                // Stats reads stats.jsonl from the served folder, so these entries show the run
                // reported its update event and its Updated result over the network.
                Assert.Contains("\"ev\":\"update\"", site.Stats);
                Assert.Contains("\"res\":\"Updated\"", site.Stats);

                // A second pass on the same folder has nothing left to fetch, and its updater.log
                // must say so.
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                Assert.Contains("result=UpToDate", Launcher.Log(dir));
            }
        }

        [Fact]
        public void OnlyAFullCheckFindsADamagedFileWhoseSizeAndTimeAreUnchanged()
        {
            using (var site = new Site())
            {
                string dir = site.Installed();
                string map = Path.Combine(dir, "maps", "24_10.unr");
                string good = File.ReadAllText(map);
                // A time the file system keeps exactly, hashed into the cache by one run.
                var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                // The write time is fixed before a run so that the hash cache records a size and
                // time that the test can restore exactly after damaging the file.
                File.SetLastWriteTimeUtc(map, when);
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                // Same length of 'x' keeps the size unchanged, and restoring the time next makes
                // both match the cache entry.
                File.WriteAllText(map, new string('x', good.Length));
                File.SetLastWriteTimeUtc(map, when);

                // The quick check trusts the hash cache while size and time are the same.
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                // The quick pass compares only size and time, so the damage survives it.
                Assert.NotEqual(good, File.ReadAllText(map));
                // With --full every file is hashed again, so the mismatch is found and the good
                // content comes back.
                Assert.Equal(0, Launcher.Run(dir, "--headless --full"));
                Assert.Equal(good, File.ReadAllText(map));
            }
        }

        [Fact]
        public void BigFilesComeInSegmentsAndACutDownloadResumes()
        {
            // 33 MB for the big file and 4 MB for the medium one, checked below as 33 << 20 and 4
            // << 20 bytes.
            using (var site = new Site(o => { o.BigMb = 33; o.MediumMb = 4; }))
            {
                // The served folder gets cut.txt holding 1 << 20 = 1048576, the same offset the
                // last assertion expects the medium file to be asked for again.
                File.WriteAllText(Path.Combine(site.Options.Www, "cut.txt"), (1 << 20).ToString());
                string dir = site.GameFolder();
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                Assert.Equal(33L << 20, new FileInfo(Path.Combine(dir, "data", "big.bin")).Length);
                Assert.Equal(4L << 20, new FileInfo(Path.Combine(dir, "data", "medium.bin")).Length);

                // Request lines whose path goes on past big.bin with a dot belong to the big file;
                // each line ends with its byte range.
                var big = site.Requests.Where(r => r.Contains("/base/data/big.bin.")).ToList();
                Assert.Contains(big, r => r.Contains(" bytes=0-"));
                // At least two ranges that start past zero, plus the one from zero, mean three or
                // more segments; the message lists the requests if it fails.
                Assert.True(big.Count(r => r.Contains(" bytes=") && !r.Contains(" bytes=0-")) >= 2, string.Join("\n", big));
                // The cut medium file is asked again from where it stopped.
                Assert.Contains(site.Requests, r => r.Contains("/base/data/medium.bin.") && r.EndsWith(" bytes=1048576-"));
            }
        }

        [Fact]
        public void ResetMovesTheSettingsFilesIntoABackup()
        {
            using (var site = new Site())
            {
                string dir = site.Installed();
                // A non-default value, so the backup and the restored default can be told apart.
                File.WriteAllText(Path.Combine(dir, "system", "Option.ini"), "[Video]\r\nStartupFullScreen=True\r\n");
                Assert.Equal(0, Launcher.Run(dir, "--headless --reset"));
                // Single fails unless the reset left exactly one folder under settings-backup.
                string backup = Directory.GetDirectories(Path.Combine(dir, ".l2update", "settings-backup")).Single();
                // The backup keeps the system subfolder, mirroring where the file lived.
                Assert.Contains("StartupFullScreen=True", File.ReadAllText(Path.Combine(backup, "system", "Option.ini")));
                // The default comes back from the server.
                Assert.Contains("StartupFullScreen=False", File.ReadAllText(Path.Combine(dir, "system", "Option.ini")));
            }
        }

        [Fact]
        public void SelfUpdateReplacesTheExeAndStartsTheNewOneUpdated()
        {
            // The next build is published as the updater, so the first run finds a newer exe to
            // install.
            using (var site = new Site(o => o.Updater = Env.NextApp))
            {
                string dir = site.GameFolder();
                try
                {
                    Assert.Equal(0, Launcher.Run(dir, "--headless --self-update"));
                    Assert.Equal(new Version(1, 0, 0, 1), AssemblyName.GetAssemblyName(Path.Combine(dir, "CyneTro.exe")).Version);
                    // The new exe runs the same pass once more and finds itself current.
                    Assert.True(Env.WaitFor(() => Launcher.Log(dir).Contains("version=1.0.0.1"), 60000), Launcher.Log(dir));
                    // Only the newest "Update finished" line counts, so an earlier line written by
                    // the old exe cannot pass the check.
                    Assert.True(Env.WaitFor(() => Launcher.Log(dir).Split('\n').Last(l => l.Contains("Update finished")).Contains("UpdaterCurrent"), 60000));
                }
                finally { Env.KillIn(dir); }
            }
        }

        [Fact]
        public void StatisticsQueuedWhileOfflineAreDeliveredLater()
        {
            using (var site = new Site())
            {
                string dir = site.Installed();
                // With the server down the run fails with exit code 1.
                site.Stop();
                Assert.Equal(1, Launcher.Run(dir, "--headless"));
                // The failed result waits in telemetry.jsonl inside the folder, not on the server.
                Assert.Contains("\"res\":\"Failed\"", Env.Read(Path.Combine(dir, ".l2update", "telemetry.jsonl")));
                Assert.DoesNotContain("\"res\":\"Failed\"", site.Stats);

                // A new server on the same port and folder; the next run sends the queue and
                // deletes the file.
                site.Start();
                Assert.Equal(0, Launcher.Run(dir, "--headless"));
                Assert.Contains("\"res\":\"Failed\"", site.Stats);
                Assert.False(File.Exists(Path.Combine(dir, ".l2update", "telemetry.jsonl")));
            }
        }

        [Fact]
        public void ReportPutsAZipOnTheDesktopAndSelectsIt()
        {
            using (var site = new Site())
            {
                string dir = site.Installed();
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Older report zips are removed first so Single finds only the one made by this
                // run.
                foreach (string old in Directory.GetFiles(desktop, "Torlavel_report_*.zip")) File.Delete(old);
                Assert.Equal(0, Launcher.Run(dir, "--report"));
                string zip = Directory.GetFiles(desktop, "Torlavel_report_*.zip").Single();
                using (var z = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "report.txt", "updater.ini", "updater.log" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
                // The file named by EXPLORER_LOG is read line by line; one line must select the
                // new zip.
                string explorer = Env.Read(Environment.GetEnvironmentVariable("EXPLORER_LOG"));
                Assert.Contains(explorer.Split('\n'), l => l.StartsWith("/select,") && l.Contains(zip));
            }
        }

        [Fact]
        public void PreviewPaintsAStateIntoAPng()
        {
            // No Site here: the preview needs only the exe in a folder.
            string dir = Env.NewDir("preview");
            File.Copy(Env.App, Path.Combine(dir, "CyneTro.exe"));
            string png = Path.Combine(dir, "settings.png");
            // The PNG path is quoted so a space in it stays one argument.
            Assert.Equal(0, Launcher.Run(dir, "--preview \"" + png + "\" --scenario settings"));
            using (var img = Image.FromFile(png)) Assert.Equal(new Size(1050, 700), img.Size);
        }
    }
}
