using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MXFederal.Tests {
    // MXview.exe with its build, copied into a temporary folder and run there under Mono as the README says,
    // with a %mxviewpro_data% folder in it and the stop programs of stubs/ on PATH.
    // Dispose ends every process whose command line names that folder.
    class Install : IDisposable {
        /// <summary>
        /// A new folder per instance keeps parallel tests apart, and keeps the pkill in Dispose
        /// from matching another test's processes.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mxview-" + Guid.NewGuid().ToString("N"));
        public Process Mono;
        private readonly string mode;
        // Where config.json and the logs are: the folder in console mode, %mxviewpro_data%\...\MXviewFoundation as a service.
        private readonly string logs;
        /// <summary>
        /// Climbs from the test output folder (tests/bin/&lt;configuration&gt;/&lt;framework&gt;)
        /// to the repository root.
        /// </summary>
        private readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");

        public Install(string mode = "console", string killProcesses = "", string debug = "false") {
            // Takes MXview's build of the same configuration as this test build.
            string build = Path.Combine(root, "src", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            string service = Path.Combine(Folder, "data", "nms-platform", "utility", "MXviewFoundation");
            this.mode = mode;
            logs = mode == "service" ? service : Folder;
            // Mono keeps the trailing backslash of the folder that KillChildProcess.exe runs in.
            Directory.CreateDirectory(Path.Combine(service, "publish\\"));
            foreach (string file in Directory.GetFiles(build)) {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            string settings = Path.Combine(Folder, "MXview.exe.config");
            // Each Replace matches the exact default text of the shipped config; if that text
            // changes, the setting silently stays at its default.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"console\"", "\"" + mode + "\"")
                .Replace("\"KillProcesses\" value=\"\"", "\"KillProcesses\" value=\"" + killProcesses + "\"")
                .Replace("\"Debug\" value=\"false\"", "\"Debug\" value=\"" + debug + "\""));
        }

        // A config.json entry; its program is "sh -c script", with {0} in the script standing for the folder.
        public static string Entry(string name, string script, string more = "") {
            return "{\"Name\": \"" + name + "\", \"ExecPath\": \"/bin/\", \"ExecCommand\": \"sh\", \"DelayTime\": 100, " +
                "\"Arg\": \"-c \\\"" + script + "\\\"\"" + more + "}";
        }

        public void WriteConfig(params string[] entries) {
            // Every "{0}" in the entries becomes the folder, wherever it appears.
            File.WriteAllText(Path.Combine(logs, "config.json"), ("[" + string.Join(",", entries) + "]").Replace("{0}", Folder));
        }

        public void Start(params string[] entries) {
            WriteConfig(entries);
            string command = (mode == "service" ? "mono-service --no-daemon -l:" + Folder + "/lock " : "mono ") + Folder + "/MXview.exe";
            // exec makes sh replace itself, so Mono.Id is MXview's own process and signals reach
            // it rather than the shell.
            ProcessStartInfo start = new ProcessStartInfo("sh", "-c \"exec " + command + " > out.txt\"") {
                WorkingDirectory = Folder, UseShellExecute = false
            };
            // Lets Mono resolve the program's backslash paths and file names of any case.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["mxviewpro_data"] = Path.Combine(Folder, "data");
            // stubs comes first so its stop programs shadow any others of the same name.
            start.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs") + ":" + start.EnvironmentVariables["PATH"];
            Mono = Process.Start(start);
        }

        public string Log(string name) {
            return Read(Path.Combine(logs, name + ".log"));
        }

        public string Output() {
            return Read(Path.Combine(Folder, "out.txt"));
        }

        private static string Read(string path) {
            // A file not yet written reads as empty, so WaitFor conditions stay false until it
            // appears.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public bool Exists(string name) {
            return File.Exists(Path.Combine(Folder, name));
        }

        public static bool Running(string commandLine) {
            // -f matches anywhere in the full command line; exit code 0 means at least one process
            // matched.
            Process pgrep = Process.Start("pgrep", "-f \"" + commandLine + "\"");
            pgrep.WaitForExit();
            return pgrep.ExitCode == 0;
        }

        public void Signal(string signal) {
            Process.Start("kill", "-" + signal + " " + Mono.Id).WaitForExit();
        }

        public static void WaitFor(Func<bool> condition) {
            // Up to 100 tries 200 ms apart, about 20 seconds, then one last check that fails the
            // test.
            for (int i = 0; i < 100 && !condition(); i++) {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        public void Dispose() {
            // Ends MXview and everything it started, since their command lines name the folder,
            // before the folder is deleted.
            Process.Start("pkill", "-KILL -f " + Folder).WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
