/*
 * Runs the download helper end to end: each test writes a random payload into the served
 * directory, calls SetupDownload.Main with URL, cache directory, expected SHA-256, byte length and
 * a disk-space figure, then checks the exit code, the captured stdout lines and the files left in
 * the cache. Payload makes the file and its hash, Fetch turns that tuple into arguments, and Stem
 * and Invalid locate the cache files the helper is expected to name. Every test instance gets its
 * own cache path, so tests share only the served directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test runs the helper through its own Main against the stand-in origin (stubs/payload-origin).
public class SetupDownloadTests
{
    private const string Origin = "https://payload-origin.example/";
    /// <summary>
    /// Climbs four levels from the test output directory, so it depends on the build output staying
    /// that deep under the tests folder.
    /// </summary>
    private static readonly string Www = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/payload-origin/www");
    /// <summary>
    /// The directory is not created here; tests that pre-seed files create it, the others leave
    /// creation to the helper.
    /// </summary>
    private readonly string cache = Path.Combine(Path.GetTempPath(), "setup-download-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Random bytes give every payload a distinct hash, and the GUID name keeps concurrent payloads
    /// from overwriting each other.
    /// </summary>
    private static (string Name, byte[] Bytes, string Sha) Payload(int length)
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(length);
        string name = Guid.NewGuid().ToString("N") + ".zip";
        File.WriteAllBytes(Path.Combine(Www, name), bytes);
        // The hash is lowercase hex, the same form Fetch passes as the expected SHA-256.
        return (name, bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Console.Out is swapped only for the duration of Main and restored in finally, so an
    /// exception from Main still leaves later output going to the real console.
    /// </summary>
    private static (int Code, string Out) Run(params string[] args)
    {
        StringWriter writer = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(writer);
        try
        {
            return (SetupDownload.Main(args), writer.ToString());
        }
        finally
        {
            Console.SetOut(old);
        }
    }

    private (int Code, string Out) Fetch((string Name, byte[] Bytes, string Sha) p, string path = "", string space = "0")
    {
        return Run(Origin + path + p.Name, cache, p.Sha, p.Bytes.Length.ToString(), space);
    }

    private string Stem(string sha)
    {
        // Only the first 16 hex digits of the hash name the files; the tests append .zip,
        // .zip.part, .lock or .cancel to this stem.
        return Path.Combine(cache, "payload-" + sha.Substring(0, 16));
    }

    private int Invalid()
    {
        return Directory.GetFiles(cache, "*.invalid-*").Length;
    }

    [Fact]
    public void DownloadsAndVerifies()
    {
        var p = Payload(300000);
        var r = Fetch(p);
        Assert.Equal(0, r.Code);
        Assert.Contains("STATUS|download-offset|0", r.Out);
        // EndsWith rather than Contains proves READY is the final line of output.
        Assert.EndsWith("READY|verified" + Environment.NewLine, r.Out);
        Assert.Equal(p.Bytes, File.ReadAllBytes(Stem(p.Sha) + ".zip"));
        Assert.False(File.Exists(Stem(p.Sha) + ".zip.part"));
        Assert.Contains(" READY|verified", File.ReadAllText(Path.Combine(cache, "download.log")));
    }

    [Fact]
    public void UsesCacheAndSetsAsideWrongFile()
    {
        var p = Payload(300000);
        Fetch(p);
        // A second run with a valid cached file must print nothing but the cached line.
        Assert.Equal((0, "READY|cached" + Environment.NewLine), Fetch(p));

        // Zero bytes of the right length, so only the hash check can reject the cached file.
        File.WriteAllBytes(Stem(p.Sha) + ".zip", new byte[300000]);
        var r = Fetch(p);
        Assert.Equal(0, r.Code);
        Assert.StartsWith("STATUS|invalid-cache", r.Out);
        Assert.Contains("READY|verified", r.Out);
        Assert.Equal(1, Invalid());
        Assert.Equal(p.Bytes, File.ReadAllBytes(Stem(p.Sha) + ".zip"));
    }

    [Fact]
    public void ResumesPartialFile()
    {
        var p = Payload(300000);
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Stem(p.Sha) + ".zip.part", p.Bytes.Take(100000).ToArray());
        var r = Fetch(p);
        Assert.Contains("STATUS|download-offset|100000", r.Out);
        Assert.Contains("READY|verified", r.Out);
        Assert.Equal(p.Bytes, File.ReadAllBytes(Stem(p.Sha) + ".zip"));

        File.Delete(Stem(p.Sha) + ".zip");
        // 300001 bytes is longer than the expected 300000, so the helper must set the part aside
        // and restart at offset 0 instead of resuming.
        File.WriteAllBytes(Stem(p.Sha) + ".zip.part", new byte[300001]);
        r = Fetch(p);
        Assert.Contains("STATUS|download-offset|0", r.Out);
        Assert.Contains("READY|verified", r.Out);
        Assert.Equal(1, Invalid());
    }

    [Fact]
    public void RestartsWhenServerIgnoresRange()
    {
        var p = Payload(300000);
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Stem(p.Sha) + ".zip.part", new byte[100000]);
        var r = Fetch(p, "norange/");
        // The restart notice must come immediately before the offset line, so the helper reports
        // the ignored range and then starts again from zero.
        Assert.Contains("STATUS|restart-no-range" + Environment.NewLine + "STATUS|download-offset|0", r.Out);
        Assert.Contains("READY|verified", r.Out);
        Assert.Equal(p.Bytes, File.ReadAllBytes(Stem(p.Sha) + ".zip"));
    }

    [Fact]
    public void CancelKeepsPartialFileForNextRun()
    {
        var p = Payload(1000000);
        string part = Stem(p.Sha) + ".zip.part";
        // Waits until the part file holds at least one byte, then drops the cancel marker while
        // the slow download is still running.
        Task.Run(() =>
        {
            while (!File.Exists(part) || new FileInfo(part).Length == 0)
            {
                Thread.Sleep(50);
            }
            File.Create(Stem(p.Sha) + ".cancel").Dispose();
        });
        var r = Fetch(p, "slow/");
        Assert.Equal(1223, r.Code);
        Assert.EndsWith("CANCELLED|partial-kept" + Environment.NewLine, r.Out);
        long kept = new FileInfo(part).Length;
        // Between 1 and 999999 bytes proves the download was stopped partway and the partial data
        // kept.
        Assert.InRange(kept, 1, 999999);

        File.Delete(Stem(p.Sha) + ".cancel");
        var again = Fetch(p, "slow/");
        // The rerun must resume at exactly the length kept by the cancelled run.
        Assert.Contains("STATUS|download-offset|" + kept, again.Out);
        Assert.Contains("READY|verified", again.Out);
    }

    [Fact]
    public void RetriesFiveTimesThenFailsOnHashMismatch()
    {
        var p = Payload(300000);
        // The expected hash is replaced, so every attempt downloads correct bytes that still fail
        // verification.
        var r = Fetch((p.Name, p.Bytes, new string('0', 64)));
        Assert.Equal(10, r.Code);
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            Assert.Contains("RETRY|" + attempt + "|InvalidDataException|SHA-256 mismatch.", r.Out);
        }
        Assert.DoesNotContain("RETRY|6", r.Out);
        Assert.EndsWith("ERROR|InvalidDataException|SHA-256 mismatch." + Environment.NewLine, r.Out);
        // Each of the five failed attempts leaves one set-aside file.
        Assert.Equal(5, Invalid());
    }

    [Fact]
    public void RefusesBadInput()
    {
        var p = Payload(1000);
        // Four arguments, a non-hex hash, zero length: each is rejected with code 2, before any
        // download.
        Assert.Equal(2, Run(Origin + p.Name, cache, p.Sha, "1000").Code);
        Assert.Equal(2, Run(Origin + p.Name, cache, new string('g', 64), "1000", "0").Code);
        Assert.Equal(2, Run(Origin + p.Name, cache, p.Sha, "0", "0").Code);
        Assert.Equal((10, "ERROR|InvalidDataException|Unapproved download origin." + Environment.NewLine), Run("http://payload-origin.example/" + p.Name, cache, p.Sha, "1000", "0"));
        Assert.Equal((10, "ERROR|InvalidDataException|Unapproved download origin." + Environment.NewLine), Run("https://example.org/" + p.Name, cache, p.Sha, "1000", "0"));

        Directory.CreateDirectory(cache);
        string link = cache + "-link";
        // The link points at a real directory, yet the helper must refuse it as the cache.
        Directory.CreateSymbolicLink(link, cache);
        Assert.Equal((10, "ERROR|IOException|Cache must be a normal directory." + Environment.NewLine), Run(Origin + p.Name, link, p.Sha, "1000", "0"));
    }

    [Fact]
    public void RefusesWithoutDiskSpace()
    {
        var r = Fetch(Payload(1000), space: "1000000000000000");
        Assert.Equal((10, "ERROR|IOException|Insufficient disk space for download and extraction." + Environment.NewLine), r);
    }

    [Fact]
    public void SecondHelperForSamePayloadFails()
    {
        var p = Payload(1000);
        Directory.CreateDirectory(cache);
        // The lock file stays open across the helper run, and the helper must report an
        // IOException instead of proceeding.
        using (new FileStream(Stem(p.Sha) + ".lock", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            var r = Fetch(p);
            Assert.Equal(10, r.Code);
            Assert.StartsWith("ERROR|IOException|", r.Out);
        }
    }
}
