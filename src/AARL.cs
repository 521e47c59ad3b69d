/*
 * Locates the AARL folder near the executable and checks whether a previous setup is complete: the
 * venv, the built UI and the llama.cpp engine must exist, and the setup-state record must match
 * the current requirements.txt hash. If so, it launches app/launcher.py with pythonw and shows no
 * window. Otherwise a setup form runs the install on a background thread: it finds or installs
 * Python 3.11/3.12, recreates .venv when needed, then runs app/bootstrap.py and turns its
 * STEP/INFO/FAIL/DONE output lines into checklist marks, status text and log lines. Program.Root
 * must be set by Main before any path property or helper runs, since they all build paths from it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

static class Program {
    /// <summary>
    /// Used both in the download URL and the temp installer name, e.g. "3.12.8" gives
    /// .../3.12.8/python-3.12.8-amd64.exe.
    /// </summary>
    const string PY_VERSION = "3.12.8";

    public static string Root;
    public static string ExePath;

    /// <summary>
    /// A directory counts as the root only if both app\launcher.py and requirements.txt exist; the
    /// null check short-circuits before Path.Combine, which would throw on null.
    /// </summary>
    static bool IsAarl(string dir) {
        return dir != null
            && File.Exists(Path.Combine(dir, "app", "launcher.py"))
            && File.Exists(Path.Combine(dir, "requirements.txt"));
    }
    /// <summary>
    /// Windows venv layout: python.exe is used for commands whose output is read, pythonw.exe for
    /// launching the app without a console.
    /// </summary>
    public static string VenvPython  { get { return Path.Combine(Root, ".venv", "Scripts", "python.exe"); } }
    public static string VenvPythonW { get { return Path.Combine(Root, ".venv", "Scripts", "pythonw.exe"); } }

    // ---------------------------------------------------------------- process helper
    public static string Run(string exe, string args, int timeoutMs) {
        // Returns the trimmed stdout followed by stderr only when the process exits with code 0
        // within timeoutMs. A timeout (the process is killed), a nonzero exit or a failure to
        // start (e.g. the exe is not on PATH) all return null, which callers treat as "not
        // available".
        try {
            var psi = new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi)) {
                // Both pipes are drained asynchronously before waiting, so a child that fills one
                // pipe buffer cannot stall until the timeout.
                var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch {} return null; }
                string o = so.Result + se.Result;
                return p.ExitCode == 0 ? o.Trim() : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Hashes the whole file and keeps the first 16 lowercase hex characters (8 bytes); AllReady
    /// compares this against the value stored in setup-state.json.
    /// </summary>
    static string Sha16(string file) {
        using (var s = System.Security.Cryptography.SHA256.Create()) {
            var h = s.ComputeHash(File.ReadAllBytes(file));
            var sb = new System.Text.StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString().Substring(0, 16);
        }
    }

    // Fully installed: venv, built UI, llama.cpp engine, and the last setup finished for this exact
    // requirements.txt. Models are NOT part of this check - the app can finish AI setup later.
    public static bool AllReady() {
        // Any exception, such as an unreadable state file, counts as not ready, so the setup form
        // opens instead of the app crashing.
        try {
            if (!File.Exists(VenvPythonW) || !File.Exists(VenvPython)) return false;
            if (!File.Exists(Path.Combine(Root, "frontend", "dist", "index.html"))) return false;
            if (!File.Exists(Path.Combine(Root, "engines", "llama.cpp", "llama-server.exe"))) return false;
            string state = Path.Combine(Root, "data", "setup-state.json");
            if (!File.Exists(state)) return false;
            string o = File.ReadAllText(state);
            // Plain substring matching, so the state file must contain exactly `"ok": true` and
            // `"requirements": "<hash>"` with these spaces; any edit to requirements.txt changes
            // the hash and forces setup to run again.
            if (!o.Contains("\"ok\": true")) return false;
            if (!o.Contains("\"requirements\": \"" + Sha16(Path.Combine(Root, "requirements.txt")) + "\"")) return false;
            // and the environment should still work
            return Run(VenvPython, "-c \"print(1)\"", 20000) != null;
        } catch { return false; }
    }

    // Find a Python 3.11/3.12.
    public static string FindPython() {
        // Simulate a machine with no Python (self-test).
        bool noSystemPy = Environment.GetEnvironmentVariable("AARL_SETUP_SIMULATE_FRESH_PC") == "1";
        // Asks the py launcher for 3.12, then 3.11, to print its interpreter path; the path is
        // accepted only if it exists. This is skipped in simulated fresh-PC mode.
        if (!noSystemPy) foreach (string v in new[] { "3.12", "3.11" }) {
            string o = Run("py", "-" + v + " -c \"import sys; print(sys.executable)\"", 20000);
            if (o != null && File.Exists(o)) return o;
        }
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Checks the default per-user install folders, which is where InstallPython's per-user
        // install lands; this runs even in simulated mode, so a freshly installed Python is still
        // found.
        foreach (string v in new[] { "Python312", "Python311" }) {
            string p = Path.Combine(local, "Programs", "Python", v, "python.exe");
            if (File.Exists(p)) return p;
        }
        // In simulated mode, PATH is not consulted at all.
        if (noSystemPy) return null;
        // last resort: plain `python` on PATH, but only a real 3.11/3.12
        string any = Run("python", "-c \"import sys; print(sys.version_info[:2] in ((3,12),(3,11)) and sys.executable or '')\"", 20000);
        // The script prints an empty string for any other version, which Run trims to "" and this
        // check rejects.
        if (!string.IsNullOrEmpty(any) && File.Exists(any)) return any;
        return null;
    }

    /// <summary>
    /// Download and install Python 3.12 for the current user. No admin rights required.
    /// </summary>
    public static string InstallPython(Action<string> say, Action<int> pct) {
        // The mirror variable replaces only the base URL; the version folder and file name are
        // always appended.
        string url = (Environment.GetEnvironmentVariable("AARL_SETUP_PYTHON_MIRROR") ?? "https://www.python.org/ftp/python") + "/" + PY_VERSION + "/python-" + PY_VERSION + "-amd64.exe";
        string inst = Path.Combine(Path.GetTempPath(), "aarl-python-" + PY_VERSION + ".exe");
        say("Downloading Python " + PY_VERSION + " (about 25 MB)...");
        // Sets TLS 1.2 for the whole process before the HTTPS download.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        using (var wc = new System.Net.WebClient()) {
            wc.Headers.Add("User-Agent", "AARL-setup");
            // The async download plus this event blocks the calling worker thread while still
            // delivering progress callbacks through pct; WaitOne has no timeout.
            var done = new System.Threading.ManualResetEvent(false);
            Exception err = null;
            wc.DownloadProgressChanged += (s, e) => pct(e.ProgressPercentage);
            wc.DownloadFileCompleted += (s, e) => { err = e.Error; done.Set(); };
            wc.DownloadFileAsync(new Uri(url), inst);
            done.WaitOne();
            if (err != null) throw new Exception("could not download Python: " + err.Message);
        }
        say("Installing Python " + PY_VERSION + " for this user (no admin needed)...");
        // -1 switches the bar to marquee, since the silent installer reports no progress.
        pct(-1);
        // Per-user install without PATH changes, the py launcher, tests, docs or shortcuts; with
        // no launcher, FindPython finds the new Python through the LocalAppData path.
        var psi = new ProcessStartInfo(inst, "/quiet InstallAllUsers=0 PrependPath=0 Include_launcher=0 Include_test=0 Include_doc=0 Shortcuts=0") {
            UseShellExecute = false, CreateNoWindow = true };
        var p = Process.Start(psi);
        p.WaitForExit();
        // Success is judged by whether FindPython then finds Python, not by the installer's exit
        // code, which appears only in the error message.
        try { File.Delete(inst); } catch {}
        string found = FindPython();
        if (found == null) throw new Exception("Python was installed but could not be found (exit code " + p.ExitCode + ")");
        return found;
    }

    // ---------------------------------------------------------------- actions
    public static void StartApp() {
        // Starts the launcher with the windowless interpreter and Root as the working directory;
        // the script path is quoted for folders with spaces. It does not wait for the app.
        var psi = new ProcessStartInfo {
            FileName = VenvPythonW,
            Arguments = "\"" + Path.Combine(Root, "app", "launcher.py") + "\"",
            WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true };
        Process.Start(psi);
    }

    [STAThread]
    static void Main() {
        ExePath = Application.ExecutablePath;
        // Trimming the trailing separator makes GetDirectoryName return the parent folder rather
        // than the same folder.
        string home = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        // Checked in order (an AARL subfolder next to the exe, the exe folder, its parent, then
        // Downloads\AARL); the first match wins.
        string[] cands = {
            Path.Combine(home, "AARL"),
            home,
            Path.GetDirectoryName(home),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "AARL"),
        };
        foreach (string d in cands) if (IsAarl(d)) { Root = d; break; }
        if (Root == null) {
            MessageBox.Show("The AARL folder was not found.\n\nKeep AARL.exe next to the AARL folder.", "AARL",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Already installed? Just start - no window, no delay.
        if (AllReady()) {
            // A start failure is shown in a message box, since no window exists yet.
            try { StartApp(); }
            catch (Exception e) { MessageBox.Show("AARL could not start:\n" + e.Message, "AARL"); }
            return;
        }

        // Reached only when something is missing.
        Application.EnableVisualStyles();
        Application.Run(new SetupForm());
    }
}

/// <summary>
/// A dark fixed-size dialog showing the step checklist, status line, progress bar and log; all work
/// runs on a background thread and reaches the controls only through Ui.
/// </summary>
class SetupForm : Form {
    /// <summary>
    /// Indices 0 and 1 are handled in C#; bootstrap.py's "STEP k" lines mark index k+1.
    /// </summary>
    static readonly string[] STEPS = {
        "Python 3.12", "AARL's Python environment", "Python packages",
        "User interface", "AI engine (llama.cpp)", "Shortcuts"
    };

    readonly Label title, status;
    readonly ProgressBar bar;
    readonly TextBox log;
    readonly Button retry, close;
    readonly ListBox steps;

    public SetupForm() {
        Text = "AARL setup";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Program.ExePath); } catch {}
        ClientSize = new System.Drawing.Size(640, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(18, 18, 27);
        ForeColor = System.Drawing.Color.FromArgb(230, 230, 240);
        Font = new System.Drawing.Font("Segoe UI", 9.5f);

        title = new Label { Text = "Setting up AARL",
            Font = new System.Drawing.Font("Segoe UI Semibold", 16f) };
        title.SetBounds(20, 14, 600, 34);
        status = new Label { Text = "Checking this computer..." };
        status.SetBounds(20, 50, 600, 22);
        steps = new ListBox {
            BackColor = System.Drawing.Color.FromArgb(28, 28, 40), ForeColor = ForeColor,
            BorderStyle = BorderStyle.None, SelectionMode = SelectionMode.None };
        steps.SetBounds(20, 80, 220, 140);
        foreach (string s in STEPS) steps.Items.Add("  ·  " + s);
        bar = new ProgressBar();
        bar.SetBounds(256, 80, 364, 18);
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.Color.FromArgb(28, 28, 40), ForeColor = System.Drawing.Color.FromArgb(160, 160, 180),
            BorderStyle = BorderStyle.None, Font = new System.Drawing.Font("Consolas", 8.5f) };
        log.SetBounds(256, 106, 364, 270);
        var note = new Label { Text = "Only missing parts are installed. After this, the app downloads its AI models (about 5-10 GB) with a progress bar.",
            ForeColor = System.Drawing.Color.FromArgb(150, 150, 170) };
        note.SetBounds(20, 232, 220, 120);
        retry = new Button { Text = "Try again", Visible = false };
        retry.SetBounds(420, 388, 96, 30);
        // Hides itself and starts a new worker from step 1; a venv that still runs is reused.
        retry.Click += delegate { retry.Visible = false; Start(); };
        close = new Button { Text = "Close" };
        close.SetBounds(524, 388, 96, 30);
        close.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { title, status, steps, bar, log, note, retry, close });
        // Starting on Shown ensures the handle exists, because Ui silently drops actions before it
        // is created.
        Shown += delegate { Start(); };
    }

    // ---------------------------------------------------------------- UI marshalling
    void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }
    /// <summary>
    /// Status changes are also written to the log, so the log keeps the full history.
    /// </summary>
    void Say(string t)  { Ui(() => status.Text = t); Log(t); }
    void Log(string t)  { Ui(() => log.AppendText(t + Environment.NewLine)); }
    /// <summary>
    /// A negative value selects marquee; other values are capped at 100.
    /// </summary>
    void Pct(int p)     { Ui(() => { bar.Style = p < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; if (p >= 0) bar.Value = Math.Min(100, p); }); }
    /// <summary>
    /// Replaces the item text so the symbol shows the step's state.
    /// </summary>
    void Mark(int i, string sym) { Ui(() => steps.Items[i] = "  " + sym + "  " + STEPS[i]); }

    void Start() {
        // A background thread, so closing the form does not wait for a running step.
        new System.Threading.Thread(Work) { IsBackground = true }.Start();
    }

    void Work() {
        try {
            // ---------------- 1. Python
            Mark(0, "…");
            // An existing venv is kept only if its python actually runs; otherwise Python is
            // searched for and, failing that, installed.
            string py = File.Exists(Program.VenvPython) && Program.Run(Program.VenvPython, "-c \"print(1)\"", 20000) != null
                        ? Program.VenvPython : null;
            if (py == null) {
                Say("Looking for Python 3.12...");
                py = Program.FindPython();
                if (py == null) py = Program.InstallPython(Say, Pct);
            }
            Mark(0, "✓");

            // ---------------- 2. virtual environment
            Mark(1, "…");
            // Runs only when py came from outside the venv; any old .venv is deleted first, and
            // creation gets a five-minute timeout.
            if (py != Program.VenvPython) {
                Say("Creating AARL's Python environment...");
                Pct(-1);
                string venv = Path.Combine(Program.Root, ".venv");
                if (Directory.Exists(venv)) Directory.Delete(venv, true);
                if (Program.Run(py, "-m venv \"" + venv + "\"", 300000) == null || !File.Exists(Program.VenvPython))
                    throw new Exception("could not create the Python environment with " + py);
            }
            Mark(1, "✓");

            // ---------------- 3-6. packages, user interface, AI engine, shortcuts (Python)
            var psi = new ProcessStartInfo(Program.VenvPython,
                "-u \"" + Path.Combine(Program.Root, "app", "bootstrap.py") + "\" \"" + Program.ExePath + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Program.Root, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // Makes Python write UTF-8 to match StandardOutputEncoding, so non-ASCII text in the
            // output survives.
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            string failMsg = null;
            // The checklist index currently in progress; -1 means no bootstrap step has started.
            int lastStep = -1;
            using (var p = Process.Start(psi)) {
                // stderr is logged through events while this thread reads stdout line by line. A
                // FAIL message is only remembered, and DONE ticks the last step.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
                p.BeginErrorReadLine();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) {
                    if (line.StartsWith("STEP ")) {
                        // Splits into at most four fields so the message keeps its spaces, e.g.
                        // "STEP 2 x Building UI" gives n=3 ("User interface") and the status
                        // "Building UI"; the third field is not used here.
                        string[] f = line.Split(new[] { ' ' }, 4);
                        int n = int.Parse(f[1]) + 1;
                        // When the step number changes, the previous step is ticked and the new
                        // one is marked in progress.
                        if (n != lastStep) { if (lastStep >= 0) Mark(lastStep, "✓"); lastStep = n; Mark(lastStep, "…"); }
                        Say(f[3]);
                        Pct(-1);
                    } else if (line.StartsWith("INFO ")) Log(line.Substring(5));
                    else if (line.StartsWith("FAIL ")) failMsg = line.Substring(5);
                    else if (line.StartsWith("DONE"))  { if (lastStep >= 0) Mark(lastStep, "✓"); }
                    else Log(line);
                }
                // The exit code decides success; a remembered FAIL message is preferred over the
                // generic text.
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(failMsg ?? ("setup step failed (exit code " + p.ExitCode + ")"));
            }

            // ---------------- done -> start
            Say("Everything is installed. Starting AARL...");
            Pct(100);
            Program.StartApp();
            // Gives the user a moment to see the final message before the form closes on the UI
            // thread.
            System.Threading.Thread.Sleep(1500);
            Ui(Close);
        } catch (Exception e) {
            // Errors from any step end up here; the title changes, the retry button appears and
            // the bar is reset.
            Say("Setup stopped: " + e.Message);
            Ui(() => { title.Text = "Setup did not finish"; retry.Visible = true;
                       bar.Style = ProgressBarStyle.Continuous; bar.Value = 0; });
        }
    }
}
