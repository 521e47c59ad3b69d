/*
 * Runs each setup and launch job end to end by starting AARL.exe under mono inside a per-test
 * temporary folder, with the stubs/AARL tree copied beside it as AARL. Every child process goes
 * through Start, which points HOME at a private home, records the process so Dispose can kill it,
 * and lets the tests pass extra environment variables. The tests then poll files the run leaves
 * behind: setup-state.json for the setup result, and launched.log, where each line counts as one
 * launch. Window checks go through xdotool by exact title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// The jobs of JOBS.md, end to end: the built AARL.exe under mono, on xvfb-run's display, with stubs/AARL beside it.
public class JobTests : IDisposable {
    /// <summary>
    /// Default timeout, 180000 ms or three minutes, for a full setup and for Until.
    /// </summary>
    const int Setup = 180000;
    /// <summary>
    /// Four levels up from the test output folder (tests/bin/Debug/&lt;framework&gt;/) is the
    /// repository root.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    static readonly string StandInPython = Path.Combine(Repo, "stubs", "python", "bin", "Debug", "net48", "python.exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("aarl-test").FullName;
    readonly List<Process> started = new List<Process>();
    string Home => Path.Combine(dir, "home");
    string Aarl => Path.Combine(dir, "AARL");
    string Exe => Path.Combine(dir, "AARL.exe");
    string Requirements => Path.Combine(Aarl, "requirements.txt");
    string State => Path.Combine(Aarl, "data", "setup-state.json");
    string Launched => Path.Combine(Aarl, "data", "launched.log");

    /// <summary>
    /// Copies stubs/AARL file by file, keeping each relative path, so the AARL folder sits beside
    /// AARL.exe.
    /// </summary>
    public JobTests() {
        Directory.CreateDirectory(Home);
        File.Copy(Path.Combine(Repo, "src", "bin", "Debug", "net48", "AARL.exe"), Exe);
        foreach (string f in Directory.GetFiles(Path.Combine(Repo, "stubs", "AARL"), "*", SearchOption.AllDirectories)) {
            string to = Path.Combine(Aarl, Path.GetRelativePath(Path.Combine(Repo, "stubs", "AARL"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
    }

    public void Dispose() {
        // Kill(true) takes down the whole process tree; a process that has already exited throws
        // InvalidOperationException, which is ignored.
        foreach (var p in started) try { p.Kill(true); } catch (InvalidOperationException) {}
        Directory.Delete(dir, true);
    }

    Process Start(string file, string[] args, params (string, string)[] env) {
        // Only xdotool output is redirected, because only Xdotool reads it; an unread pipe could
        // fill and stall the child.
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = file == "xdotool" };
        psi.Environment["HOME"] = Home;
        psi.Environment.Remove("XDG_DATA_HOME");
        foreach (var (k, v) in env) psi.Environment[k] = v;
        var p = Process.Start(psi);
        started.Add(p);
        return p;
    }
    Process Mono(string exe, params (string, string)[] env) => Start("mono", new[] { exe }, env);
    /// <summary>
    /// python.exe /quiet copies itself into LocalApplicationData/Programs/Python/Python312.
    /// </summary>
    void InstallPythonForThisUser() => Assert.True(Start("mono", new[] { StandInPython, "/quiet" }).WaitForExit(60000));
    string Xdotool(params string[] args) { var p = Start("xdotool", args); string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }

    static bool Until(Func<bool> done, int ms = Setup) {
        // Polls every 200 ms; the last call after the deadline still counts a condition that came
        // true during the final sleep.
        for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < ms; Thread.Sleep(200)) if (done()) return true;
        return done();
    }
    int Launches() => File.Exists(Launched) ? File.ReadAllLines(Launched).Length : 0;
    string ReadState() { try { return File.ReadAllText(State); } catch (IOException) { return ""; } }
    /// <summary>
    /// Keeps the first 16 of the 64 hex digits of the SHA-256, in lower case, to match the form in
    /// setup-state.json.
    /// </summary>
    string RequirementsHash() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Requirements))).Substring(0, 16).ToLowerInvariant();

    [Fact]
    public void InstalledAarlStartsAtOnceUntilRequirementsChange() {
        InstallPythonForThisUser();
        Assert.True(Mono(Exe).WaitForExit(Setup));
        Assert.True(Until(() => Launches() == 1));
        DateTime setupWritten = File.GetLastWriteTimeUtc(State);

        Assert.True(Mono(Exe).WaitForExit(60000));
        Assert.True(Until(() => Launches() == 2));
        // An unchanged write time shows the second run skipped setup.
        Assert.Equal(setupWritten, File.GetLastWriteTimeUtc(State));

        File.AppendAllText(Requirements, "# one more\n");
        Assert.True(Mono(Exe).WaitForExit(Setup));
        // The appended line changes the hash, so a match proves setup ran again.
        Assert.Contains("\"ok\": true, \"requirements\": \"" + RequirementsHash() + "\"", ReadState());
        Assert.True(Until(() => Launches() == 3));
    }

    [Fact]
    public void SetupWithPythonInstalledForThisUser() {
        InstallPythonForThisUser();
        Assert.True(Mono(Exe).WaitForExit(Setup));
        // The Scripts folder exists because python.exe, after a successful -m venv, copies itself
        // there.
        Assert.True(File.Exists(Path.Combine(Aarl, ".venv", "Scripts", "python.exe")));
        Assert.Contains("\"ok\": true, \"requirements\": \"" + RequirementsHash() + "\"", ReadState());
        Assert.True(Until(() => Launches() == 1));

        // A Python that writes much to stderr while it makes the environment (verbose mode here).
        Directory.Delete(Path.Combine(Aarl, ".venv"), true);
        // Not waited on; only the launch count matters here.
        Mono(Exe, ("PYTHONVERBOSE", "2"));
        Assert.True(Until(() => Launches() == 2));
    }

    [Fact]
    public void SetupOnFreshPcDownloadsAndInstallsPython() {
        string mirror = Path.Combine(dir, "mirror");
        Directory.CreateDirectory(Path.Combine(mirror, "3.12.8"));
        File.Copy(StandInPython, Path.Combine(mirror, "3.12.8", "python-3.12.8-amd64.exe"));
        // Binding port 0 makes the system pick a free port, which is released for http.server to
        // take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Start("python3", new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", mirror });
        // Waits up to 30 s for the server to accept a connection.
        Assert.True(Until(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } }, 30000));

        Assert.True(Mono(Exe, ("AARL_SETUP_SIMULATE_FRESH_PC", "1"), ("AARL_SETUP_PYTHON_MIRROR", "http://127.0.0.1:" + port)).WaitForExit(Setup));
        Assert.True(File.Exists(Path.Combine(Home, ".local", "share", "Programs", "Python", "Python312", "python.exe")));
        Assert.True(Until(() => Launches() == 1));
    }

    [Fact]
    public void FailedSetupStopsAndTryAgainFinishes() {
        File.WriteAllText(Requirements, "aarl-package-that-cannot-be-had\n");
        InstallPythonForThisUser();
        var aarl = Mono(Exe);
        Assert.True(Until(() => ReadState().Contains("\"ok\": false")));
        // After a failed setup the process stays running instead of exiting.
        Assert.False(aarl.WaitForExit(3000));
        Assert.Equal(0, Launches());

        File.WriteAllText(Requirements, "# mended\n");
        string window = Xdotool("search", "--name", "^AARL setup$");
        // Clicks the same point again on each pass until the process exits, in case an earlier
        // click lands before the window responds.
        Assert.True(Until(() => { Xdotool("mousemove", "--window", window, "468", "403", "click", "1"); return aarl.WaitForExit(3000); }));
        Assert.Contains("\"ok\": true", ReadState());
        Assert.True(Until(() => Launches() == 1));
    }

    [Fact]
    public void AarlFolderIsLookedForBesideAndAboveTheExe() {
        string alone = Directory.CreateTempSubdirectory("aarl-alone").FullName;
        File.Copy(Exe, Path.Combine(alone, "AARL.exe"));
        try {
            var warned = Mono(Path.Combine(alone, "AARL.exe"));
            // With no AARL folder near it, the exe shows a window titled exactly AARL and keeps
            // running.
            Assert.True(Until(() => Xdotool("search", "--name", "^AARL$") != "", 60000));
            Assert.False(warned.HasExited);
        } finally { Directory.Delete(alone, true); }

        Directory.CreateDirectory(Path.Combine(Aarl, "bin"));
        File.Copy(Exe, Path.Combine(Aarl, "bin", "AARL.exe"));
        // From AARL/bin the exe finds the AARL folder one level up and opens the setup window.
        Mono(Path.Combine(Aarl, "bin", "AARL.exe"));
        Assert.True(Until(() => Xdotool("search", "--name", "^AARL setup$") != "", 60000));
    }
}
