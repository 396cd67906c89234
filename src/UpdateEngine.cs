/*
 * Brings a game folder in line with remote manifests. It loads a config, may replace its own
 * executable, and orders the mirrors. It then fetches and verifies one manifest per set, hashes
 * the local files, and downloads, unpacks and installs only those that differ. Run is the entry
 * point: it wraps RunCore and turns exceptions into an Outcome plus an error key. Public fields
 * such as Stage, BytesDone, FilesDone and CurrentFile are written from worker threads and can be
 * polled meanwhile. CheckFiles loads the HashCache before the deletes and DownloadOne read it
 * without a null check. Pausing closes a gate that the hashing and download progress callbacks
 * wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace L2Update
{
    /// <summary>
    /// Counters shared with worker threads are plain public fields, changed through Interlocked, so
    /// a poller may read a value that lags by one update.
    /// </summary>
    internal sealed class UpdateEngine
    {
        /// <summary>
        /// Packed sizes up to 2 &lt;&lt; 20 = 2,097,152 bytes are fetched into memory in one
        /// request. Anything larger goes through a .part file in _dl.
        /// </summary>
        const long SmallFile = 2L << 20;
        /// <summary>
        /// From 32 &lt;&lt; 20 packed bytes, attempts 0 and 1 go through Net.DownloadSegmented. For
        /// example, a 40 MiB file is segmented twice; at attempt 2 its segment state is dropped and
        /// a single stream is used.
        /// </summary>
        const long BigFile = 32L << 20;
        const int Segments = 3;

        /// <summary>
        /// Trailing backslashes are removed so that Root + "\\" prefixes and the Substring offset
        /// in EnsureSafeDirs line up exactly.
        /// </summary>
        public readonly string Root;
        readonly Settings _settings;
        /// <summary>
        /// The working folder under Root. IsOwnFile excludes everything inside it from manifest
        /// paths, deletes and the empty-folder test.
        /// </summary>
        readonly string _tmp;
        /// <summary>
        /// Holds the "&lt;tag&gt;.gz.part" downloads and the "&lt;tag&gt;.new" unpacked files.
        /// CleanupStale and CleanupDownloads prune it.
        /// </summary>
        readonly string _dl;
        readonly string _exePath;

        public volatile Stage Stage;
        /// <summary>
        /// Its meaning depends on the phase: updater bytes during self-update, local bytes hashed
        /// in CheckFiles, and packed bytes in DownloadAll. BytesTotal is reset alongside it at each
        /// phase.
        /// </summary>
        public long BytesDone;
        public long BytesTotal;
        public int FilesDone;
        public int FilesTotal;
        public int FilesFailed;
        public volatile string CurrentFile;
        /// <summary>
        /// Set either by RunCore on a normal return or by the catch blocks in Run.
        /// </summary>
        public Outcome Result;
        /// <summary>
        /// A message key such as "Err_Network"; ErrorArg carries an optional value for it, for
        /// example the date for "Err_Clock".
        /// </summary>
        public string ErrorKey;
        public string ErrorArg;
        /// <summary>
        /// Created in Run only for Failed or Partial results that are not "Err_GameRunning".
        /// SendStats then also attaches a scrubbed log tail.
        /// </summary>
        public string ErrorRef;
        /// <summary>
        /// Set in LoadConfig when every config URL has failed.
        /// </summary>
        public bool NetworkFailure;
        /// <summary>
        /// Called with the total packed bytes when the game executable is missing but the folder
        /// holds other entries. Returning false cancels the run.
        /// </summary>
        public Func<long, bool> ConfirmFreshInstall;
        /// <summary>
        /// When set, RunCore stops after the self-update step with UpdaterCurrent, or throws
        /// "Err_SelfUpdate" if the update failed.
        /// </summary>
        public bool SelfUpdateOnly;
        /// <summary>
        /// Moves the MissingOnly files into a backup folder before checking, so they count as
        /// missing and are downloaded again.
        /// </summary>
        public bool ResetSettings;

        /// <summary>
        /// Stops after CheckFiles with Outcome.Available and fills the Pending fields. Deletes and
        /// game settings still run when nothing needs downloading.
        /// </summary>
        public bool CheckOnly;
        public int PendingFiles;
        public long PendingBytes;
        public bool PendingInstall;
        public List<string> MirrorNames;
        public bool HasClanSet;
        public LauncherSettings Launcher;
        public List<SetRef> Mods;
        /// <summary>
        /// Set whenever a newer updater could not be downloaded or swapped in. RunCore then refuses
        /// to touch game files.
        /// </summary>
        public bool SelfUpdateFailed;
        public int ResetCount;
        /// <summary>
        /// Filled as soon as a newer, non-skipped version is seen, even if the download later
        /// fails.
        /// </summary>
        public string NewUpdaterVersion;
        /// <summary>
        /// Copied from the config before self-update is tried, whether or not it is newer.
        /// </summary>
        public string RemoteUpdaterVersion;

        /// <summary>
        /// Starts set, which means "not paused". Resetting it makes Gate block the hashing and
        /// download workers.
        /// </summary>
        readonly ManualResetEventSlim _gate = new ManualResetEventSlim(true);
        public bool Paused
        {
            get { return !_gate.IsSet; }
            set
            {
                // The epoch is bumped before the gate closes. A download attempt that fails after
                // this point sees a changed epoch and retries without spending an attempt.
                if (value) { Interlocked.Increment(ref _pauseEpoch); _gate.Reset(); Log.Write("Paused."); }
                else { _gate.Set(); Log.Write("Resumed."); }
            }
        }
        /// <summary>
        /// Skips the wait when not paused. While paused, cancelling ct makes Wait throw
        /// OperationCanceledException, which ends the worker.
        /// </summary>
        void Gate(CancellationToken ct) { if (!_gate.IsSet) _gate.Wait(ct); }
        /// <summary>
        /// Read without locking at the start and end of each download attempt. Only a change
        /// matters, not the exact value.
        /// </summary>
        int _pauseEpoch;
        /// <summary>
        /// Files installed during this run, which VerifyInstalled checks again after a short delay.
        /// </summary>
        readonly ConcurrentQueue<FileEntry> _installed = new ConcurrentQueue<FileEntry>();
        readonly ConcurrentQueue<string> _avFiles = new ConcurrentQueue<string>();
        /// <summary>
        /// Directories already walked by EnsureSafeDirs, compared ignoring case. Access is
        /// serialized by locking on the set itself.
        /// </summary>
        readonly HashSet<string> _safeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashCache _cache;
        /// <summary>
        /// Failure counts per kind from DownloadOne and VerifyInstalled. RunCore picks the error
        /// key from these in a fixed order of precedence.
        /// </summary>
        int _failBusy, _failAccess, _failDisk, _failCorrupt, _failUnsafe, _failAv;

        public UpdateEngine(string root, Settings settings, string exePath)
        {
            Root = root.TrimEnd('\\');
            _settings = settings;
            _exePath = exePath;
            _tmp = Path.Combine(Root, Names.TempDir);
            _dl = Path.Combine(_tmp, "dl");
        }

        /// <summary>
        /// Resolved on every read, so it follows whichever Launcher settings the last config
        /// supplied.
        /// </summary>
        public string GameExePath { get { return GameExe(Root, Launcher); } }

        /// <summary>
        /// A launcher-supplied relative path is normalized to forward slashes and resolved under
        /// root. If it is empty or PathSafety.Resolve rejects it, Brand.GameExe in root is used
        /// instead.
        /// </summary>
        public static string GameExe(string root, LauncherSettings ls)
        {
            if (ls != null && !string.IsNullOrEmpty(ls.GameExe))
            {
                string p = PathSafety.Resolve(root, ls.GameExe.Replace('\\', '/'));
                if (p != null) return p;
            }
            return Path.Combine(root, Brand.GameExe);
        }

        /// <summary>
        /// Reads the config copy that TakeConfig writes. A missing file gives null, and so does any
        /// read or parse error, which is logged at debug level.
        /// </summary>
        public static UpdateConfig CachedConfig(string root)
        {
            try
            {
                string p = Path.Combine(root, Names.TempDir, "config-cache.xml");
                return File.Exists(p) ? UpdateConfig.Parse(File.ReadAllBytes(p)) : null;
            }
            catch (Exception ex) { Log.Debug("Cached config ignored: " + ex.Message); return null; }
        }

        /// <summary>
        /// Never throws. Each failure becomes a Result, ErrorKey and ErrorArg, and Stage always
        /// ends as Finished.
        /// </summary>
        public void Run(bool fullCheck, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Log.Write("=== Update start root=" + Root + " full=" + fullCheck + " version=" + Assembly.GetExecutingAssembly().GetName().Version);
                RunCore(fullCheck, ct);
            }
            catch (OperationCanceledException) { Result = Outcome.Canceled; Log.Write("Update canceled."); }
            catch (UpdateException ex) { Result = Outcome.Failed; ErrorKey = ex.Key; ErrorArg = ex.Arg; Log.Write("Update failed: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Result = Outcome.Failed; ErrorKey = "Err_Access"; Log.Write("Update failed: " + ex); }
            catch (Exception ex) { Result = Outcome.Failed; ErrorKey = "Err_Unknown"; ErrorArg = ex.Message; Log.Write("Update failed: " + ex); }
            finally
            {
                // The cache is saved even after a failure or cancel, so hashes computed before it
                // are reused next time.
                if (_cache != null) _cache.Save();
                // A running game is a player situation rather than an updater fault, so it gets no
                // reference id.
                if ((Result == Outcome.Failed || Result == Outcome.Partial) && ErrorKey != "Err_GameRunning")
                    ErrorRef = Telemetry.NewRef();
                Log.Write("=== Update finished result=" + Result + (ErrorRef != null ? " ref=" + ErrorRef : "") +
                    " files=" + FilesDone + "/" + FilesTotal + " failed=" + FilesFailed + " in " + sw.Elapsed.TotalSeconds.ToString("0.0") + "s");
                // Stage becomes Finished before SendStats, so pollers see the end without waiting
                // on the telemetry call.
                Stage = Stage.Finished;
                SendStats(sw.Elapsed.TotalSeconds, fullCheck);
            }
        }

        /// <summary>
        /// Canceled, Restart, UpdaterCurrent and Available results send nothing. Telemetry errors
        /// are only logged.
        /// </summary>
        void SendStats(double seconds, bool full)
        {
            if (Result != Outcome.UpToDate && Result != Outcome.Updated && Result != Outcome.Partial && Result != Outcome.Failed)
                return;
            try
            {
                bool withLog = ErrorRef != null;
                // Lists only the mod sets the player has enabled, joined with commas; null when
                // the config had no sets read.
                string mods = Mods == null ? null : string.Join(",", Mods.Where(m => _settings.ModEnabled(m.Name)).Select(m => m.Name));
                Telemetry.Send("update",
                    "res", Result.ToString(), "err", ErrorKey, "arg", Telemetry.Scrub(ErrorArg), "ref", ErrorRef,
                    "files", FilesTotal, "need", _needCount, "failed", FilesFailed,
                    "mb", Math.Round(BytesDone / 1048576.0, 1), "sec", Math.Round(seconds, 1), "dlsec", Math.Round(_dlSeconds, 1),
                    "mirror", _mirrorUsed, "full", full, "net", NetworkFailure,
                    "os", Diag.WindowsVersion(), "mods", mods,
                    "log", withLog ? Telemetry.Scrub(Telemetry.LogTail(150)) : null);
            }
            catch (Exception ex) { Log.Debug("Stats not sent: " + ex.Message); }
        }

        int _needCount;
        double _dlSeconds;
        string _mirrorUsed;

        /// <summary>
        /// Order matters here: the config comes first, then self-update, mirror order, manifests,
        /// the local check, deletes, then download and verification. A self-update or a running
        /// game stops the run before any game file is written.
        /// </summary>
        void RunCore(bool fullCheck, CancellationToken ct)
        {
            // _dl is created first so that CleanupStale and the later downloads can assume it
            // exists.
            Directory.CreateDirectory(_dl);
            CleanupStale();

            Stage = Stage.Config;
            string configSourceUrl;
            var cfg = LoadConfig(ct, out configSourceUrl);
            TakeConfig(cfg);

            // Without mirrors in the config, files come from the folder the config itself was
            // loaded from.
            var mirrors = cfg.Mirrors.Count > 0
                ? cfg.Mirrors.Select(m => m.Url).ToList()
                : new List<string> { configSourceUrl };

            RemoteUpdaterVersion = cfg.UpdaterVersion;
            // A swapped-in updater ends the run at once with Restart, so the new executable does
            // the game update.
            if (TrySelfUpdate(cfg, mirrors, ct)) { Result = Outcome.Restart; return; }
            // An updater that could not replace itself must not update game files.
            if (SelfUpdateFailed && !SelfUpdateOnly)
                throw new UpdateException("Err_SelfUpdateRequired");
            if (SelfUpdateOnly)
            {
                if (SelfUpdateFailed) throw new UpdateException("Err_SelfUpdate");
                Result = Outcome.UpdaterCurrent;
                return;
            }

            // A mirror the player chose by name, ignoring case, is moved to the front and ranking
            // is skipped. The other mirrors stay as fallbacks in config order.
            var chosen = cfg.Mirrors.FirstOrDefault(m => string.Equals(m.Name, _settings.MirrorChoice, StringComparison.OrdinalIgnoreCase));
            if (chosen != null)
            {
                mirrors.Remove(chosen.Url);
                mirrors.Insert(0, chosen.Url);
                Log.Write("Mirror chosen by player: " + chosen.Name);
            }
            else if (mirrors.Count > 1)
            {
                Stage = Stage.Mirrors;
                mirrors = RankMirrors(mirrors, ct);
            }
            // Matching by URL only finds config mirrors, so the fallback folder is reported as
            // "config".
            var usedMirror = cfg.Mirrors.FirstOrDefault(m => m.Url == mirrors[0]);
            _mirrorUsed = usedMirror != null ? usedMirror.Name : "config";

            Stage = Stage.Manifest;
            // Keyed by path ignoring case. When several enabled sets list the same path, the later
            // set's entry wins.
            var remote = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            var deletes = new List<string>();
            var disabledPaths = new List<string>();
            // CRCs of files in disabled optional sets. Outdated and ApplyDeletes use them to tell
            // an untouched leftover from a player's own copy.
            var revert = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in cfg.Sets)
            {
                // A set with no Optional value is always on. "clan" sets follow ClanPatch, "mod"
                // sets follow the per-mod setting, and any other Optional value leaves the set
                // off.
                bool enabled = string.IsNullOrEmpty(set.Optional)
                    || (set.Optional == "clan" && _settings.ClanPatch)
                    || (set.Optional == "mod" && _settings.ModEnabled(set.Name));
                // Manifests of disabled sets are still fetched and verified, because their file
                // lists decide what to remove and what to revert.
                var data = FetchVerified(mirrors, set.ManifestUrl, set.Size, set.Sha256, ct);
                var man = Manifest.Parse(Util.Gunzip(data));
                if (!enabled)
                {
                    disabledPaths.AddRange(man.Files.Select(f => f.Path));
                    foreach (var f in man.Files)
                        revert[f.Path] = f.Crc;
                    Log.Debug("Optional set disabled: " + set.Name);
                    continue;
                }
                foreach (var f in man.Files) { f.Set = set.Name; remote[f.Path] = f; }
                deletes.AddRange(man.Deletes);
                Log.Write("Manifest " + set.Name + " version=" + man.Version + " files=" + man.Files.Count + " deletes=" + man.Deletes.Count);
            }
            // Files from disabled sets become delete candidates only when no enabled set lists
            // them. For example, if a disabled mod has a.txt and b.txt and the base set also has
            // a.txt, only b.txt is a candidate.
            var extraDeletes = disabledPaths.Where(p => !remote.ContainsKey(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Paths that PathSafety.Resolve rejects, or that hit the updater's own files, are
            // dropped before any check or download.
            var targets = new List<FileEntry>();
            foreach (var f in remote.Values)
            {
                var full = PathSafety.Resolve(Root, f.Path);
                if (full == null || IsOwnFile(full)) { Log.Write("Skipped unsafe/own manifest path: " + f.Path); continue; }
                targets.Add(f);
            }

            // Checked once, so the reset, the download refusal and the delete decision all agree.
            bool gameRunning = IsGameRunning();
            if (gameRunning && ResetSettings)
                throw new UpdateException("Err_GameRunning");
            if (ResetSettings)
                ResetUserSettings(targets);

            Stage = Stage.Checking;
            var need = CheckFiles(targets, fullCheck, ct, revert);
            _needCount = need.Count;

            // In check-only mode a running game does not fail the run, because nothing is written.
            if (gameRunning && need.Count > 0 && !CheckOnly)
                throw new UpdateException("Err_GameRunning");

            // Deletes run only while the game is closed. In check-only mode they run only if
            // nothing needs downloading. Extra deletes pass revert, so files a player changed are
            // kept.
            if (!gameRunning && (!CheckOnly || need.Count == 0))
            {
                ApplyDeletes(deletes, remote, null);
                ApplyDeletes(extraDeletes, remote, revert);
            }

            if (need.Count == 0)
            {
                Result = _failUnsafe > 0 ? Outcome.Partial : Outcome.UpToDate;
                if (_failUnsafe > 0) ErrorKey = "Err_Unsafe";
                CleanupDownloads();
                // Like the deletes, game settings are written only while the game is closed.
                if (!gameRunning) ApplyGameSettings(remote);
                return;
            }
            // The sum of compressed sizes, used as the download size for the prompt, the Pending
            // fields and the log.
            long packedTotal = need.Sum(f => f.Packed);
            if (CheckOnly)
            {
                PendingFiles = need.Count;
                PendingBytes = packedTotal;
                // A missing game executable means the pending update is a fresh install rather
                // than a patch.
                PendingInstall = !File.Exists(GameExePath);
                Result = Outcome.Available;
                Log.Write("Update available: files=" + need.Count + " packed=" + packedTotal + (PendingInstall ? " (game not installed)" : ""));
                return;
            }
            // An empty folder, ignoring the updater's own files, installs without asking. A folder
            // with other content needs ConfirmFreshInstall to agree, and is not asked when no
            // callback is set.
            if (!File.Exists(GameExePath) && !FolderLooksEmpty() && ConfirmFreshInstall != null && !ConfirmFreshInstall(packedTotal))
                throw new OperationCanceledException();
            CheckDiskSpace(need);

            Stage = Stage.Downloading;
            var dlSw = Stopwatch.StartNew();
            // The download time is recorded even when DownloadAll throws on cancel.
            try { DownloadAll(need, mirrors, ct); }
            finally { _dlSeconds = dlSw.Elapsed.TotalSeconds; }
            CleanupDownloads();
            // Run after the .new cleanup, so only installed targets are checked.
            VerifyInstalled(ct);

            if (FilesFailed > 0 || _failUnsafe > 0)
            {
                Result = Outcome.Partial;
                // When several kinds of failure occurred, the first match wins: antivirus, then
                // disk, access, busy, corrupt, unsafe, and finally a generic download error.
                ErrorKey = _failAv > 0 ? "Err_Antivirus" :
                    _failDisk > 0 ? "Err_DiskFull" :
                    _failAccess > 0 ? "Err_Access" :
                    _failBusy > 0 ? "Err_Busy" :
                    _failCorrupt > 0 ? "Err_Corrupt" :
                    _failUnsafe > 0 ? "Err_Unsafe" : "Err_Download";
                if (_failAv > 0)
                    ErrorArg = string.Join(", ", _avFiles.Take(2).Select(p => p.Replace('/', '\\'))) + (_avFiles.Count > 2 ? "…" : "");
                return;
            }

            Result = Outcome.Updated;
            // Game settings are written only after a fully successful update or when already
            // current, never on Partial.
            ApplyGameSettings(remote);
        }

        /// <summary>
        /// A negative FpsLimit means the player set no limit. A failure only logs and never changes
        /// the Result.
        /// </summary>
        void ApplyGameSettings(Dictionary<string, FileEntry> map)
        {
            if (_settings.FpsLimit < 0)
                return;
            try { SetManagedIni(map, Brand.FpsIni.Replace('\\', '/'), "Plugins.MultiWin", "MaxFps", _settings.FpsLimit.ToString(CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Log.Write("FPS limit not applied: " + ex.Message); }
        }

        /// <summary>
        /// Edits only a file that exists, is listed in the manifest and already contains the key.
        /// If the cache showed the file matching the manifest CRC before the edit, the new length
        /// and write time are stored with that same CRC. The next quick check then treats the
        /// edited file as current instead of downloading it again.
        /// </summary>
        void SetManagedIni(Dictionary<string, FileEntry> map, string rel, string section, string key, string value)
        {
            string full = PathSafety.Resolve(Root, rel);
            FileEntry fe;
            if (full == null || !File.Exists(full) || !map.TryGetValue(rel, out fe) || IniFile.Get(full, section, key) == null)
                return;
            var pre = new FileInfo(full);
            uint crc;
            bool knownFresh = _cache != null && _cache.TryGet(rel, pre.Length, pre.LastWriteTimeUtc.Ticks, out crc) && crc == fe.Crc;
            if (!IniFile.Set(full, section, key, value))
                return;
            var post = new FileInfo(full);
            // MissingOnly entries are skipped here; their cache entry keeps the CRC actually
            // hashed.
            if (knownFresh && !fe.MissingOnly)
                _cache.Set(rel, post.Length, post.LastWriteTimeUtc.Ticks, fe.Crc);
            Log.Write("Game setting applied: " + rel + " [" + section + "] " + key + "=" + value);
        }

        /// <summary>
        /// Publishes the config to the public fields and Telemetry, then stores the raw XML for
        /// CachedConfig. A failure to write the cache is ignored.
        /// </summary>
        void TakeConfig(UpdateConfig cfg)
        {
            MirrorNames = cfg.Mirrors.Select(m => m.Name).ToList();
            HasClanSet = cfg.Sets.Any(s => s.Optional == "clan");
            Launcher = cfg.Launcher;
            Mods = cfg.Sets.Where(s => s.Optional == "mod").ToList();
            // With no launcher section, telemetry gets a null URL.
            Telemetry.Url = Launcher != null ? Launcher.StatsUrl : null;
            try { Directory.CreateDirectory(_tmp); Util.WriteAtomic(Path.Combine(_tmp, "config-cache.xml"), _configXml); } catch { }
        }

        /// <summary>
        /// Returns false on cancel or any error instead of throwing, and leaves the fields from the
        /// previous config in place.
        /// </summary>
        public bool RefreshConfig(CancellationToken ct)
        {
            try { string b; TakeConfig(LoadConfig(ct, out b)); return true; }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex) { Log.Debug("Config refresh failed: " + ex.Message); return false; }
        }

        byte[] _configXml;

        /// <summary>
        /// A ConfigUrl in the settings replaces the built-in list entirely. Candidates are tried in
        /// order, and the first one that downloads and parses wins.
        /// </summary>
        UpdateConfig LoadConfig(CancellationToken ct, out string configBase)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(_settings.ConfigUrl))
                candidates.Add(_settings.ConfigUrl);
            else
                candidates.AddRange(Brand.ConfigUrls);
            bool tlsProblem = false;
            foreach (var url in candidates)
            {
                try
                {
                    // The URL without its query, used for logging and as the base for configBase.
                    string src = url.Split('?')[0];
                    // A tick-count query parameter is appended with "&" or "?", as the URL needs,
                    // and the response is capped at 4 << 20 bytes.
                    _configXml = Net.GetBytes(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, ct, 4 << 20, true);
                    var cfg = UpdateConfig.Parse(_configXml);
                    // Keeps everything up to and including the last slash, so ".../a/config.xml"
                    // gives ".../a/" as the fallback mirror.
                    configBase = src.Substring(0, src.LastIndexOf('/') + 1);
                    Log.Write("Config loaded from " + src + " generated=" + cfg.Generated + " sets=" + cfg.Sets.Count + " mirrors=" + cfg.Mirrors.Count);
                    return cfg;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    var ws = ex as WebException;
                    // Certificate or secure-channel failures on any candidate switch the final
                    // error from a network error to a TLS or clock error.
                    if (ws != null && (ws.Status == WebExceptionStatus.TrustFailure || ws.Status == WebExceptionStatus.SecureChannelFailure)) tlsProblem = true;
                    Log.Write("Config failed " + url + ": " + (ws != null ? ws.Status + " " : "") + ex.Message);
                }
            }
            NetworkFailure = true;
            if (tlsProblem)
            {
                // A system clock more than a day before the executable's build time breaks
                // certificate checks, so the player is shown their local date.
                if (DateTime.UtcNow < Diag.BuildTimeUtc(_exePath).AddDays(-1))
                    throw new UpdateException("Err_Clock", DateTime.Now.ToString("d MMMM yyyy", L.Culture));
                throw new UpdateException("Err_Tls");
            }
            throw new UpdateException("Err_Network");
        }

        /// <summary>
        /// Tries each mirror twice, in order, and returns the first response with the exact size
        /// and SHA-256. The cap of size + 1 lets an oversized body arrive and fail the length
        /// check. When every attempt fails, it throws "Err_Network".
        /// </summary>
        static byte[] FetchVerified(List<string> mirrors, string rel, long size, string sha, CancellationToken ct)
        {
            foreach (var m in mirrors)
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // The first 12 characters of the hash go into the query, so a changed
                        // manifest gets a URL that caches have not stored.
                        var data = Net.GetBytes(m + Urls.Escape(rel) + "?v=" + sha.Substring(0, Math.Min(12, sha.Length)), ct, size + 1, false);
                        if (data.Length != size) throw new InvalidDataException("size " + data.Length + " != " + size);
                        if (!string.Equals(Util.Sha256(data), sha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("sha256 mismatch");
                        return data;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log.Write("Manifest " + rel + " from " + m + " failed: " + ex.Message); }
                }
            throw new UpdateException("Err_Network");
        }

        /// <summary>
        /// Probes every mirror at once with a 1 MiB sample and a 6000 ms limit, and stops as soon
        /// as any probe reports a positive speed. A mirror still probing at that point keeps speed
        /// 0, so the first finisher usually ranks first.
        /// </summary>
        List<string> RankMirrors(List<string> mirrors, CancellationToken ct)
        {
            var speeds = new double[mirrors.Count];
            var tasks = new Task[mirrors.Count];
            var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            for (int i = 0; i < mirrors.Count; i++)
            {
                int k = i;
                tasks[k] = Task.Factory.StartNew(() => speeds[k] = Net.Probe(mirrors[k] + Names.ProbeFile + "?t=" + DateTime.UtcNow.Ticks, 1 << 20, 6000, probeCts.Token),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            var start = Stopwatch.StartNew();
            // Waits at most 9 seconds, leaving early when every probe has ended or one has
            // succeeded.
            while (start.ElapsedMilliseconds < 9000 && !tasks.All(t => t.IsCompleted) && !speeds.Any(s => s > 0))
                Thread.Sleep(30);
            // Cancelling stops the probes still running, and WaitAll gives them up to 2 seconds to
            // return.
            probeCts.Cancel();
            Task.WaitAll(tasks, 2000);
            // Disposing drops the link's registration on the caller's token.
            probeCts.Dispose();
            ct.ThrowIfCancellationRequested();
            // OrderByDescending is stable, so mirrors with equal speed, such as all zero, keep
            // their config order.
            var sorted = Enumerable.Range(0, mirrors.Count).OrderByDescending(i => speeds[i]).Select(i => mirrors[i]).ToList();
            for (int i = 0; i < mirrors.Count; i++)
                Log.Write("Mirror " + mirrors[i] + " speed=" + (speeds[i] < 0 ? "fail" : (speeds[i] / 1048576.0).ToString("0.00") + " MB/s"));
            // The setting is saved only when at least one probe succeeded and the winner changed.
            if (speeds.Max() > 0 && sorted[0] != _settings.PreferredMirror)
            {
                _settings.PreferredMirror = sorted[0];
                _settings.Save();
            }
            return sorted;
        }

        /// <summary>
        /// Returns true only when the new executable is in place at _exePath. Any other failure
        /// sets SelfUpdateFailed, except when no update is offered, the version is skipped or the
        /// config lacks a hash or size.
        /// </summary>
        bool TrySelfUpdate(UpdateConfig cfg, List<string> mirrors, CancellationToken ct)
        {
            var cur = Assembly.GetExecutingAssembly().GetName().Version;
            Version remote;
            // A missing, unparsable, equal or older version means there is nothing to do.
            if (string.IsNullOrEmpty(cfg.UpdaterVersion) || !Version.TryParse(cfg.UpdaterVersion, out remote) || remote <= cur)
                return false;
            if (cfg.UpdaterVersion == _settings.SkipUpdaterVersion)
            {
                Log.Write("Self-update skipped: version " + cfg.UpdaterVersion + " failed to start earlier.");
                return false;
            }
            NewUpdaterVersion = cfg.UpdaterVersion;
            // A 64-character hash and a positive size are both required, since the hash prefix is
            // also used in the file name and URL.
            if (string.IsNullOrEmpty(cfg.UpdaterSha256) || cfg.UpdaterSha256.Length != 64 || cfg.UpdaterSize <= 0)
            {
                Log.Write("Self-update skipped: sha256/size missing in config.");
                return false;
            }
            Stage = Stage.SelfUpdate;
            Log.Write("Self-update " + cur + " -> " + remote);
            var dir = Path.Combine(_tmp, "self");
            var gz = Path.Combine(dir, "updater." + cfg.UpdaterSha256.Substring(0, 12).ToLowerInvariant() + ".gz");
            var newExe = Path.Combine(dir, "updater.new.exe");
            try
            {
                Directory.CreateDirectory(dir);
                BytesTotal = cfg.UpdaterSize;
                BytesDone = 0;
                bool ok = false;
                foreach (var m in mirrors)
                {
                    try
                    {
                        Net.Download(m + Urls.Escape(cfg.UpdaterUrl) + "?v=" + cfg.UpdaterSha256.Substring(0, 12), gz, cfg.UpdaterSize, ct, done => BytesDone = done);
                        // The packed file is inflated to updater.new.exe, and the SHA-256 check
                        // runs on the inflated executable.
                        using (var gzFile = File.OpenRead(gz))
                        using (var gzipStream = new GZipStream(gzFile, CompressionMode.Decompress))
                        using (var outFile = File.Create(newExe)) gzipStream.CopyTo(outFile);
                        if (!string.Equals(Util.Sha256File(newExe), cfg.UpdaterSha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("updater sha256 mismatch");
                        ok = true;
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Log.Write("Self-update download from " + m + " failed: " + ex.Message);
                        // Partial files are removed before the next mirror is tried.
                        TryDelete(gz); TryDelete(newExe);
                    }
                }
                if (!ok) { SelfUpdateFailed = true; return false; }

                // Two renames swap the files. If moving the new file in fails, the old executable
                // is put back and the exception reaches the outer catch, which marks the
                // self-update failed.
                var old = _exePath + ".old";
                TryDelete(old);
                File.Move(_exePath, old);
                try { File.Move(newExe, _exePath); }
                catch { File.Move(old, _exePath); throw; }
                TryDelete(gz);
                Log.Write("Self-update installed, restarting.");
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Write("Self-update failed, continuing with current version: " + ex.Message);
                SelfUpdateFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Normal entries are outdated when the CRC differs. A MissingOnly entry is replaced only
        /// while it still equals a disabled set's version that differs from this one. For example,
        /// with the disabled copy at A and the manifest at B, a local A is replaced, while a
        /// player-edited C is kept.
        /// </summary>
        static bool Outdated(FileEntry f, uint crc, Dictionary<string, uint> revert)
        {
            if (!f.MissingOnly) return crc != f.Crc;
            uint orig;
            return revert.TryGetValue(f.Path, out orig) && crc == orig && crc != f.Crc;
        }

        /// <summary>
        /// A cheap first pass sorts each file: missing goes to need, a verdict comes from the cache
        /// when quick, a wrong size goes to need, and the rest is queued for hashing. The queued
        /// files are then hashed on at most three threads.
        /// </summary>
        List<FileEntry> CheckFiles(List<FileEntry> files, bool full, CancellationToken ct, Dictionary<string, uint> revert)
        {
            _cache = HashCache.Load(Path.Combine(_tmp, "hashes.tsv"));
            var need = new List<FileEntry>();
            var toHash = new List<KeyValuePair<FileEntry, FileInfo>>();
            FilesTotal = files.Count;
            FilesDone = 0;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var fi = new FileInfo(PathSafety.Resolve(Root, f.Path));
                if (!fi.Exists) { need.Add(f); Log.Debug("need " + f.Path + ": missing"); continue; }
                // Existing MissingOnly files are left alone unless a disabled set could have
                // written them.
                if (f.MissingOnly && !revert.ContainsKey(f.Path)) { FilesDone++; continue; }
                if (!full)
                {
                    uint cached;
                    // A cache hit needs the path, length and write time to match, so a changed
                    // file is always hashed again.
                    if (_cache.TryGet(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, out cached))
                    {
                        if (Outdated(f, cached, revert)) { need.Add(f); Log.Debug("need " + f.Path + ": cached crc differs"); }
                        else FilesDone++;
                        continue;
                    }
                }
                // The size test is skipped for MissingOnly files, whose content may differ from
                // the manifest.
                if (!f.MissingOnly && fi.Length != f.Size) { need.Add(f); Log.Debug("need " + f.Path + ": size " + fi.Length + " != " + f.Size); continue; }
                toHash.Add(new KeyValuePair<FileEntry, FileInfo>(f, fi));
            }
            // Progress covers only the bytes that will be hashed, not the files settled by the
            // cache.
            BytesTotal = toHash.Sum(p => p.Value.Length);
            BytesDone = 0;
            var bad = new ConcurrentBag<FileEntry>();
            // At least one and at most three threads, bounded by the processor count.
            int threads = Math.Max(1, Math.Min(3, Environment.ProcessorCount));
            try
            {
                Parallel.ForEach(toHash, new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct }, p =>
                {
                    uint crc;
                    CurrentFile = p.Key.Path;
                    // Each chunk adds to BytesDone, then waits at the pause gate.
                    try { crc = Crc32.OfFile(p.Value.FullName, ct, n => { Interlocked.Add(ref BytesDone, n); Gate(ct); }); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log.Write("Hash failed " + p.Key.Path + ": " + ex.Message); bad.Add(p.Key); return; }
                    // The computed CRC is cached whether or not it matches, so an outdated file is
                    // not hashed again next time.
                    _cache.Set(p.Key.Path, p.Value.Length, p.Value.LastWriteTimeUtc.Ticks, crc);
                    if (Outdated(p.Key, crc, revert)) { bad.Add(p.Key); Log.Debug("need " + p.Key.Path + ": crc " + Crc32.Hex(crc) + " != " + Crc32.Hex(p.Key.Crc)); }
                    Interlocked.Increment(ref FilesDone);
                });
            }
            catch (AggregateException ae)
            {
                // Any cancellation inside the loop becomes one plain OperationCanceledException;
                // otherwise the first inner exception is rethrown.
                if (ae.InnerExceptions.Any(e => e is OperationCanceledException)) throw new OperationCanceledException();
                throw ae.InnerException;
            }
            need.AddRange(bad);
            _cache.Save();
            Log.Write("Check done: files=" + files.Count + " hashed=" + toHash.Count + " need=" + need.Count);
            return need;
        }

        /// <summary>
        /// Moving the MissingOnly files into a timestamped backup folder leaves them missing, so
        /// CheckFiles schedules fresh copies. Per-file failures are logged and skipped.
        /// </summary>
        void ResetUserSettings(List<FileEntry> files)
        {
            var backup = Path.Combine(_tmp, "settings-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            foreach (var f in files.Where(x => x.MissingOnly))
            {
                var full = PathSafety.Resolve(Root, f.Path);
                if (full == null || !File.Exists(full)) continue;
                try
                {
                    var dest = Path.Combine(backup, f.Path.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Attributes are cleared first so that read-only files can be moved.
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Move(full, dest);
                    ResetCount++;
                }
                catch (Exception ex) { Log.Write("Reset failed " + f.Path + ": " + ex.Message); }
            }
            Log.Write("Game settings reset: " + ResetCount + " files moved to " + backup);
        }

        /// <summary>
        /// Paths any enabled set still lists are never deleted, and neither are unresolved, own or
        /// missing files. With onlyIfCrc, a file is deleted only if its CRC, from the cache or
        /// hashed now, equals the disabled set's CRC.
        /// </summary>
        void ApplyDeletes(List<string> deletes, Dictionary<string, FileEntry> keep, Dictionary<string, uint> onlyIfCrc)
        {
            foreach (var rel in deletes)
            {
                if (keep.ContainsKey(rel)) continue;
                var full = PathSafety.Resolve(Root, rel);
                if (full == null || IsOwnFile(full) || !File.Exists(full)) continue;
                try
                {
                    uint orig;
                    if (onlyIfCrc != null && onlyIfCrc.TryGetValue(rel, out orig))
                    {
                        var fi = new FileInfo(full);
                        uint crc;
                        if (!_cache.TryGet(rel, fi.Length, fi.LastWriteTimeUtc.Ticks, out crc))
                            crc = Crc32.OfFile(full, CancellationToken.None, null);
                        if (crc != orig)
                        {
                            Log.Write("Kept player's own file (differs from the disabled set): " + rel);
                            continue;
                        }
                    }
                    // Parent directories are checked for reparse points without being created. A
                    // reparse point throws, and the catch below logs it as a failed delete.
                    EnsureSafeDirs(Path.GetDirectoryName(full), false);
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                    Log.Write("Deleted obsolete file " + rel);
                }
                catch (Exception ex) { Log.Write("Delete failed " + rel + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Worker threads pull from a shared queue until it is empty, the run is cancelled or the
        /// pause wait is cancelled. Each file's retries and failure counting happen in DownloadOne.
        /// </summary>
        void DownloadAll(List<FileEntry> need, List<string> mirrors, CancellationToken ct)
        {
            // The largest packed files go first, so a long download does not start last.
            need.Sort((a, b) => b.Packed.CompareTo(a.Packed));
            BytesTotal = need.Sum(f => f.Packed);
            BytesDone = 0;
            FilesTotal = need.Count;
            FilesDone = 0;
            FilesFailed = 0;
            // Mirror failure counts start fresh for each download phase.
            _mirrorFails = new int[mirrors.Count];
            Log.Write("Download start files=" + need.Count + " bytes=" + BytesTotal + " threads=" + _settings.Threads + " mirror=" + mirrors[0]);

            var queue = new ConcurrentQueue<FileEntry>(need);
            var threads = new List<Thread>();
            // One worker per configured thread, but never more workers than files.
            for (int t = 0; t < Math.Min(_settings.Threads, need.Count); t++)
            {
                var th = new Thread(delegate ()
                {
                    while (!ct.IsCancellationRequested)
                    {
                        try { Gate(ct); } catch (OperationCanceledException) { break; }
                        FileEntry f;
                        if (!queue.TryDequeue(out f)) return;
                        try { DownloadOne(f, mirrors, ct); }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex) { Log.Write("Worker error " + f.Path + ": " + ex); Interlocked.Increment(ref FilesFailed); }
                    }
                }) { IsBackground = true, Name = "download-" + t };
                threads.Add(th);
                th.Start();
            }
            foreach (var th in threads) th.Join();
            // After all workers finish, a cancel is raised as an exception so that Run reports
            // Canceled.
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Makes up to five attempts across the mirrors and installs on the first success. On
        /// failure it adds to FilesFailed and to the counter for the last failure kind.
        /// </summary>
        void DownloadOne(FileEntry f, List<string> mirrors, CancellationToken ct)
        {
            var target = PathSafety.Resolve(Root, f.Path);
            var pathCrc = new Crc32();
            // The tag combines the content CRC, the size and a CRC of the lowercased path. Two
            // manifest files with the same content therefore get separate temp files, while the
            // same file keeps its name across runs.
            var keyBytes = Encoding.UTF8.GetBytes(f.Path.ToLowerInvariant());
            pathCrc.Update(keyBytes, 0, keyBytes.Length);
            string tag = Crc32.Hex(f.Crc) + "_" + f.Size + "_" + Crc32.Hex(pathCrc.Value);
            var part = Path.Combine(_dl, tag + ".gz.part");
            var stage = Path.Combine(_dl, tag + ".new");

            // The bytes already reported for this file. prog adds only the difference, so prog(0)
            // takes back the whole amount, for example -10 MB after a discarded 10 MB part.
            long counted = 0;
            Action<long> prog = cur =>
            {
                long d = cur - counted;
                counted = cur;
                Interlocked.Add(ref BytesDone, d);
                Gate(ct);
            };

            string kind = "net";
            for (int attempt = 0; attempt < 5; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Starts at the first mirror with fewer than three network failures and moves one
                // step per attempt. With 3 mirrors and mirror 1 healthy first, attempts use
                // mirrors 1, 2, 0, 1 and 2.
                int mi = (FirstHealthyMirror() + attempt) % mirrors.Count;
                string m = mirrors[mi];
                // Snapshot of the pause epoch, compared after a failure to see whether a pause
                // happened during the attempt.
                int epoch = _pauseEpoch;
                try
                {
                    CurrentFile = f.Path;
                    string url = Urls.FileUrl(m, f);
                    // An empty file is staged without any network request.
                    if (f.Size == 0)
                        File.WriteAllBytes(stage, new byte[0]);
                    else if (f.Packed <= SmallFile)
                    {
                        Log.Debug("GET " + url);
                        // The response is capped at Packed bytes and must match it exactly before
                        // it is unpacked.
                        var data = Net.GetBytes(url, ct, f.Packed, false, prog);
                        if (data.Length != f.Packed)
                            throw new InvalidDataException("size " + data.Length + " != " + f.Packed);
                        using (var ms = new MemoryStream(data))
                            Unpack(ms, stage, f, ct);
                    }
                    else
                    {
                        bool segmented = f.Packed >= BigFile && attempt < 2;
                        // A non-segmented attempt cannot continue from segmented state. Leftover
                        // .seg data, or the switch at attempt 2 for big files, discards the part
                        // and takes back its progress.
                        if (!segmented && (File.Exists(part + ".seg") || (f.Packed >= BigFile && attempt == 2)))
                        {
                            TryDelete(part);
                            TryDelete(part + ".seg");
                            prog(0);
                        }
                        Log.Debug("GET " + url + (segmented ? " x" + Segments : ""));
                        if (segmented)
                            Net.DownloadSegmented(url, part, f.Packed, Segments, ct, prog);
                        else
                            Net.Download(url, part, f.Packed, ct, prog);
                        using (var src = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                            Unpack(src, stage, f, ct);
                    }
                    // Unpack has already verified the content, so the cache can record the
                    // installed file with the manifest CRC without hashing it again.
                    Install(stage, target);
                    TryDelete(part);
                    var fi = new FileInfo(target);
                    _cache.Set(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, f.Crc);
                    _installed.Enqueue(f);
                    // A success clears that mirror's count, so the count only tracks failures in a
                    // row.
                    Interlocked.Exchange(ref _mirrorFails[mi], 0);
                    Interlocked.Increment(ref FilesDone);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failure caused by cancelling is raised as a cancel, not counted as a file
                    // failure.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                    // An attempt cut short by a pause is retried without using up an attempt;
                    // attempt-- cancels the loop's increment. Data errors still count, because a
                    // pause does not cause them.
                    if (epoch != _pauseEpoch && !(ex is InvalidDataException))
                    {
                        Log.Debug("Attempt interrupted by pause, not counted: " + f.Path);
                        TryDelete(stage);
                        attempt--;
                        continue;
                    }
                    kind = Classify(ex);
                    // Only network-type failures mark a mirror unhealthy.
                    if (kind == "net") Interlocked.Increment(ref _mirrorFails[mi]);
                    Log.Write("File attempt failed " + f.Path + " attempt=" + (attempt + 1) + " kind=" + kind + " mirror=" + m + ": " + ex.Message);
                    // Corrupt data makes the partial download worthless, so it is deleted and its
                    // progress taken back.
                    if (kind == "corrupt")
                    {
                        TryDelete(part);
                        TryDelete(part + ".seg");
                        prog(0);
                    }
                    TryDelete(stage);
                    // Unsafe paths and full disks are not retried, and antivirus blocks are
                    // retried once.
                    if (kind == "unsafe" || kind == "disk" || (kind == "av" && attempt >= 1))
                        break;
                    // Waits 1.5 s for a busy file, otherwise 700 ms times the attempt number (700,
                    // 1400, 2100 ms). A cancel ends the wait early.
                    ct.WaitHandle.WaitOne(kind == "busy" ? 1500 : 700 * (attempt + 1));
                }
            }
            Interlocked.Increment(ref FilesFailed);
            // The unreported rest of the file is added so overall progress still reaches
            // BytesTotal. For example, Packed 5 MB with 2 MB counted adds 3 MB.
            Interlocked.Add(ref BytesDone, f.Packed - counted);
            // The "net" kind has no counter of its own, so RunCore falls back to "Err_Download"
            // for it.
            switch (kind)
            {
                case "busy": Interlocked.Increment(ref _failBusy); break;
                case "access": Interlocked.Increment(ref _failAccess); break;
                case "disk": Interlocked.Increment(ref _failDisk); break;
                case "corrupt": Interlocked.Increment(ref _failCorrupt); break;
                case "unsafe": Interlocked.Increment(ref _failUnsafe); break;
                case "av": Interlocked.Increment(ref _failAv); _avFiles.Enqueue(f.Path); break;
            }
        }

        /// <summary>
        /// After a 1.5 s wait that a cancel cuts short, each installed file must still exist, have
        /// the manifest size and be openable. Any file that fails this is counted as an antivirus
        /// failure.
        /// </summary>
        void VerifyInstalled(CancellationToken ct)
        {
            if (_installed.IsEmpty) return;
            ct.WaitHandle.WaitOne(1500);
            foreach (var f in _installed)
            {
                var full = PathSafety.Resolve(Root, f.Path);
                bool ok;
                try
                {
                    var fi = new FileInfo(full);
                    ok = fi.Exists && fi.Length == f.Size;
                    if (ok)
                        using (File.Open(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { }
                }
                catch (Exception ex) { ok = false; Log.Write("Verify open failed " + f.Path + ": " + ex.Message); }
                if (!ok)
                {
                    Interlocked.Increment(ref FilesFailed);
                    Interlocked.Increment(ref _failAv);
                    _avFiles.Enqueue(f.Path);
                    Log.Write("File removed or blocked right after install (antivirus?): " + f.Path);
                }
            }
        }

        int[] _mirrorFails;

        /// <summary>
        /// Returns the first mirror with fewer than three network failures in a row, or 0 when
        /// every mirror has reached three.
        /// </summary>
        int FirstHealthyMirror()
        {
            for (int i = 0; i < _mirrorFails.Length; i++)
                if (Volatile.Read(ref _mirrorFails[i]) < 3) return i;
            return 0;
        }

        /// <summary>
        /// Exception types are tested first. Then the Win32 code is taken from a Win32Exception, or
        /// from the low 16 bits of an IOException's HResult, which hold the same code. Anything
        /// unmatched, web errors included, counts as "net".
        /// </summary>
        static string Classify(Exception ex)
        {
            if (ex is InvalidDataException) return "corrupt";
            if (ex is UnsafePathException) return "unsafe";
            if (ex is UnauthorizedAccessException) return "access";
            int code = 0;
            var w32 = ex as Win32Exception;
            if (w32 != null) code = w32.NativeErrorCode;
            else if (ex is IOException) code = ex.HResult & 0xFFFF;
            if (code == 225 || code == 226) return "av";
            if (code == 32 || code == 33) return "busy";
            if (code == 5) return "access";
            if (code == 112 || code == 39) return "disk";
            return "net";
        }

        /// <summary>
        /// Inflates the gzip stream into dst and computes the CRC, plus SHA-256 when the manifest
        /// has one. The packed stream stays open for the caller. The buffer is min(1 MiB, max(8
        /// KiB, Size + 1)): 8192 bytes for a 100-byte file, 1 MiB for a 5 MiB one.
        /// </summary>
        static void Unpack(Stream packed, string dst, FileEntry f, CancellationToken ct)
        {
            var crc = new Crc32();
            long wrote = 0;
            var buf = new byte[(int)Math.Min(1 << 20, Math.Max(8192, f.Size + 1))];
            using (var sha = f.Sha256 != null ? new SHA256Cng() : null)
            {
                using (var gz = new GZipStream(packed, CompressionMode.Decompress, true))
                using (var outFile = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        wrote += n;
                        // The check runs on every chunk, so too much output is caught before it
                        // grows far past the manifest size.
                        if (wrote > f.Size) throw new InvalidDataException("unpacked size exceeds manifest");
                        crc.Update(buf, 0, n);
                        if (sha != null) sha.TransformBlock(buf, 0, n, null, 0);
                        outFile.Write(buf, 0, n);
                    }
                }
                // The size and CRC are checked only after the output file is closed.
                if (wrote != f.Size || crc.Value != f.Crc)
                    throw new InvalidDataException("crc mismatch: got " + Crc32.Hex(crc.Value) + "/" + wrote + " expected " + Crc32.Hex(f.Crc) + "/" + f.Size);
                if (sha != null)
                {
                    sha.TransformFinalBlock(buf, 0, 0);
                    string got = Util.ToHex(sha.Hash);
                    if (got != f.Sha256) throw new InvalidDataException("sha256 mismatch: got " + got.Substring(0, 12) + " expected " + f.Sha256.Substring(0, 12));
                }
            }
        }

        /// <summary>
        /// Parent directories are checked and created, a target that is a reparse point is refused,
        /// and a read-only target is made writable. Native.MoveReplace then puts the staged file in
        /// place.
        /// </summary>
        void Install(string src, string target)
        {
            EnsureSafeDirs(Path.GetDirectoryName(target), true);
            if (File.Exists(target))
            {
                var attr = File.GetAttributes(target);
                if ((attr & FileAttributes.ReparsePoint) != 0) throw new UnsafePathException(target);
                if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, attr & ~FileAttributes.ReadOnly);
            }
            Native.MoveReplace(src, target);
        }

        /// <summary>
        /// Walks from Root down through each path component. An existing component must not be a
        /// reparse point; a missing one is created when create is true. Otherwise the walk stops
        /// without caching dir, since nothing below it exists.
        /// </summary>
        void EnsureSafeDirs(string dir, bool create)
        {
            lock (_safeDirs)
            {
                if (_safeDirs.Contains(dir)) return;
                // The part after Root and its separator. When dir is Root itself, this is empty
                // and nothing is walked.
                var rel = dir.Length > Root.Length ? dir.Substring(Root.Length + 1) : "";
                var cur = Root;
                foreach (var part in rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    cur = Path.Combine(cur, part);
                    if (_safeDirs.Contains(cur)) continue;
                    var di = new DirectoryInfo(cur);
                    if (di.Exists)
                    {
                        if ((di.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnsafePathException(cur);
                    }
                    else if (create) di.Create();
                    else return;
                    _safeDirs.Add(cur);
                }
                _safeDirs.Add(dir);
            }
        }

        /// <summary>
        /// Everything under _tmp belongs to the updater. Directly in Root, so do the executable,
        /// its .old copy, the settings file and any file whose name starts with the log name.
        /// </summary>
        bool IsOwnFile(string full)
        {
            var name = Path.GetFileName(full);
            var dir = Path.GetDirectoryName(full);
            if (full.StartsWith(_tmp + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals(dir, Root, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(full, _exePath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(full, _exePath + ".old", StringComparison.OrdinalIgnoreCase)
                || name.Equals(Names.SettingsFile, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(Names.LogFile, StringComparison.OrdinalIgnoreCase);
        }

        bool FolderLooksEmpty()
        {
            // An error while listing counts as not empty, so the player is asked before a fresh
            // install.
            try { foreach (var p in Directory.EnumerateFileSystemEntries(Root)) if (!IsOwnFile(p) && !string.Equals(p, _tmp, StringComparison.OrdinalIgnoreCase)) return false; }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// A process with the game's name is not enough on its own. The executable in this folder
        /// must be locked, or, when that cannot be decided, a matching process must have been
        /// started from inside Root.
        /// </summary>
        public bool IsGameRunning()
        {
            var name = Path.GetFileNameWithoutExtension(GameExePath);
            var procs = Process.GetProcessesByName(name);
            try
            {
                if (procs.Length == 0) return false;
                bool? inUse = ExeInUse(GameExePath);
                if (inUse == true) Log.Write("Game is running from this folder: " + GameExePath);
                // A definite answer from the file test is final; only null falls through to the
                // module paths.
                if (inUse.HasValue) return inUse.Value;
                foreach (var p in procs)
                {
                    string path;
                    try { path = p.MainModule.FileName; }
                    catch { path = null; }
                    if (path != null && path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("Game is running pid=" + p.Id + " path=" + path);
                        return true;
                    }
                }
                return false;
            }
            finally { foreach (var p in procs) p.Dispose(); }
        }

        /// <summary>
        /// Opens the file for writing while allowing others to read, write and delete. A sharing
        /// violation means the program is running, and a missing file means it is not. Any other
        /// error returns null, meaning it could not be decided.
        /// </summary>
        static bool? ExeInUse(string exe)
        {
            if (!File.Exists(exe)) return false;
            try
            {
                using (new FileStream(exe, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete)) { }
                return false;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32) { return true; }
            catch { return null; }
        }

        /// <summary>
        /// Requires 64 MiB, plus each file's growth over its current size, plus Size + Packed for
        /// the largest files, one per download thread. For example, two needed files of 10 MiB
        /// each, one with 4 MiB on disk and one missing, each 3 MiB packed, with 4 threads: 64 + 6
        /// + 10 + 13 + 13 = 106 MiB.
        /// </summary>
        void CheckDiskSpace(List<FileEntry> need)
        {
            try
            {
                long required = 64L << 20;
                foreach (var f in need)
                {
                    var existing = new FileInfo(PathSafety.Resolve(Root, f.Path));
                    required += Math.Max(0, f.Size - (existing.Exists ? existing.Length : 0));
                }
                required += need.OrderByDescending(f => f.Size + f.Packed).Take(_settings.Threads).Sum(f => f.Size + f.Packed);
                var di = new DriveInfo(Path.GetPathRoot(Root));
                if (di.AvailableFreeSpace < required)
                    throw new UpdateException("Err_Disk", L.Bytes(required - di.AvailableFreeSpace));
            }
            catch (UpdateException) { throw; }
            catch (Exception ex) { Log.Write("Disk space check skipped: " + ex.Message); }
        }

        /// <summary>
        /// Leftover .new files and anything in _dl older than seven days are deleted, while recent
        /// .part files stay for their tag to reuse.
        /// </summary>
        void CleanupStale()
        {
            try
            {
                foreach (var f in Directory.GetFiles(_dl))
                    if (f.EndsWith(".new") || File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7))
                        TryDelete(f);
            }
            catch { }
        }

        /// <summary>
        /// Removes staged .new files and the whole self-update folder; errors are ignored.
        /// </summary>
        void CleanupDownloads()
        {
            try { foreach (var f in Directory.GetFiles(_dl, "*.new")) TryDelete(f); } catch { }
            try { var self = Path.Combine(_tmp, "self"); if (Directory.Exists(self)) Directory.Delete(self, true); } catch { }
        }

        /// <summary>
        /// A missing file or a failed delete is silently ignored.
        /// </summary>
        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }
}
