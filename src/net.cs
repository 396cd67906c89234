/*
 * Downloads over HttpWebRequest with cancellation, size limits and resume. Init sets process-wide
 * ServicePointManager options that the other methods rely on, and every request is built by
 * Create. Each method registers req.Abort on its token and turns the exceptions an abort causes
 * into OperationCanceledException. GetBytes buffers a capped response in memory. Download resumes
 * a single file through an HTTP Range, and Receive checks the server's Content-Range.
 * DownloadSegmented fetches parallel ranges into a preallocated file and records finished segments
 * in a ".seg" side file. Probe estimates throughput and returns -1 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace L2Update
{
    /// <summary>Networking: raw HttpWebRequest, resumable and segmented downloads, speed probe.</summary>
    internal static class Net
    {
        /// <summary>
        /// Carries the executing assembly's version in every request.
        /// </summary>
        public static readonly string UserAgent = "CyneTro/" + Assembly.GetExecutingAssembly().GetName().Version;

        public static void Init()
        {
            // The limit applies per host. DownloadSegmented sends all its ranged requests to one
            // host, so a lower limit would queue segments instead of running them in parallel.
            ServicePointManager.DefaultConnectionLimit = 48;   // parallel segments
            ServicePointManager.Expect100Continue = false;
            // |= adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// timeoutMs bounds the wait for a response, while each read or write on the stream has its
        /// own 30 s limit. Decompression is off, so counted bytes match the Range offsets and
        /// expected sizes the callers compare against.
        /// </summary>
        private static HttpWebRequest Create(string url, int timeoutMs, bool noCache)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 30000;
            req.AutomaticDecompression = DecompressionMethods.None;
            req.KeepAlive = true;
            if (noCache) req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return req;
        }

        /// <summary>Sends with timeout; maps abort/timeout to OperationCanceledException.</summary>
        private static HttpWebResponse Send(HttpWebRequest req, CancellationToken ct)
        {
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                // The status is stored in ex.Data because the response is closed here. Closing it
                // releases the connection, and Download then checks the status for 416.
                var resp = ex.Response as HttpWebResponse;
                if (resp != null) { ex.Data["status"] = (int)resp.StatusCode; resp.Close(); }
                // A cancelled token means the error came from req.Abort, so it is reported as
                // cancellation.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw;
            }
        }

        /// <summary>
        /// maxBytes is checked after each chunk, so up to one 64 KB buffer past the limit is held
        /// before the throw. progress receives the running total.
        /// </summary>
        public static byte[] GetBytes(string url, CancellationToken ct, long maxBytes, bool noCache, Action<long> progress = null)
        {
            var req = Create(url, 15000, noCache);
            // Cancelling aborts the request, which makes a blocked Read throw, and the catch maps
            // that to cancellation.
            using (ct.Register(req.Abort))
            using (var resp = Send(req, ct))
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[64 * 1024]; int n;
                try
                {
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        if (ms.Length > maxBytes) throw new InvalidDataException("response too large: " + url);
                        if (progress != null) progress(ms.Length);
                    }
                }
                catch (Exception) { if (ct.IsCancellationRequested) throw new OperationCanceledException(ct); throw; }
                return ms.ToArray();
            }
        }

        /// <summary>Downloads to path with an HTTP Range resume. progress gets cumulative bytes.</summary>
        public static void Download(string url, string path, long expected, CancellationToken ct, Action<long> progress)
        {
            // The length of a partial file is the resume offset.
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            // A file longer than expected cannot be a prefix of the download, so it is discarded.
            if (have > expected) { File.Delete(path); have = 0; }
            // Returns only for a nonzero expected size. With expected = 0, a request is still sent
            // and any body byte fails the size check in Receive.
            if (have == expected && expected > 0) { progress(have); return; }

            var req = Create(url, 20000, false);
            // Asks for bytes from have to the end.
            if (have > 0) req.AddRange(have);
            using (ct.Register(req.Abort))
            {
                HttpWebResponse resp;
                try { resp = Send(req, ct); }
                catch (WebException ex)
                {
                    // On 416 (range not satisfiable), the partial file is deleted and progress
                    // reset so the next attempt starts from zero. The exception is still rethrown.
                    if (ex.Data.Contains("status") && (int)ex.Data["status"] == 416) { File.Delete(path); progress(0); }
                    throw;
                }
                using (resp) Receive(resp, path, have, expected, ct, progress);
            }
        }

        private static void Receive(HttpWebResponse resp, string path, long have, long expected, CancellationToken ct, Action<long> progress)
        {
            // For "bytes 1000-4999/5000", sp = 5 and dash = 10, giving start = 1000, which must
            // equal have. On a mismatch or a parse failure (start stays -1), the file is deleted
            // and progress reset.
            bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
            if (have > 0 && partial)
            {
                // verify the server really honoured Range: "bytes <start>-<end>/<total>"
                var cr = resp.Headers["Content-Range"] ?? "";
                long start = -1;
                int sp = cr.IndexOf(' '), dash = cr.IndexOf('-');
                if (sp > 0 && dash > sp) long.TryParse(cr.Substring(sp + 1, dash - sp - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out start);
                if (start != have) { File.Delete(path); progress(0); throw new IOException("invalid Content-Range: " + cr); }
            }
            else if (have > 0) have = 0;   // server returned whole file after a Range/416 miss

            // Reports the resumed offset, or 0 after the reset above, before any bytes arrive.
            progress(have);
            long total = have;
            // Append continues a verified partial file, while Create truncates for a full
            // response.
            using (var fs = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (var stream = resp.GetResponseStream())
            {
                var buf = new byte[1 << 16]; int n;
                try
                {
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        fs.Write(buf, 0, n);
                        total += n;
                        // The download is capped at expected bytes even if the server sends more.
                        if (total > expected) throw new InvalidDataException("download larger than expected");
                        progress(total);
                    }
                }
                catch (IOException) { if (ct.IsCancellationRequested) throw new OperationCanceledException(ct); throw; }
                catch (WebException) { if (ct.IsCancellationRequested) throw new OperationCanceledException(ct); throw; }
            }
            // A short body throws but leaves the file, so the next Download resumes from its
            // length.
            if (total != expected) throw new IOException("incomplete download " + total + "/" + expected);
        }

        /// <summary>
        /// Segmented download into a preallocated file. Each completed segment is recorded in a side file so a
        /// restart can resume per-segment.
        /// </summary>
        public static void DownloadSegmented(string url, string path, long size, int segments, CancellationToken ct, Action<long> progress)
        {
            // Each line of this side file is the index of one finished segment.
            string segFile = path + ".seg";
            bool[] done = new bool[segments];
            // Resumes only if the target already has the exact size and the side file exists.
            // Otherwise the side file is deleted and the target is recreated and preallocated with
            // SetLength.
            if (File.Exists(path) && new FileInfo(path).Length == size && File.Exists(segFile))
            {
                foreach (var line in File.ReadAllLines(segFile))
                {
                    // Unparsable or out-of-range lines are ignored, and repeated indexes are
                    // harmless.
                    int k; if (int.TryParse(line, out k) && k >= 0 && k < segments) done[k] = true;
                }
            }
            else
            {
                if (File.Exists(segFile)) File.Delete(segFile);
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) fs.SetLength(size);
            }

            // Ceiling division: size 10 with 3 segments gives segLen 4, so the ranges are 0-3, 4-7
            // and 8-9.
            long segLen = (size + segments - 1) / segments;
            long[] got = new long[segments];       // bytes written per segment
            object sync = new object();
            // Finished segments count as fully written. Segment 2 above counts min(10, 12) - 8 = 2
            // bytes.
            for (int i = 0; i < segments; i++) if (done[i]) got[i] = Math.Min(size, (i + 1) * segLen) - i * segLen;
            lock (sync) progress(got.Sum());

            var tasks = new List<Task>();
            // A failing segment cancels this source, and tok.Register then aborts every sibling's
            // request. Cancelling ct also cancels it.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);   // unwinds siblings when one fails
            var tok = linked.Token;
            for (int i = 0; i < segments; i++)
            {
                if (done[i]) continue;
                // k copies i for the closure. start and end are inclusive byte offsets.
                int k = i; long start = k * segLen, end = Math.Min(size, start + segLen) - 1;
                // LongRunning gives each blocking segment its own thread. CancellationToken.None
                // makes every task start, with cancellation handled inside it.
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var req = Create(url, 20000, false);
                        req.AddRange(start, end);
                        using (tok.Register(req.Abort))
                        using (var resp = Send(req, tok))
                        {
                            string cr = resp.Headers["Content-Range"] ?? "";
                            // Requires a 206 whose Content-Range begins at the requested start. A
                            // 200 carrying the whole file would otherwise be written at this
                            // segment's offset.
                            if (resp.StatusCode != HttpStatusCode.PartialContent || !cr.StartsWith("bytes " + start + "-"))
                                throw new IOException("server does not support ranges: " + (int)resp.StatusCode + " " + cr);
                            // FileShare.ReadWrite lets every segment hold the file open at once,
                            // each writing its own disjoint range.
                            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1 << 16))
                            using (var stream = resp.GetResponseStream())
                            {
                                fs.Position = start;
                                var buf = new byte[1 << 16]; int n;
                                try
                                {
                                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        tok.ThrowIfCancellationRequested();
                                        // Checked before writing, so a segment never spills into
                                        // the next segment's bytes.
                                        if (got[k] + n > end - start + 1) throw new InvalidDataException("segment larger than expected");
                                        fs.Write(buf, 0, n);
                                        // The lock keeps the sum consistent across tasks and
                                        // serialises progress calls.
                                        lock (sync) { got[k] += n; progress(got.Sum()); }
                                    }
                                }
                                catch (IOException) { if (tok.IsCancellationRequested) throw new OperationCanceledException(tok); throw; }
                                catch (WebException) { if (tok.IsCancellationRequested) throw new OperationCanceledException(tok); throw; }
                            }
                            // A short segment is not recorded, so a restart fetches it again.
                            if (got[k] != end - start + 1) throw new IOException("incomplete segment " + k);
                        }
                        // A segment is recorded only after it completes, and the lock serialises
                        // appends from concurrent tasks.
                        lock (sync) File.AppendAllText(segFile, k + Environment.NewLine);
                    }
                    catch { linked.Cancel(); throw; }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
            }
            try { Task.WaitAll(tasks.ToArray()); }
            catch (AggregateException ex)
            {
                // Caller cancellation takes precedence over any segment error.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                // Siblings fail with cancellation after linked.Cancel, so the first other
                // exception is the real cause.
                var inner = ex.Flatten().InnerExceptions.FirstOrDefault(x => !(x is OperationCanceledException)) ?? ex.InnerException;
                throw inner;   // first real failure, not a cancelled sibling
            }
            finally { linked.Dispose(); }
            // Reached only when every segment succeeded, so a leftover side file always marks an
            // unfinished download.
            File.Delete(segFile);
        }

        /// <summary>
        /// Bytes/s from a ranged read of up to the given number of bytes, bypassing caches.
        /// Returns -1 on failure or a short body.
        /// </summary>
        public static double Probe(string url, int bytes, int timeoutMs, CancellationToken ct)
        {
            // Every exception, cancellation included, is logged and returned as -1.
            try
            {
                var req = Create(url, timeoutMs, true);
                // The per-read limit is also tightened to timeoutMs.
                req.ReadWriteTimeout = timeoutMs;
                req.AddRange(0, bytes - 1);
                // The timer starts before the request is sent, so connection and first-byte
                // latency count toward the rate.
                var sw = Stopwatch.StartNew();
                long total = 0;
                using (ct.Register(req.Abort))
                using (var resp = Send(req, ct))
                using (var stream = resp.GetResponseStream())
                {
                    var buf = new byte[1 << 16];
                    int n;
                    // Stops once bytes have been counted, though the last read can add up to one
                    // buffer more.
                    while (total < bytes && (n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        if (sw.ElapsedMilliseconds > timeoutMs) break;   // count what we have
                    }
                }
                // A short total fails only when the stream ended early. Running out of time still
                // returns a rate from the bytes received.
                if (total < bytes && sw.ElapsedMilliseconds <= timeoutMs)
                {
                    // server returned a short body for the advertised range — not a clean measurement
                    Log.Write("Probe too short " + url + ": " + total + " bytes");
                    return -1;
                }
                // The 1 ms floor avoids dividing by zero. For example, 1,000,000 bytes in 0.5 s
                // gives 2,000,000 bytes/s.
                double secs = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                return total / secs;
            }
            catch (Exception ex) { Log.Write("Probe failed " + url + ": " + ex.Message); return -1; }
        }
    }
}
