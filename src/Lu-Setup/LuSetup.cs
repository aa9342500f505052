/*
 * Installs a local assistant app for the current user from a Windows Forms window. Program.Main
 * builds a Setup, which detects the graphics card, memory and disk space, then hands it to
 * SetupWindow. SetupWindow runs Setup.Install or Setup.DryRun on a background thread and receives
 * progress through the OnStep, OnDetail and OnLog callbacks. Install works in a fixed order:
 * Python through winget, then the app, the models and the llama.cpp runtime, each checked against
 * SHA-256 values in Pins, then a Python environment, settings, shortcuts and an Uninstall registry
 * entry. Stop and the Cancelled flag let the window abort the work part-way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LuSetup.Tests")]

/// <summary>
/// Result of Setup.Detect. Kind is "Cpu", "Cuda" or "Vulkan", and that value picks which llama.cpp
/// archives are downloaded.
/// </summary>
class Card
{
    public string Kind = "Cpu";
    public string Name = "";
    /// <summary>
    /// Video memory in MiB, as nvidia-smi reports it. It stays 0 when no NVIDIA card is found or
    /// the value does not parse.
    /// </summary>
    public int Mib;
}

/// <summary>
/// Fixed download sources and expected SHA-256 digests. Each digest is lowercase hex with no
/// separators, because Setup.Hash produces its digests in that form and compares the two strings
/// directly.
/// </summary>
static class Pins
{
    public const string LuAppSha = "f2d6cfe5a9c9210cfcb141e21b4deebd31e305357e2281d7f7ad021edff31da8";
    public const string BaseSha = "35f027888ab9b735398ef92e64961389961e450b60e21d822d7107804072f784";
    public const string AdapterSha = "6595f0a5f39a62ece0aba5263e79d0376f961770e6d38ce781c266f6c483069b";
    public const string LlamaBuild = "b11429";
    public const string LlamaBase = "https://github.com/ggml-org/llama.cpp/releases/download/" + LlamaBuild;
    public const string WhisperRepo = "https://huggingface.co/Systran/faster-whisper-small.en/resolve/main";
    public const string WhisperModelSha = "62b2a45b05ee59acb4a5341b33ee35e041395d378d418a18acfe4c9e768ee37a";
    public const string VoiceBase = "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0";
    /// <summary>
    /// Written to the registry as HelpTelephone by Install.
    /// </summary>
    public const string Phone = "(555) 010-0199";

    /// <summary>
    /// Each inner array is { file name under LlamaBase, expected SHA-256 }. Install extracts every
    /// archive in the chosen set into the same runtime folder.
    /// </summary>
    public static readonly string[][] LlamaCuda =
    {
        new[] { "llama-b11429-bin-win-cuda-13.4-x64.zip", "76ddc6eff2389570789ed608881efc6977751a722015d8e8c94f302224ff1a3a" },
        new[] { "cudart-llama-bin-win-cuda-13.4-x64.zip", "738f8c251ac22b70c3ae6f83a10cf222725df0395246a2cf58f32bdb85fbe668" }
    };
    public static readonly string[][] LlamaVulkan =
    {
        new[] { "llama-b11429-bin-win-vulkan-x64.zip", "1bfe78ad9168b79fa02bf67f6af9f5e17a966d824d77238517f7bef12ac73b36" }
    };
    public static readonly string[][] LlamaCpu =
    {
        new[] { "llama-b11429-bin-win-cpu-x64.zip", "1283323272b04cd07905816a597a0da810918102de958f4ff6f7bbaa70ed2efe" }
    };

    /// <summary>
    /// Only model.bin has a pinned digest, so Install passes null for the other three files.
    /// </summary>
    public static readonly string[] WhisperFiles = { "config.json", "tokenizer.json", "vocabulary.txt", "model.bin" };
    public static readonly string[][] VoiceFiles =
    {
        new[] { "kokoro-v1.0.int8.onnx", "6e742170d309016e5891a994e1ce1559c702a2ccd0075e67ef7157974f6406cb" },
        new[] { "voices-v1.0.bin", "bca610b8308e8d99f32e6fe4197e7ec01679264efed0cac9140fe9c29f1fbf7d" }
    };

    /// <summary>
    /// Passed to pip in a single call, each entry quoted. The last entry is a wheel URL rather than
    /// a package name.
    /// </summary>
    public static readonly string[] PythonPackages =
    {
        "faster-whisper==1.2.1", "numpy", "certifi", "onnxruntime", "misaki==0.9.4", "spacy==3.8.18", "num2words==0.5.14",
        "https://github.com/explosion/spacy-models/releases/download/en_core_web_sm-3.8.0/en_core_web_sm-3.8.0-py3-none-any.whl"
    };
}

/// <summary>
/// Holds the state and the steps of one setup run. The window thread and the worker thread both use
/// an instance: the window thread sets Where, Cancelled and the callbacks, and calls Stop, while
/// the worker calls Install or DryRun. The gate lock guards the running process and appends to the
/// log files.
/// </summary>
class Setup
{
    public readonly Card Card = new Card();
    public string InstallDir;
    public string DataDir;
    public int RamGb;
    public double FreeGb;
    public double NeedGb;
    public string Site;
    public string Where;
    public string LogCopy;
    /// <summary>
    /// Volatile because Stop sets it from the window thread while the worker reads it in Check.
    /// </summary>
    public volatile bool Cancelled;
    /// <summary>
    /// The callbacks default to no-ops, so Setup works before a window attaches, for example during
    /// Detect.
    /// </summary>
    public Action<string> OnStep = text => { };
    public Action<string> OnDetail = text => { };
    public Action<string> OnLog = line => { };
    /// <summary>
    /// The child process Run is waiting on, if any. Stop reads it under gate so that it can kill
    /// that process tree.
    /// </summary>
    Process running;
    readonly object gate = new object();

    public Setup(string installDir, string site, string where)
    {
        // Made absolute so that the prefix comparisons in CloseLu and the drive lookup in Detect
        // work on a full path.
        InstallDir = Path.GetFullPath(installDir);
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lu Data");
        Site = site.TrimEnd('/');
        Where = where;
        // Detect runs in the constructor, so Found and NeedGb are ready before the window is
        // built.
        Detect();
    }

    /// ---------- what this computer has ----------

    void Detect()
    {
        // Prefers nvidia-smi. For a row "Name, 8192, 581.15" the driver major version is 581,
        // which is 580 or above, so Kind becomes Cuda and Mib becomes 8192; a driver of 576 would
        // give Vulkan. Only the first well-formed row counts. If nvidia-smi is missing, Capture
        // throws and the empty catch leaves Kind as Cpu.
        try
        {
            string output;
            if (Capture("nvidia-smi", "--query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits", out output) == 0)
            {
                foreach (string raw in output.Split('\n'))
                {
                    string[] row = Regex.Split(raw.Trim(), @",\s*");
                    if (row.Length < 3) continue;
                    int driver;
                    int.TryParse(row[2].Split('.')[0], out driver);
                    Card.Kind = driver >= 580 ? "Cuda" : "Vulkan";
                    Card.Name = row[0];
                    int.TryParse(row[1], out Card.Mib);
                    break;
                }
            }
        }
        catch { }

        // The fallback asks WMI for video controllers. A name matching the pattern gives Vulkan
        // with Mib left at 0.
        if (Card.Kind == "Cpu")
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementBaseObject video in searcher.Get())
                    {
                        string name = Convert.ToString(video["Name"]);
                        if (Regex.IsMatch(name, "Radeon RX|Radeon Pro|Arc")) { Card.Kind = "Vulkan"; Card.Name = name; break; }
                    }
            }
            catch { }
        }

        // Divides by 2^30 to turn bytes into GiB. Free space is measured on the drive that holds
        // InstallDir.
        RamGb = (int)Math.Round(new ComputerInfo().TotalPhysicalMemory / 1073741824.0);
        FreeGb = Math.Round(new DriveInfo(Path.GetPathRoot(InstallDir)).AvailableFreeSpace / 1073741824.0, 1);

        // The constructor receives null from Main, so the choice saved by an earlier install is
        // restored.
        if (string.IsNullOrEmpty(Where)) Where = SavedWhere();

        // Space estimate in GB. Each missing large file adds its size, plus a runtime amount per
        // card kind. With nothing installed on a Cuda card: 1 + 7 + 0.5 + 0.4 + 1 + 1.3 = 11.2.
        double need = 1.0;
        if (!Have(@"models\lu\lu-base-q4_0.gguf")) need += 7.0;
        if (!Have(@"models\whisper\model.bin")) need += 0.5;
        if (!Have(@"models\voice\kokoro-v1.0.int8.onnx")) need += 0.4;
        if (!Have(@"runtime\python\Scripts\python.exe")) need += 1.0;
        need += Card.Kind == "Cuda" ? 1.3 : (Card.Kind == "Vulkan" ? 0.2 : 0.1);
        NeedGb = Math.Round(need, 1);
    }

    bool Have(string rel) { return File.Exists(Path.Combine(InstallDir, rel)); }

    public string Found
    {
        get { return string.Format("Graphics: {0} {1} {2} MiB   Memory: {3} GB   Free disk: {4} GB (needs {5})", Card.Kind, Card.Name, Card.Mib, RamGb, FreeGb, NeedGb); }
    }

    string SettingsFile { get { return Path.Combine(DataDir, "lu-settings.json"); } }

    /// <summary>
    /// Maps the saved lowercase value back to a display choice. Anything else, including "auto", an
    /// absent key or an unreadable file, gives "Automatic".
    /// </summary>
    string SavedWhere()
    {
        try
        {
            var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
            object w;
            settings.TryGetValue("where", out w);
            if ("hybrid".Equals(w)) return "Hybrid";
            if ("processor".Equals(w)) return "Processor";
        }
        catch { }
        return "Automatic";
    }

    string[][] LlamaFiles
    {
        get { return Card.Kind == "Cuda" ? Pins.LlamaCuda : (Card.Kind == "Vulkan" ? Pins.LlamaVulkan : Pins.LlamaCpu); }
    }

    void Step(string text) { Log(""); Log("== " + text); OnStep(text); }
    void Note(string text) { Log("   " + text); OnDetail(text); }
    /// <summary>
    /// Sends the line to the window, then appends it to the temp copy and to setup-log.txt once the
    /// install folder exists. The lock serializes the appends, because Note is also called from
    /// process output events on other threads. Write failures are ignored so that logging never
    /// stops the install.
    /// </summary>
    public void Log(string line) { OnLog(line); foreach (string path in new[] { LogCopy, Directory.Exists(InstallDir) ? Path.Combine(InstallDir, "setup-log.txt") : null })
        if (path != null) try { lock (gate) File.AppendAllText(path, line + "\r\n"); } catch { } }
    /// <summary>
    /// Called between steps, before and after child processes and on every download buffer. It
    /// turns a Stop into an OperationCanceledException that the window reports as a cancellation.
    /// </summary>
    void Check() { if (Cancelled) throw new OperationCanceledException(); }

    /// ---------- running things ----------

    static int Capture(string file, string args, out string output)
    {
        // Runs a short command and returns its exit code, or -1 if it has not exited within 30
        // seconds. Standard error is drained asynchronously while standard output is read, so
        // neither pipe fills up and blocks the child.
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info))
        {
            Task<string> errors = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } return -1; }
            errors.Wait(1000);
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Runs a long command and streams each non-blank output or error line to Note. The process is
    /// published under gate at the moment it starts, so that Stop can find it.
    /// </summary>
    int Run(string file, string args)
    {
        Check();
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = new Process { StartInfo = info })
        {
            DataReceivedEventHandler handler = (s, e) => { if (e.Data != null && e.Data.Trim().Length > 0) Note(e.Data.Trim()); };
            process.OutputDataReceived += handler;
            process.ErrorDataReceived += handler;
            lock (gate) { process.Start(); running = process; }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            lock (gate) running = null;
            // If Stop killed the child, this throws the cancellation instead of returning the
            // forced exit code.
            Check();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Turns a nonzero exit code into an exception that the window shows as the final message.
    /// </summary>
    void Checked(string what, int code)
    {
        if (code != 0) throw new Exception(what + " failed (exit code " + code + "). Check the internet connection and run LuSetup.exe again.");
    }

    /// <summary>
    /// Sets the flag first, so downloads and later steps stop at their next Check. The lock keeps
    /// running from being swapped while the process is killed. taskkill /T /F ends the whole tree,
    /// which includes any processes that pip or winget started.
    /// </summary>
    public void Stop()
    {
        Cancelled = true;
        lock (gate)
        {
            if (running == null) return;
            try
            {
                if (!running.HasExited)
                {
                    var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + running.Id + " /T /F")
                        { UseShellExecute = false, CreateNoWindow = true };
                    using (Process.Start(info)) { }
                }
            }
            catch { }
        }
    }

    /// ---------- Python (winget) ----------

    bool Python312()
    {
        // True only when the py launcher runs Python 3.12 and prints 1. A missing launcher throws,
        // which counts as false.
        try
        {
            string output;
            return Capture("py", "-3.12 -c \"print(1)\"", out output) == 0 && output.Trim() == "1";
        }
        catch { return false; }
    }

    /// <summary>
    /// Rebuilds this process's Path from the machine and user values, so that a Python or a
    /// launcher installed by winget in this session can be found without restarting.
    /// </summary>
    static void RefreshPath()
    {
        Environment.SetEnvironmentVariable("Path",
            (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "") + ";" +
            (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? ""));
    }

    /// ---------- downloads, with resume, retries and SHA-256 ----------

    void Get(string url, string target, string sha)
    {
        // Downloads url to target through a .part file. When a digest is given and target already
        // matches it, the download is skipped, which is how a rerun keeps finished downloads.
        // Files with a null digest are downloaded again on every run.
        Check();
        string name = Path.GetFileName(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));

        if (sha != null && File.Exists(target))
        {
            OnDetail("Checking " + name + "...");
            if (Hash(target) == sha) { Note("already have " + name); return; }
        }

        Note("downloading " + name);
        string part = target + ".part";
        // Up to three attempts, 5 seconds apart. Each call to Fetch resumes from whatever the
        // .part file already holds.
        for (int attempt = 1; ; attempt++)
        {
            try { Fetch(url, part, name); break; }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                Check();
                var web = error as WebException;
                // A 416 reply means the saved .part cannot be resumed, so it is deleted and the
                // next attempt starts from zero.
                using (var answer = web == null ? null : web.Response as HttpWebResponse)
                    if (answer != null && answer.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        try { File.Delete(part); } catch { }
                if (attempt == 3) throw new Exception("Downloading " + name + " failed (" + error.Message + "). Run LuSetup.exe again; finished downloads are kept.");
                Log("   " + error.Message + "; trying again");
                Thread.Sleep(5000);
            }
        }

        // Verifies the whole .part file before it replaces target. A mismatch discards it, so the
        // next run starts clean.
        if (sha != null)
        {
            OnDetail("Checking " + name + "...");
            if (Hash(part) != sha) { File.Delete(part); throw new Exception("Checksum mismatch for " + name + ". Run LuSetup.exe again."); }
        }
        if (File.Exists(target)) File.Delete(target);
        File.Move(part, target);
    }

    /// <summary>
    /// Continues a download from the current .part length with an HTTP Range request. If the server
    /// answers 206, bytes are appended. Any other success restarts the file. Example: 300 MB
    /// already saved and a 206 reply with Content-Length 700 MB give a total of 1000 MB.
    /// </summary>
    void Fetch(string url, string part, string name)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "LuSetup/1.1 (Windows)";
        request.Timeout = 60000;
        request.ReadWriteTimeout = 120000;
        if (have > 0) request.AddRange(have);

        using (var answer = (HttpWebResponse)request.GetResponse())
        {
            // The check runs on the final response URI, after any redirects. Plain HTTP is allowed
            // only for 127.0.0.1.
            if (answer.ResponseUri.Scheme != "https" && answer.ResponseUri.Host != "127.0.0.1")
                throw new Exception("refused a download that was not over HTTPS: " + answer.ResponseUri.Host);
            bool resumed = answer.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed) have = 0;
            long total = answer.ContentLength >= 0 ? answer.ContentLength + have : -1;
            using (Stream source = answer.GetResponseStream())
            using (var destination = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                var buffer = new byte[1048576];
                long done = have;
                int read;
                var watch = Stopwatch.StartNew();
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Check();
                    destination.Write(buffer, 0, read);
                    done += read;
                    // Progress reports are limited to about one every 300 ms, plus a final one
                    // after the loop.
                    if (watch.ElapsedMilliseconds > 300) { watch.Restart(); Progress(name, done, total); }
                }
                Progress(name, done, total);
                // A stream that closes before the expected length throws, so Get retries and
                // resumes.
                if (total > 0 && done != total) throw new Exception("the download of " + name + " ended early");
            }
        }
    }

    void Progress(string name, long done, long total)
    {
        // Integer percent. For 250 MB of 1000 MB this gives 25.
        OnDetail(total > 0 ? "Downloading " + name + ": " + Size(done) + " of " + Size(total) + " (" + (done * 100 / total) + "%)" : "Downloading " + name + ": " + Size(done));
    }

    static string Size(long bytes)
    {
        // Below 1 GiB the size shows as whole MB, for example 536870912 bytes gives "512 MB".
        // Otherwise it shows GB with two decimals, for example 1610612736 bytes gives "1.50 GB".
        return bytes < 1073741824 ? (bytes / 1048576.0).ToString("0") + " MB" : (bytes / 1073741824.0).ToString("0.00") + " GB";
    }

    static string Hash(string path)
    {
        using (var sha = new SHA256CryptoServiceProvider())
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Extracts every entry under folder and overwrites existing files. Each entry's full path must
    /// start with folder plus a trailing backslash, or the whole archive is rejected. Entries with
    /// an empty Name are directories.
    /// </summary>
    static void Unzip(string zip, string folder)
    {
        string basePath = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        using (var archive = ZipFile.OpenRead(zip))
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(basePath, e.FullName.Replace('/', '\\')));
                if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) throw new Exception(Path.GetFileName(zip) + " contains an unsafe path.");
                if (e.Name.Length == 0) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
            }
    }

    /// ---------- the dry run ----------

    public bool DryRun()
    {
        // Sends a HEAD request for every URL Install would fetch, using the llama set for this
        // card. It returns false if any final status is not 200. Connection failures are logged by
        // their WebException status name.
        Step("Dry run: checking that every download is reachable (nothing is installed)");
        var urls = new List<string> { Site + "/download/lu/lu-app.zip", Site + "/download/lu/lu-base-q4_0.gguf", Site + "/download/lu/lu-adapter-f32.gguf" };
        foreach (string[] f in LlamaFiles) urls.Add(Pins.LlamaBase + "/" + f[0]);
        foreach (string f in Pins.WhisperFiles) urls.Add(Pins.WhisperRepo + "/" + f);
        foreach (string[] f in Pins.VoiceFiles) urls.Add(Pins.VoiceBase + "/" + f[0]);

        bool ok = true;
        foreach (string url in urls)
        {
            string status;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.UserAgent = "LuSetup/1.1 (Windows)";
                request.Timeout = 30000;
                using (var answer = (HttpWebResponse)request.GetResponse()) status = ((int)answer.StatusCode).ToString();
            }
            catch (WebException e)
            {
                using (var answer = e.Response as HttpWebResponse)
                    status = answer == null ? e.Status.ToString() : ((int)answer.StatusCode).ToString();
            }
            Log("   " + status + "  " + url);
            if (status != "200") ok = false;
        }
        Log("   " + Found);
        return ok;
    }

    /// ---------- the install ----------

    public void Install()
    {
        // The disk check uses the estimate from Detect, so it runs before anything is created or
        // downloaded.
        if (FreeGb < NeedGb)
            throw new Exception("About " + NeedGb + " GB of free disk space is needed; " + FreeGb + " GB is free on this drive. Free some space and run LuSetup.exe again.");

        Directory.CreateDirectory(InstallDir);
        Directory.CreateDirectory(DataDir);
        Log("Lu Setup 1.1 on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ": " + Where + ", " + Card.Kind + " " + Card.Name);
        // Archives are kept in a downloads folder, so a rerun can skip them by digest. Models and
        // voice files are downloaded straight into their final place for the same reason.
        string work = Path.Combine(InstallDir, "downloads");
        RefreshPath();

        Step("Python 3.12 (Windows Package Manager)");
        if (Python312())
            Note("already installed");
        else
        {
            int code;
            // Tries a per-user install first. Win32Exception means winget itself could not be
            // started.
            try { code = Run("winget", "install --id Python.Python.3.12 --exact --silent --accept-package-agreements --accept-source-agreements --scope user"); }
            catch (System.ComponentModel.Win32Exception) { throw new Exception("Windows Package Manager (winget) is required. Install 'App Installer' from the Microsoft Store, then run LuSetup.exe again."); }
            RefreshPath();
            // The install without --scope user runs only when the first try both failed and left
            // no working Python 3.12.
            if (code != 0 && !Python312())
            {
                code = Run("winget", "install --id Python.Python.3.12 --exact --silent --accept-package-agreements --accept-source-agreements");
                RefreshPath();
            }
            if (!Python312()) throw new Exception("Installing Python 3.12 failed (winget exit code " + code + "). Run LuSetup.exe again.");
        }

        Step("Lu's app");
        // Ends running copies before the app folder is deleted, because a running program would
        // hold its files open.
        CloseLu();
        Get(Site + "/download/lu/lu-app.zip", Path.Combine(work, "lu-app.zip"), Pins.LuAppSha);
        string appDir = Path.Combine(InstallDir, "app");
        // The app folder is deleted and extracted fresh each time, so files from an earlier app
        // archive do not remain.
        if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
        Unzip(Path.Combine(work, "lu-app.zip"), appDir);

        Step("Lu's model (Gemma 4 with the Love adapter, checked)");
        Get(Site + "/download/lu/lu-base-q4_0.gguf", Path.Combine(InstallDir, @"models\lu\lu-base-q4_0.gguf"), Pins.BaseSha);
        Get(Site + "/download/lu/lu-adapter-f32.gguf", Path.Combine(InstallDir, @"models\lu\lu-adapter-f32.gguf"), Pins.AdapterSha);

        Step("llama.cpp (GitHub, ggml-org) for " + Card.Kind);
        string llama = Path.Combine(InstallDir, @"runtime\llama");
        // Deleted before the archives are extracted. With Cuda, the second archive is extracted
        // over the first into the same folder.
        if (Directory.Exists(llama)) Directory.Delete(llama, true);
        foreach (string[] f in LlamaFiles)
        {
            Get(Pins.LlamaBase + "/" + f[0], Path.Combine(work, f[0]), f[1]);
            Unzip(Path.Combine(work, f[0]), llama);
        }

        Step("Hearing and voice (Whisper small.en and Kokoro, checked)");
        foreach (string f in Pins.WhisperFiles)
            Get(Pins.WhisperRepo + "/" + f, Path.Combine(InstallDir, @"models\whisper\" + f), f == "model.bin" ? Pins.WhisperModelSha : null);
        foreach (string[] f in Pins.VoiceFiles)
            Get(Pins.VoiceBase + "/" + f[0], Path.Combine(InstallDir, @"models\voice\" + f[0]), f[1]);

        Step("Python packages for Lu's service");
        string python = Path.Combine(InstallDir, @"runtime\python");
        string py = Path.Combine(python, @"Scripts\python.exe");
        // The venv is created only once. pip runs on every install, so packages are brought up to
        // the pinned list.
        if (!File.Exists(py))
            Checked("Creating the Python 3.12 environment", Run("py", "-3.12 -m venv \"" + python + "\""));
        Checked("Updating pip", Run(py, "-m pip install --upgrade pip --quiet"));
        Checked("Installing the packages", Run(py, "-m pip install --quiet \"" + string.Join("\" \"", Pins.PythonPackages) + "\""));

        var serializer = new JavaScriptSerializer();
        var settings = new Dictionary<string, object>();
        // Other keys already in the settings file are kept, and only "where" is replaced. Written
        // as UTF-8 without a byte order mark.
        try { if (File.Exists(SettingsFile)) settings = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile)) ?? settings; } catch { }
        settings["where"] = Where == "Hybrid" ? "hybrid" : (Where == "Processor" ? "processor" : "auto");
        File.WriteAllText(SettingsFile, serializer.Serialize(settings), new UTF8Encoding(false));

        Step("Shortcuts and uninstaller");
        string exe = Path.Combine(appDir, "Lu.exe");
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lu.lnk"), exe, "", appDir, "Talk with Lu");
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lu");
        Directory.CreateDirectory(menu);
        Shortcut(Path.Combine(menu, "Lu.lnk"), exe, "", appDir, "Talk with Lu");
        Shortcut(Path.Combine(menu, "Uninstall Lu.lnk"), exe, "--uninstall", appDir, "Remove Lu from this computer (conversations are kept)");
        // The uninstall script ships inside the app archive and is copied next to the install,
        // where it survives the app folder being replaced.
        File.Copy(Path.Combine(appDir, @"Uninstall-Lu.ps1"), Path.Combine(InstallDir, "Uninstall-Lu.ps1"), true);

        // Sums every file under the install folder, including the kept downloads. The total is
        // written in KB as EstimatedSize.
        long bytes = 0;
        foreach (string f in Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories))
            try { bytes += new FileInfo(f).Length; } catch { }
        // Per-user Uninstall entry, so no administrator rights are needed. Its UninstallString
        // runs the app with --uninstall. Any old QuietUninstallString value is removed.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lu"))
        {
            key.SetValue("DisplayName", "Lu");
            key.SetValue("DisplayVersion", "1.1.0");
            key.SetValue("Publisher", "Northwind Works, Inc.");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            key.SetValue("URLInfoAbout", "https://vendor.example/lu/");
            key.SetValue("HelpTelephone", Pins.Phone);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            key.DeleteValue("QuietUninstallString", false);
        }

        Step("Done");
        Note("Open Lu from the heart on your desktop or the Start menu. Her first start takes a minute while her model loads.");
    }

    void CloseLu()
    {
        // Lowercase on both sides gives a case-insensitive match. Only Lu.exe, python.exe and
        // llama-server.exe processes whose executable is under the install folder, or whose
        // command line names it, are killed. This process itself is always skipped.
        string root = InstallDir.ToLowerInvariant();
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'Lu.exe' OR Name = 'python.exe' OR Name = 'llama-server.exe'"))
                foreach (ManagementBaseObject process in searcher.Get())
                {
                    int id = Convert.ToInt32(process["ProcessId"]);
                    string path = (Convert.ToString(process["ExecutablePath"]) ?? "").ToLowerInvariant();
                    string command = (Convert.ToString(process["CommandLine"]) ?? "").ToLowerInvariant();
                    if (id == Process.GetCurrentProcess().Id) continue;
                    if (!path.StartsWith(root) && !command.Contains(root)) continue;
                    Note("closing " + process["Name"] + " (Lu was running)");
                    try { using (Process p = Process.GetProcessById(id)) { p.Kill(); p.WaitForExit(10000); } } catch { }
                }
        }
        catch { }
    }

    /// <summary>
    /// Builds a .lnk through the shell's COM link object. The icon is taken from the target
    /// executable, and Save writes the file to path.
    /// </summary>
    static void Shortcut(string path, string target, string args, string folder, string description)
    {
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(target);
        link.SetArguments(args);
        link.SetWorkingDirectory(folder);
        link.SetIconLocation(target, 0);
        link.SetDescription(description);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
    }
}

/// ---------- the shell's link object (COM) ----------

[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
class ShellLink { }

/// <summary>
/// COM calls these members by their position in the interface, so their order must stay exactly as
/// declared, even for methods this file never calls.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
interface IShellLinkW
{
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, int flags);
    void GetIDList(out IntPtr idList);
    void SetIDList(IntPtr idList);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder folder, int size);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int show);
    void SetShowCmd(int show);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
    void Resolve(IntPtr window, int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

/// ---------- the window ----------

class SetupWindow : Form
{
    /// <summary>
    /// The setup window. It shows what Detect found, lets the user choose where the model runs, and
    /// drives one Setup on a worker thread. Setup callbacks come back on the worker and process
    /// threads and are marshalled to the UI with BeginInvoke.
    /// </summary>
    readonly Setup setup;
    readonly ComboBox where = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    readonly Label step = new Label { AutoSize = true, MaximumSize = new Size(620, 0), Font = new Font(Control.DefaultFont, FontStyle.Bold) };
    readonly Label detail = new Label { AutoSize = true, MaximumSize = new Size(620, 0) };
    readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly Button install = new Button { Text = "Install" }, dryRun = new Button { Text = "Dry run" }, cancel = new Button { Text = "Cancel" };
    /// <summary>
    /// Non-null only while a run is active. Cancel and closing the window use it to decide between
    /// calling Stop and simply closing.
    /// </summary>
    Thread worker;

    public SetupWindow(Setup setup)
    {
        this.setup = setup;
        Text = "Lu Setup";
        ClientSize = new Size(640, 460);
        where.Items.AddRange(new object[] { "Automatic", "Hybrid", "Processor" });
        where.SelectedItem = setup.Where;
        var found = new Label { AutoSize = true, Text = setup.Found + "\r\nInstall folder: " + setup.InstallDir };
        var choice = new FlowLayoutPanel { AutoSize = true };
        choice.Controls.AddRange(new Control[] { new Label { Text = "Where Lu thinks:", AutoSize = true, Anchor = AnchorStyles.Left }, where });
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancel, dryRun, install });
        var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        rows.Controls.AddRange(new Control[] { found, choice, step, detail, log, buttons });
        // Row 4 is the log box. It takes all remaining height, and the other rows size to their
        // content.
        for (int i = 0; i < 6; i++) rows.RowStyles.Add(i == 4 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        Controls.Add(rows);

        setup.OnStep = text => Ui(() => step.Text = text);
        setup.OnDetail = text => Ui(() => detail.Text = text);
        setup.OnLog = line => Ui(() => log.AppendText(line + Environment.NewLine));
        install.Click += (s, e) => Start(false);
        dryRun.Click += (s, e) => Start(true);
        // During a run, Cancel only stops the work and the window stays open to show the result.
        cancel.Click += (s, e) => { if (worker != null) setup.Stop(); else Close(); };
        // Closing also stops the work. The worker is a background thread, so it cannot keep the
        // process alive after the window is gone.
        FormClosing += (s, e) => { if (worker != null) setup.Stop(); };
    }

    /// <summary>
    /// BeginInvoke throws InvalidOperationException once the window handle is gone, and such late
    /// updates are dropped.
    /// </summary>
    void Ui(Action action) { try { BeginInvoke(action); } catch (InvalidOperationException) { } }

    void Start(bool dry)
    {
        // Copies the chosen option into Setup before the thread starts, so Install logs and saves
        // this choice.
        setup.Where = (string)where.SelectedItem;
        // A previous Stop left Cancelled set to true, so it is cleared here or the new run would
        // cancel at once.
        setup.Cancelled = false;
        install.Enabled = dryRun.Enabled = where.Enabled = false;
        worker = new Thread(() =>
        {
            // Stays null after a successful install, so the final "Done" step remains visible. A
            // dry run always sets a message.
            string end = null;
            try
            {
                if (dry) end = setup.DryRun() ? "Every download is reachable." : "Not every download is reachable; the log says which.";
                else setup.Install();
            }
            catch (OperationCanceledException) { end = "Setup was cancelled; finished downloads are kept."; }
            catch (Exception error) { end = error.Message; }
            if (end != null) setup.Log(end);
            // Re-enables the controls and clears worker on the UI thread, so Cancel goes back to
            // closing the window.
            Ui(() => { if (end != null) { step.Text = end; detail.Text = ""; } install.Enabled = dryRun.Enabled = where.Enabled = true; worker = null; });
        }) { IsBackground = true };
        worker.Start();
    }
}

/// ---------- the start ----------

static class Program
{
    /// <summary>
    /// Windows Forms needs the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // "--site URL" replaces the default download site. A trailing "--site" with no value is
        // ignored.
        int at = Array.IndexOf(args, "--site");
        string site = at >= 0 && at + 1 < args.Length ? args[at + 1] : "https://vendor.example";
        var setup = new Setup(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lu"), site, null);
        // A copy of the log in the temp folder exists even if setup fails before the install
        // folder is created.
        setup.LogCopy = Path.Combine(Path.GetTempPath(), "LuSetup-log.txt");
        Application.EnableVisualStyles();
        Application.Run(new SetupWindow(setup));
    }
}
