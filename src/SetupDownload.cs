/*
 * Downloads one payload file from a single fixed HTTPS origin into a cache directory, resuming a
 * partial file when possible, and accepts it only when its length and SHA-256 match the
 * command-line values. Main calls Run, which validates the arguments and takes a per-payload lock
 * file. It then reuses a verified cached copy or checks disk space, and retries OneTransfer with
 * backoff. Every status, progress and error line goes through Emit to standard output and to a log
 * in the cache directory. A cancel file next to the payload is polled between reads and during
 * waits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class SetupDownload
{
    /// <summary>
    /// Taken by Emit so that a console line and its log line are written as one unit.
    /// </summary>
    private static readonly object Sync = new object();
    /// <summary>
    /// Both paths are assigned by Run once the cache directory and payload stem are known.
    /// </summary>
    private static string CancelPath;
    private static string LogPath;

    /// <summary>
    /// Flushes after each line so a process reading the pipe sees it at once. Log failures are
    /// swallowed so logging never stops a download; if Run fails before LogPath is set, the append
    /// throws and only the console line remains.
    /// </summary>
    private static void Emit(string s)
    {
        lock (Sync)
        {
            Console.WriteLine(s);
            Console.Out.Flush();
            try
            {
                File.AppendAllText(LogPath, DateTime.UtcNow.ToString("o") + " " + s + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Another process requests cancellation by creating the file. The exception passes through
    /// Run's retry handler unchanged, so Main reports CANCELLED.
    /// </summary>
    private static void CheckCancel()
    {
        if (File.Exists(CancelPath))
        {
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Feeds the file to SHA-256 in 1 MiB blocks and returns lowercase hex without separators, the
    /// same form Run normalizes the expected digest to.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] buffer = new byte[1024 * 1024];
            long done = 0;
            Stopwatch timer = Stopwatch.StartNew();
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                CheckCancel();
                sha.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                if (timer.ElapsedMilliseconds >= 300)
                {
                    // Progress is in hundredths of a percent: 50 MB of 200 MB gives 2500. Math.Max
                    // avoids dividing by zero on an empty file.
                    Emit("PROGRESS|verify|" + (done * 10000L / Math.Max(1L, stream.Length)));
                    timer.Restart();
                }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Renames rather than deletes, with a random suffix so repeated quarantines never collide;
    /// afterwards the next transfer starts from zero.
    /// </summary>
    private static void Quarantine(string path)
    {
        if (File.Exists(path))
        {
            File.Move(path, path + ".invalid-" + Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Uri.Scheme is lowercase, so the exact comparison is enough; the host is compared
    /// case-insensitively.
    /// </summary>
    private static bool Allowed(Uri u)
    {
        return u.Scheme == "https" && u.Host.Equals("payload-origin.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resumes from the current length of the part file. An oversized part is quarantined, and a
    /// part already at full size returns without a request, leaving verification to Run.
    /// </summary>
    private static void OneTransfer(Uri uri, string part, long size)
    {
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (offset > size)
        {
            Quarantine(part);
            offset = 0;
        }
        if (offset == size)
        {
            return;
        }

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
        // Without redirects, a 3xx status reaches the final else branch below and fails the
        // attempt, so data only comes from the approved origin.
        req.AllowAutoRedirect = false;
        req.Timeout = 20000;
        req.ReadWriteTimeout = 20000;
        req.AutomaticDecompression = DecompressionMethods.None;
        req.UserAgent = "WolfRoyale-Setup/1.0.329";
        // Identity encoding keeps received byte counts equal to file bytes, which the size checks
        // rely on.
        req.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
        req.Proxy = WebRequest.DefaultWebProxy;
        if (req.Proxy != null)
        {
            req.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        if (offset > 0)
        {
            // Requests from offset to the end: offset 1000 of size 5000 expects the header "bytes
            // 1000-4999/5000".
            req.AddRange(offset);
        }

        HttpWebResponse resp;
        try
        {
            resp = (HttpWebResponse)req.GetResponse();
        }
        catch (WebException ex)
        {
            // An error status still carries a response; it is closed so its connection is released
            // before the next attempt.
            if (ex.Response != null)
            {
                ex.Response.Close();
            }
            throw;
        }
        using (resp)
        {
            int code = (int)resp.StatusCode;
            if (code == 206)
            {
                string contentRange = resp.Headers["Content-Range"];
                if (contentRange != "bytes " + offset + "-" + (size - 1L) + "/" + size)
                {
                    throw new InvalidDataException("Unexpected Content-Range.");
                }
            }
            else if (code == 200)
            {
                // Old servers do not understand ranges. Restart cleanly; response
                // length is checked before every write.
                if (offset > 0)
                {
                    Emit("STATUS|restart-no-range");
                    offset = 0;
                }
            }
            else
            {
                throw new InvalidDataException("HTTP " + code);
            }

            // ContentLength is -1 when the header is absent; the check is then skipped and the
            // per-read limit below still bounds the file. After a 200 reset, the full size is
            // expected.
            if (resp.ContentLength >= 0 && resp.ContentLength != size - offset)
            {
                throw new InvalidDataException("Unexpected Content-Length.");
            }

            Emit("STATUS|download-offset|" + offset);
            // Offset 0 truncates any stale part; otherwise bytes are appended after the existing
            // ones.
            using (FileStream output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read))
            using (Stream input = resp.GetResponseStream())
            {
                byte[] buffer = new byte[256 * 1024];
                long done = offset;
                Stopwatch timer = Stopwatch.StartNew();
                Emit("PROGRESS|download|" + (done * 10000L / size));
                int read;
                while (true)
                {
                    CheckCancel();
                    read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    // Checked before writing, so the part file never grows past the pinned size.
                    if (done + read > size)
                    {
                        throw new InvalidDataException("Response exceeded pinned payload size.");
                    }
                    output.Write(buffer, 0, read);
                    done += read;
                    if (timer.ElapsedMilliseconds >= 300)
                    {
                        Emit("PROGRESS|download|" + (done * 10000L / size));
                        timer.Restart();
                    }
                }
                // Flushed to disk before the length check. A short file is kept so the next
                // attempt can resume from it.
                output.Flush(true);
                if (done != size)
                {
                    throw new IOException("Download ended early.");
                }
            }
        }
    }

    /// <summary>
    /// Expects origin URL, cache directory, SHA-256 hex, payload size and extra space needed;
    /// returns 2 for bad arguments.
    /// </summary>
    private static int Run(string[] args)
    {
        if (args.Length != 5)
        {
            return 2;
        }
        Uri uri = new Uri(args[0]);
        if (!Allowed(uri))
        {
            throw new InvalidDataException("Unapproved download origin.");
        }
        string sha = args[2].ToLowerInvariant();
        long size, space;
        // NumberStyles.None accepts only plain digits, with no sign, spaces or separators.
        if (sha.Length != 64 || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")
            || !long.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size <= 0
            || !long.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out space) || space < 0)
        {
            return 2;
        }
        string dir = Path.GetFullPath(args[1]);

        Directory.CreateDirectory(dir);
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Cache must be a normal directory.");
        }
        // Sixteen hex characters of the digest give each payload its own zip, part, lock and
        // cancel names.
        string stem = "payload-" + sha.Substring(0, 16);
        string payload = Path.Combine(dir, stem + ".zip");
        string part = payload + ".part";
        CancelPath = Path.Combine(dir, stem + ".cancel");
        LogPath = Path.Combine(dir, "download.log");
        // FileShare.None makes a second run for the same payload fail to open the lock, ending in
        // ERROR with code 10; the lock is held until Run returns.
        using (FileStream guard = new FileStream(Path.Combine(dir, stem + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            CheckCancel();
            if (File.Exists(payload))
            {
                if (new FileInfo(payload).Length == size && Hash(payload) == sha)
                {
                    Emit("READY|cached");
                    return 0;
                }
                Emit("STATUS|invalid-cache");
                Quarantine(payload);
            }
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(dir));
            long alreadyHave = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Example: size 500 MB, part 200 MB and space 1 GB need 300 MB + 1 GB + 64 MB free.
            if (drive.AvailableFreeSpace < Math.Max(0L, size - alreadyHave) + space + 64L * 1024L * 1024L)
            {
                throw new IOException("Insufficient disk space for download and extraction.");
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 4;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                CheckCancel();
                try
                {
                    OneTransfer(uri, part, size);
                    Emit("STATUS|verify");
                    // A bad hash quarantines the part so the retry downloads from zero instead of
                    // resuming corrupt data.
                    if (Hash(part) != sha)
                    {
                        Quarantine(part);
                        throw new InvalidDataException("SHA-256 mismatch.");
                    }
                    File.Move(part, payload);
                    Emit("PROGRESS|download|10000");
                    Emit("READY|verified");
                    return 0;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Line breaks in the message are replaced so each report stays one line for a
                    // line-based reader.
                    Emit("RETRY|" + (attempt + 1) + "|" + ex.GetType().Name + "|" + ex.Message.Replace("\r", " ").Replace("\n", " "));
                    if (attempt == 4)
                    {
                        throw;
                    }
                    // Waits 1, 2, 4 and 8 seconds after attempts 1 to 4, sleeping in 100 ms slices
                    // so cancellation is seen quickly.
                    int wait = Math.Min(8000, 1000 * (1 << attempt));
                    for (int slept = 0; slept < wait; slept += 100)
                    {
                        CheckCancel();
                        Thread.Sleep(100);
                    }
                }
            }
        }
        return 3;
    }

    /// <summary>
    /// Exit codes: 1223 for cancellation, 10 for any other failure, otherwise Run's result.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (OperationCanceledException)
        {
            Emit("CANCELLED|partial-kept");
            return 1223;
        }
        catch (Exception ex)
        {
            Emit("ERROR|" + ex.GetType().Name + "|" + ex.Message.Replace("\r", " ").Replace("\n", " "));
            return 10;
        }
    }
}
