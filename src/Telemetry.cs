/*
 * Sends anonymous usage events as single-line JSON objects to a stats URL from the cached config,
 * and keeps a local JSON-lines queue for events not yet delivered. Init must run first, because
 * Send, SendNow and Enqueue do nothing while no installation id is set. Send posts on a background
 * thread, which may drain the queue first. Enqueue only appends to the queue, and SendNow posts
 * synchronously without using it. Flush waits for pending sends and then moves the unfinished ones
 * into the queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace L2Update
{
    // Anonymous launcher statistics: random installation UUID, no PII.
    internal static class Telemetry
    {
        public static string Url;   // empty = telemetry disabled
        private static readonly object Sync = new object();
        /// <summary>
        /// Events handed to Send whose background delivery has not finished; Flush polls it, and
        /// Deliver removes each event when its post completes.
        /// </summary>
        private static readonly List<string> Inflight = new List<string>();
        private static string _queuePath;
        /// <summary>
        /// True while one Deliver call is draining the queue, so concurrent deliveries post only
        /// their own event.
        /// </summary>
        private static bool _draining;
        public static bool Enabled = true;
        private static string _installId;

        public static void Init(string root, Settings s)
        {
            _queuePath = Path.Combine(root, Names.TempDir, "telemetry.jsonl");
            if (string.IsNullOrEmpty(s.InstallId)) { s.InstallId = Guid.NewGuid().ToString("N"); s.Save(); }
            _installId = s.InstallId;
            Enabled = s.SendStats;
            var cfg = UpdateEngine.CachedConfig(root);
            if (cfg != null && cfg.Launcher != null) Url = cfg.Launcher.StatsUrl;
        }

        // Short reference code; no PII.
        public static string NewRef()
        {
            const string A = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] b = Guid.NewGuid().ToByteArray();
            var sb = new StringBuilder("E-");
            // Each of the first six GUID bytes picks one of the 32 characters by remainder; for
            // example, byte 200 gives 200 % 32 = 8, the character 'J'.
            for (int i = 0; i < 6; i++) sb.Append(A[b[i] % A.Length]);
            return sb.ToString();
        }

        public static void Send(string ev, params object[] fields)
        {
            if (!Enabled || string.IsNullOrEmpty(Url) || _installId == null) return;
            string json = Build(ev, fields);
            string url = Url;
            lock (Sync) Inflight.Add(json);
            new Thread(() => Deliver(url, json)) { IsBackground = true, Name = "telemetry" }.Start();
        }

        // Waits for the send to complete (at the end of the process — events will not be lost)
        public static void Flush(int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                lock (Sync) { if (Inflight.Count == 0) return; }
                Thread.Sleep(50);
            }
            lock (Sync)
            {
                try
                {
                    // After the timeout, events still in flight are merged into the queue file,
                    // skipping those already in it, so a later Deliver can resend them.
                    List<string> rest = ReadQueue();
                    rest.AddRange(Inflight.Where(j => !rest.Contains(j)));
                    WriteQueue(rest);
                }
                catch { }
                Inflight.Clear();
            }
        }

        // Immediate synchronous send
        public static bool SendNow(string ev, params object[] fields)
        {
            if (string.IsNullOrEmpty(Url) || _installId == null) return false;
            bool reject;
            // SendNow ignores Enabled and neither queues nor retries a failed event; the result is
            // only whether the POST got a status below 300.
            return Post(Url, Build(ev, fields), out reject);
        }

        // Puts the event in the local queue (delivered with the next send)
        public static void Enqueue(string ev, params object[] fields)
        {
            if (!Enabled || _installId == null) return;
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_queuePath));
                    File.AppendAllLines(_queuePath, new[] { Build(ev, fields) }, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        private static string Build(string ev, object[] fields)
        {
            var sb = new StringBuilder("{");
            Add(sb, "id", _installId);
            Add(sb, "eid", Guid.NewGuid().ToString("N").Substring(0, 16));  // for deduplication
            Add(sb, "ev", ev);
            Add(sb, "v", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Add(sb, "t", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            Add(sb, "lang", L.Code);
            // Fields are read as alternating key/value pairs: ("code", 3, "ok", true) adds
            // "code":3,"ok":true. An odd trailing item is ignored, and Add drops null values.
            for (int i = 0; i + 1 < fields.Length; i += 2) Add(sb, (string)fields[i], fields[i + 1]);
            // Every Add leaves a trailing comma, and eid is never null, so there is always a comma
            // to remove before closing the object.
            sb.Length--; // comma
            sb.Append('}');
            return sb.ToString();
        }

        // Normalize paths in the included log (without the username)
        public static string Scrub(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            try
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // A profile path of three characters or fewer, such as a bare drive root, is not
                // replaced.
                if (p.Length > 3) s = Regex.Replace(s, Regex.Escape(p), "%USERPROFILE%", RegexOptions.IgnoreCase);
                string user = Environment.UserName;
                if (user.Length > 2)
                    s = Regex.Replace(s, @"(?<=\\Users\\)" + Regex.Escape(user) + @"(?=\\)", "%USERNAME%", RegexOptions.IgnoreCase);
            }
            catch { }
            return s;
        }

        // Background delivery: queue → server → (success) delete from queue. Only one drain at a time.
        private static void Deliver(string url, string json)
        {
            List<string> fromQueue;
            bool drainer;
            // Only the first concurrent Deliver reads and drains the queue; the others go straight
            // to posting their own event.
            lock (Sync) { drainer = !_draining; if (drainer) _draining = true; fromQueue = drainer ? ReadQueue() : new List<string>(); }
            var delivered = new HashSet<string>();
            bool allOk = true;
            bool currentOk = false;
            try
            {
                bool rejected;
                foreach (string q in fromQueue)
                {
                    // A 4xx rejection counts as delivered and is dropped from the queue. The first
                    // network or server failure stops draining and also skips posting the current
                    // event.
                    if (Post(url, q, out rejected) || rejected) { delivered.Add(q); }
                    else { allOk = false; break; }   // network down — stop
                }
                currentOk = allOk && (Post(url, json, out rejected) || rejected);
            }
            finally
            {
                lock (Sync)
                {
                    if (drainer) _draining = false;
                    try
                    {
                        bool own = Inflight.Remove(json);
                        // The queue is re-read rather than rebuilt from fromQueue, so lines
                        // appended by Enqueue or Flush during the posts survive; only lines that
                        // were delivered are removed.
                        List<string> latest = ReadQueue();   // events that added while draining remain
                        List<string> keep = latest.Where(l => !delivered.Contains(l)).ToList();
                        // A failed current event is re-queued only if this thread still found it
                        // in Inflight; if Flush had already cleared it, Flush wrote it to the
                        // queue itself.
                        if (!currentOk && own) keep.Add(json);
                        if (delivered.Count > 0 || (!currentOk && own)) WriteQueue(keep);
                    }
                    catch { }
                }
            }
        }

        private static List<string> ReadQueue()
        {
            try { return File.Exists(_queuePath) ? File.ReadAllLines(_queuePath, Encoding.UTF8).Where(l => l.Length > 2).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        private static void WriteQueue(List<string> items)
        {
            if (items.Count == 0) { if (File.Exists(_queuePath)) File.Delete(_queuePath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_queuePath));
            var tail = items.Skip(Math.Max(0, items.Count - 50));   // limit queue size
            Util.WriteAtomic(_queuePath, new UTF8Encoding(false).GetBytes(string.Join("\r\n", tail) + "\r\n"));
        }

        private static bool Post(string url, string json, out bool rejected)
        {
            rejected = false;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = Net.UserAgent;
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode < 300;
            }
            catch (WebException we)
            {
                var resp = we.Response as HttpWebResponse;
                if (resp != null)
                {
                    int sc = (int)resp.StatusCode;
                    resp.Close();
                    // 4xx means the server refused this event, except 408 (request timeout) and
                    // 429 (too many requests), which stay retryable like 5xx and connection
                    // errors.
                    rejected = sc >= 400 && sc < 500 && sc != 408 && sc != 429;
                }
                Log.Debug("Telemetry post failed: " + we.Message);
                return false;
            }
            catch (Exception e)
            {
                Log.Debug("Telemetry post failed: " + e.Message);
                return false;
            }
        }

        private static void Add(StringBuilder sb, string key, object value)
        {
            if (value == null) return;
            sb.Append('"').Append(key).Append("\":");
            // Numbers are written unquoted with invariant culture, bools as JSON true/false, and
            // anything else is converted to a string and escaped.
            if (value is int || value is long || value is double)
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is bool) sb.Append((bool)value ? "true" : "false");
            else Str(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
            sb.Append(',');
        }

        private static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        /// <summary>The tail of the updater.log file for the feedback form (limited in size).</summary>
        public static string LogTail(int lines)
        {
            try
            {
                if (Log.FilePath == null || !File.Exists(Log.FilePath)) return "";
                using (var fs = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string[] all = sr.ReadToEnd().Split('\n');
                    // A trailing newline leaves an empty last element after the split, so the text
                    // usually covers one log line fewer than requested.
                    string tail = string.Join("\n", all.Skip(Math.Max(0, all.Length - lines))).Trim();
                    // Anything beyond 120000 characters is cut from the start, keeping the most
                    // recent text.
                    return tail.Length > 120000 ? tail.Substring(tail.Length - 120000) : tail;
                }
            }
            catch { return ""; }
        }
    }
}
