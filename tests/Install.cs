using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MXFederal.Tests {
    // MXview.exe with its build, copied into a temporary folder and run there under Mono as the README says.
    // Dispose ends every process whose command line names that folder.
    class Install : IDisposable {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mxview-" + Guid.NewGuid().ToString("N"));
        public Process Mono;

        public Install(string mode = "console") {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string build = Path.Combine(baseDirectory, "..", "..", "..", "..", "src", "bin", new DirectoryInfo(baseDirectory).Parent.Name, "net48");
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(build)) {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            string settings = Path.Combine(Folder, "MXview.exe.config");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"console\"", "\"" + mode + "\""));
        }

        // A config.json entry; its program is "sh -c script", with {0} in the script standing for the folder.
        public static string Entry(string name, string script, string more = "") {
            return "{\"Name\": \"" + name + "\", \"ExecPath\": \"/bin/\", \"ExecCommand\": \"sh\", \"DelayTime\": 100, " +
                "\"Arg\": \"-c \\\"" + script + "\\\"\"" + more + "}";
        }

        public void Start(params string[] entries) {
            File.WriteAllText(Path.Combine(Folder, "config.json"), ("[" + string.Join(",", entries) + "]").Replace("{0}", Folder));
            ProcessStartInfo start = new ProcessStartInfo("mono", "MXview.exe") {
                WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Mono = Process.Start(start);
        }

        public string Log(string name) {
            string path = Path.Combine(Folder, name + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public bool Exists(string name) {
            return File.Exists(Path.Combine(Folder, name));
        }

        public void Signal(string signal) {
            Process.Start("kill", "-" + signal + " " + Mono.Id).WaitForExit();
        }

        public static void WaitFor(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        public void Dispose() {
            Process.Start("pkill", "-KILL -f " + Folder).WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
