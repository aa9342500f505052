/*
 * Tests Setup against a fake vendor site: an HttpListener on loopback (the Site class) and a PATH
 * that holds only the test's temp folder, or the stubs folder ahead of the real PATH. NewSetup
 * sets PATH and then builds a Setup whose install, log and data folders all lie inside the temp
 * folder. The tests cover card detection, the saved choice, the dry run, the disk-space and Python
 * checks, resuming a download, and cancelling one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// One class, so that no test runs beside another that changes PATH; each puts PATH back and removes its folder.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Climbs five folders up from the test binary to the repository's stubs folder, whose programs
    /// shadow the real ones when put first on PATH.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "lu-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// PATH as it was before the test; Dispose restores it.
    /// </summary>
    readonly string path = Environment.GetEnvironmentVariable("PATH");

    public SetupTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(folder, true); }

    Setup NewSetup(string site, string searchPath)
    {
        // PATH is set before Setup is built, so every program lookup Setup makes finds only what
        // this test placed there.
        Environment.SetEnvironmentVariable("PATH", searchPath);
        return new Setup(Path.Combine(folder, "Lu"), site, null) { LogCopy = Path.Combine(folder, "LuSetup-log.txt"), DataDir = Path.Combine(folder, "Lu Data") };
    }

    /// ---------- what this computer has ----------

    [Theory]
    [InlineData(null, "Cpu", 0, 10.0)]
    [InlineData("580.88", "Cuda", 12227, 11.2)]
    [InlineData("576.02", "Vulkan", 12227, 10.1)]
    public void Detect_FindsTheCardAndTheSpaceNeeded(string driver, string kind, int mib, double need)
    {
        // With null, no nvidia-smi exists on PATH, giving Cpu, 0 MiB and 10 GB; 580.88 gives Cuda
        // and 576.02 gives Vulkan, both with 12227 MiB.
        if (driver != null)
        {
            string smi = Path.Combine(folder, "nvidia-smi");
            // The script prints one CSV line: card name, memory in MiB, driver version.
            File.WriteAllText(smi, "#!/bin/sh\necho 'NVIDIA GeForce RTX 5070, 12227, " + driver + "'\n");
            // Without the execute bit, the script would not run as nvidia-smi.
            Process.Start("/bin/chmod", "+x " + smi).WaitForExit();
        }
        // Nothing listens on port 1, and this test does not download anything.
        var setup = NewSetup("http://127.0.0.1:1", folder);
        Assert.Equal(kind, setup.Card.Kind);
        Assert.Equal(mib, setup.Card.Mib);
        Assert.Equal(need, setup.NeedGb);
    }

    [Fact]
    public void Detect_PresetsTheSavedChoice()
    {
        // The saved choice is read from the user's real LocalApplicationData, so the old file is
        // kept and put back in finally.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lu Data", "lu-settings.json");
        string before = File.Exists(file) ? File.ReadAllText(file) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "{\"where\":\"hybrid\"}");
        try { Assert.Equal("Hybrid", new Setup(folder, "http://127.0.0.1:1", null).Where); }
        finally { if (before == null) File.Delete(file); else File.WriteAllText(file, before); }
    }

    /// ---------- the dry run ----------

    [Fact]
    public void DryRun_SaysWhatEachDownloadAnswers()
    {
        // A 10-byte lu-app.zip; every other path answers 404.
        using (var site = new Site(new byte[10]))
        {
            var setup = NewSetup(site.Url, folder);
            var lines = new List<string>();
            setup.OnLog = lines.Add;
            Assert.False(setup.DryRun());
            Assert.Contains("   200  " + site.Url + "/download/lu/lu-app.zip", lines);
            Assert.Contains("   404  " + site.Url + "/download/lu/lu-base-q4_0.gguf", lines);
        }
    }

    /// ---------- the install ----------

    [Fact]
    public void Install_RefusesWithoutTheDiskSpace()
    {
        var setup = NewSetup("http://127.0.0.1:1", folder);
        // One GB more than is free forces the refusal; the install folder must not exist
        // afterwards, so the check comes before anything is created.
        setup.NeedGb = setup.FreeGb + 1;
        Assert.Contains("free disk space is needed", Assert.Throws<Exception>(() => setup.Install()).Message);
        Assert.False(Directory.Exists(setup.InstallDir));
    }

    [Fact]
    public void Install_AsksForWingetWithoutPython()
    {
        // PATH holds only the empty temp folder, so Python is not found.
        var setup = NewSetup("http://127.0.0.1:1", folder);
        Assert.Contains("Windows Package Manager (winget) is required", Assert.Throws<Exception>(() => setup.Install()).Message);
    }

    [Fact]
    public void Install_ResumesThePartAndRefusesAnotherFile()
    {
        using (var site = new Site(new byte[5000]))
        {
            // The stubs folder first on PATH makes Python count as already installed.
            var setup = NewSetup(site.Url, Stubs + ":" + path);
            string downloads = Path.Combine(setup.InstallDir, "downloads");
            Directory.CreateDirectory(downloads);
            // A 100-byte part makes Setup ask for bytes=100-; Site ignores Range and sends all
            // 5000 zero bytes, and the checksum fails.
            File.WriteAllBytes(Path.Combine(downloads, "lu-app.zip.part"), new byte[100]);
            Assert.Equal("Checksum mismatch for lu-app.zip. Run LuSetup.exe again.", Assert.Throws<Exception>(() => setup.Install()).Message);
            Assert.Equal("bytes=100-", site.Range);
            // The failed download, part included, must be gone.
            Assert.Empty(Directory.GetFiles(downloads));
            foreach (string log in new[] { setup.LogCopy, Path.Combine(setup.InstallDir, "setup-log.txt") })
                Assert.Contains("== Python 3.12 (Windows Package Manager)\r\n   already installed\r\n\r\n== Lu's app\r\n   downloading lu-app.zip", File.ReadAllText(log));
        }
    }

    /// ---------- cancel ----------

    [Fact]
    public async Task Stop_EndsASlowDownload()
    {
        // 5000 zero bytes would not do here: 100000 bytes in 1 KB blocks with 100 ms after each
        // lasts about ten seconds, leaving time to Stop.
        using (var site = new Site(new byte[100000], 100))
        {
            var setup = NewSetup(site.Url, Stubs + ":" + path);
            var downloading = new ManualResetEventSlim();
            // Waiting for this detail makes Stop land during the download rather than before it.
            setup.OnDetail = text => { if (text.StartsWith("Downloading lu-app.zip")) downloading.Set(); };
            Task install = Task.Run(() => setup.Install());
            // A 30-second cap, so a Setup that hangs fails the test instead of blocking it.
            Assert.True(downloading.Wait(30000));
            setup.Stop();
            await Assert.ThrowsAsync<OperationCanceledException>(() => install);
        }
    }
}

// The vendor's site, made for a test: lu-app.zip on 127.0.0.1 at a free port, sent in 1 KB blocks with a delay after each; anything else is 404.
class Site : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    /// <summary>
    /// Range header of the last request, or null if it had none; written on the listener thread.
    /// </summary>
    public string Range;

    public Site(byte[] app, int delay = 0)
    {
        // Port 0 lets the system pick a free port, which is released for HttpListener to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // Errors are swallowed; after Dispose, IsListening turns false and the loop ends.
        new Thread(() => { while (listener.IsListening) try { Answer(listener.GetContext(), app, delay); } catch { } }) { IsBackground = true }.Start();
    }

    void Answer(HttpListenerContext context, byte[] app, int delay)
    {
        Range = context.Request.Headers["Range"];
        // Other methods on this path get 200 with no body.
        if (context.Request.Url.AbsolutePath != "/download/lu/lu-app.zip") context.Response.StatusCode = 404;
        else if (context.Request.HttpMethod == "GET")
        {
            // Always the whole file with status 200, whatever Range asked for.
            context.Response.ContentLength64 = app.Length;
            for (int at = 0; at < app.Length; at += 1024)
            {
                context.Response.OutputStream.Write(app, at, Math.Min(1024, app.Length - at));
                Thread.Sleep(delay);
            }
        }
        context.Response.Close();
    }

    public void Dispose() { listener.Close(); }
}
