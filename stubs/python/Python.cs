// Stand-in for Windows CPython 3.12 (python.exe, pythonw.exe) and for python.org's installer of it.
// With /quiet it installs itself for this user where Program.FindPython looks; otherwise it runs
// the venv's ../bin/python beside it, else this machine's python3, and gives venvs the Windows layout.
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;

static class Python {
    static int Main(string[] args) {
        string self = typeof(Python).Assembly.Location;
        // Unlike the real installer, this stub copies only itself, and /quiet counts only as the
        // first argument.
        if (args.Length > 0 && args[0] == "/quiet") {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python312");
            Directory.CreateDirectory(dir);
            File.Copy(self, Path.Combine(dir, "python.exe"), true);
            return 0;
        }
        string venvPy = Path.Combine(Path.GetDirectoryName(self), "..", "bin", "python");
        var psi = new ProcessStartInfo(File.Exists(venvPy) ? venvPy : "python3",
            string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) {
            UseShellExecute = false };
        using (var p = Process.Start(psi)) {
            p.WaitForExit();
            if (p.ExitCode == 0 && args.Length > 2 && args[0] == "-m" && args[1] == "venv") {
                string scripts = Path.Combine(args[2], "Scripts");
                Directory.CreateDirectory(scripts);
                File.Copy(self, Path.Combine(scripts, "python.exe"), true);
                File.Copy(self, Path.Combine(scripts, "pythonw.exe"), true);
            }
            return p.ExitCode;
        }
    }
}
