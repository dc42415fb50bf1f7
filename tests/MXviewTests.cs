/*
 * End-to-end tests that run MXview.exe under Mono through Install, each in a fresh temporary
 * folder, with config entries that are small sh scripts leaving marker files. Each test starts
 * MXview, polls with WaitFor until markers or log lines appear, then sends a signal, rewrites
 * config.json or lets entries exit, and checks how MXview ends. Disposing the Install kills what
 * is left and deletes the folder. The last test calls FileHandler.LoadJson directly.
 */
using System.IO;
using System.Threading;
using MXFederal.util;
using Xunit;

namespace MXFederal.Tests {
    public class MXviewTests {
        [Fact]
        public void ConsoleStartsEntriesDependenciesFirstAndStopsOnCtrlC() {
            using (Install install = new Install(killProcesses: "mxvictim.exe", debug: "true")) {
                // A copy of sleep under its own name, so Running can tell whether this very
                // process still lives once MXview stops.
                File.Copy("/bin/sleep", install.Folder + "/mxvictim");
                // worker is listed first but names noisy in Depency, so the log order checked
                // below shows the dependency starting first.
                install.Start(
                    Install.Entry("worker", "echo up > {0}/worker; exec {0}/mxvictim 300", ", \"Depency\": [\"noisy\"]"),
                    Install.Entry("noisy", "echo oops >&2; echo $GREETING; echo up > {0}/noisy; exec tail -f {0}/noisy",
                        ", \"Monitor\": true, \"EnvVar\": {\"GREETING\": \"hello\"}"));
                // Also waits for noisy's stderr to reach noisy_error.log and its EnvVar value to
                // reach noisy.log.
                Install.WaitFor(() => install.Output().Contains("MXview is running") && install.Exists("worker") &&
                    install.Log("noisy_error").Contains("oops") && install.Log("noisy").Contains("hello"));
                Assert.True(install.Log("ServiceLog").IndexOf("Process Run noisy") < install.Log("ServiceLog").IndexOf("Process Run worker"));

                // SIGINT stands for Ctrl+C in console mode.
                install.Signal("INT");
                Assert.True(install.Mono.WaitForExit(10000));
                Assert.Contains("Stop NewMXview Service", install.Log("ServiceLog"));
                Install.WaitFor(() => !Install.Running(install.Folder + "/mxvictim"));
            }
        }

        [Fact]
        public void StrictEntryRestartsWithItsDependencyAndFiveQuickExitsEndMXview() {
            using (Install install = new Install()) {
                // crasher is plain sleep 2, so it exits every two seconds; being Monitor and
                // Strict, each exit restarts it with child.
                string crasher = "{\"Name\": \"crasher\", \"ExecPath\": \"/bin/\", \"ExecCommand\": \"sleep\", \"Arg\": \"2\", " +
                    "\"Monitor\": true, \"Strict\": true, \"DelayTime\": 100, \"Depency\": [\"child\"]}";
                // Each start of child appends one line, so the line count counts starts; the
                // trailing colon keeps tail a child of sh.
                string child = Install.Entry("child", "echo up >> {0}/child; tail -f {0}/child; :");
                install.Start(crasher, child);
                Install.WaitFor(() => install.Log("ServiceLog").Contains("Process Run crasher"));
                // Adds late while MXview runs; the test expects it to be started from the
                // rewritten file.
                install.WriteConfig(crasher, child, Install.Entry("late", "echo up > {0}/late; exec tail -f {0}/late"));

                Assert.True(install.Mono.WaitForExit(60000));
                Assert.Contains("crashertrying to recover 5 times", install.Log("ServiceLog"));
                // Exactly five lines, one per start of child.
                Assert.Equal(5, File.ReadAllLines(install.Folder + "/child").Length);
                // child's tail must not outlive MXview.
                Assert.False(Install.Running("tail -f " + install.Folder + "/child"));
                Assert.True(install.Exists("late"));
            }
        }

        [Fact]
        public void RemovedStrictEntryStillLetsOthersRestartAndAStrictEntryThatCannotRestartEndsMXview() {
            using (Install install = new Install()) {
                File.Copy("/bin/sh", install.Folder + "/keeper");
                // keeper is a copy of sh, so deleting it later makes a restart impossible; {1}
                // marks which config version started it.
                string keeper = "{\"Name\": \"keeper\", \"ExecPath\": \"" + install.Folder + "/\", \"ExecCommand\": \"keeper\", " +
                    "\"Monitor\": true, \"Strict\": true, \"DelayTime\": 100, \"Arg\": \"-c \\\"echo {1} >> {0}/keeper.txt; " +
                    "until [ -f {0}/go2 ]; do sleep 0.1; done\\\"\"}";
                // gone is Strict but not Monitor, and exits once go1 exists.
                install.Start(Install.Entry("gone", "until [ -f {0}/go1 ]; do sleep 0.1; done", ", \"Strict\": true"),
                    keeper.Replace("{1}", "one"));
                Install.WaitFor(() => install.Exists("keeper.txt"));
                // The rewritten config drops gone and changes keeper's marker to "two".
                install.WriteConfig(keeper.Replace("{1}", "two"));
                File.WriteAllText(install.Folder + "/go1", "");
                // Expects keeper to be started again from the rewritten entry after the removed
                // gone has exited.
                Install.WaitFor(() => File.ReadAllText(install.Folder + "/keeper.txt").Contains("two"));

                File.Delete(install.Folder + "/keeper");
                // keeper now exits with its program gone, so MXview must end.
                File.WriteAllText(install.Folder + "/go2", "");
                Assert.True(install.Mono.WaitForExit(20000));
            }
        }

        [Fact]
        public void ServiceStartsEntriesAndStopsThemOnSigterm() {
            // In service mode the config and logs live under the data folder.
            using (Install install = new Install("service", "mxvictim.exe")) {
                File.Copy("/bin/sleep", install.Folder + "/mxvictim");
                install.Start(Install.Entry("victim", "echo up > {0}/victim; exec {0}/mxvictim 300"));
                Install.WaitFor(() => install.Exists("victim") && install.Output().Contains("MXview is running"));
                // mono-service takes SIGTERM only once OnStart has returned, a moment after that line.
                Thread.Sleep(1000);
                install.Signal("TERM");
                Assert.True(install.Mono.WaitForExit(10000));
                Assert.Contains("Windows Service Stop", install.Log("ServiceLog"));
                Install.WaitFor(() => !Install.Running(install.Folder + "/mxvictim"));
            }
        }

        [Fact]
        public void UnknownModeIsReported() {
            // "bogus" replaces "console" as the mode in MXview.exe.config.
            using (Install install = new Install("bogus")) {
                install.Start();
                Assert.True(install.Mono.WaitForExit(10000));
                Assert.Contains("config mode is wrang. please check app.config", install.Output());
            }
        }

        [Fact]
        public void EntryWhoseProgramIsMissingIsLoggedAndTheOthersStart() {
            using (Install install = new Install()) {
                // ghost names a program that does not exist; after must still start.
                install.Start(
                    "{\"Name\": \"ghost\", \"ExecPath\": \"/\", \"ExecCommand\": \"/no/such/program\", \"DelayTime\": 100}",
                    Install.Entry("after", "echo up > {0}/after; exec tail -f {0}/after"));
                Install.WaitFor(() => install.Exists("after"));
                Assert.Contains("Error On the open ghost", install.Log("ServiceLog"));
            }
        }

        [Fact]
        public void LoadJsonReadsEveryField() {
            string path = Path.GetTempFileName();
            // The second entry holds only a Name, so unset fields must not break loading.
            File.WriteAllText(path, "[{\"Name\": \"a\", \"ExecPath\": \"p\", \"ExecCommand\": \"c\", \"Arg\": \"x y\", \"DelayTime\": 5, " +
                "\"Monitor\": true, \"Strict\": true, \"Depency\": [\"b\"], \"EnvVar\": {\"K\": \"V\"}}, {\"Name\": \"b\"}]");
            Config.Config config = FileHandler.LoadJson(path)[0];
            File.Delete(path);

            // One array comparison reports every field at once; Depency and EnvVar values are JSON
            // tokens cast to string.
            Assert.Equal(new object[] { "a", "p", "c", "x y", 5, true, true, "b", "V" },
                new object[] { config.Name, config.ExecPath, config.ExecCommand, config.Arg, config.DelayTime,
                    config.Monitor, config.Strict, (string)config.Depency[0], (string)config.EnvVar["K"] });
        }
    }
}
