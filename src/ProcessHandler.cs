/*
 * Supervises external programs described by config entries. StartAllProcessWithConfigs starts each
 * entry, its Depency names first. It records the entry in processMonitor with the ProcessInfo
 * objects it depends on, and for Strict entries it hooks the Exited event. When a hooked process
 * exits, Process_Exited kills that entry's dependencies, rereads config.json to start newly added
 * names, counts quick exits toward a full shutdown, and calls ProcessInfo.Reload on entries that
 * changed or are down. KillAllProcess stops everything by launching two helper commands; the
 * console handler, Program and MXviewService all stop through it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using MXFederal.Config;
using System.IO;
using System;
using MXFederal.Util;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using MXFederal.util;

namespace MXFederal {
    /// <summary>
    /// Values of the Mode app setting, matched by the switch in Program.Main.
    /// </summary>
    class Constants {
        internal const string mode_console = "console";
        internal const string mode_windows = "windows";
        internal const string mode_service = "service";

    }
    /// <summary>
    /// Pairs one running Process with the Config entry that started it, plus restart bookkeeping.
    /// Instances are keys of processMonitor and compare by reference, not by Name.
    /// </summary>
    public class ProcessInfo {
        public Process Process { get; set; }
        public Config.Config Config { get; set; }
        /// <summary>
        /// Counts consecutive exits that came within 400000 ms of start. Process_Exited resets it
        /// after a longer run and stops everything when it reaches 5.
        /// </summary>
        public int RebootTime { get; set; }
        /// <summary>
        /// Set by Process_Exited when the entry is killed as a dependency, reaches five quick
        /// exits, or is missing from the reloaded file. Reload clears it.
        /// </summary>
        public bool DontReboot { get; set; }
        /// <summary>
        /// Marks a process killed as a dependency. The reload pass in Process_Exited restarts
        /// flagged entries that are still in config.json.
        /// </summary>
        public bool CloseByDepency { get; set; }
        public JArray depencyon;

        public ProcessInfo() { }
        public ProcessInfo(Config.Config config, Process process) {
            this.Process = process;
            this.Config = config;
            this.RebootTime = 0;
        }


        /// <summary>
        /// Restarts the entry. It waits the config's delay, then detaches the exit handler so that
        /// killing the old tree does not re-enter Process_Exited, then clears both flags and starts
        /// a new process from the current Config.
        /// </summary>
        public void Reload() {
            lock (Config) {
                ProcessHandler.ProcessDelay(Config);
                Process.Exited -= ProcessHandler.ProcessCloseEvent;
                ProcessHandler.KillProcessAndChildren(Process.Id);
                DontReboot = false;
                CloseByDepency = false;
                // For Strict configs the create methods hook Exited again on the new process.
                Process = ProcessHandler.createProcessWithFlag(Config.Monitor,Config);
            }
        }
    }
    public class ProcessHandler {

        /// <summary>
        /// Held in a static field so the delegate handed to native code stays referenced and is not
        /// garbage collected.
        /// </summary>
        private static CloseEventHandler handler;
        private static bool saveStop;

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(CloseEventHandler handler, bool add);


        private delegate bool CloseEventHandler(CtrlType sig);
        private enum CtrlType {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// Runs on a thread Windows creates for console control events. Every signal calls
        /// KillAllProcess, and returning false passes the event on to the next handler, by default
        /// the one that ends the process.
        /// </summary>
        private static bool Handler(CtrlType sig) {

            switch (sig) {
                case CtrlType.CTRL_C_EVENT:
                    KillAllProcess(true);
                    return false;

                case CtrlType.CTRL_BREAK_EVENT:
                    KillAllProcess(true);
                    return false;

                case CtrlType.CTRL_LOGOFF_EVENT:
                    KillAllProcess(true);
                    return false;

                case CtrlType.CTRL_SHUTDOWN_EVENT:
                    KillAllProcess(true);
                    return false;

                case CtrlType.CTRL_CLOSE_EVENT:
                    KillAllProcess(true);
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Name to ProcessInfo, for Strict entries only; these trees are killed before
        /// Environment.Exit when a Strict entry fails to start.
        /// </summary>
        private static Dictionary<string, ProcessInfo> processList = new Dictionary<string, ProcessInfo>();
        /// <summary>
        /// Each started entry mapped to the ProcessInfo objects named in its Depency; when the
        /// key's process exits, every process in its list is killed.
        /// </summary>
        private static Dictionary<ProcessInfo, IList<ProcessInfo>> processMonitor = new Dictionary<ProcessInfo, IList<ProcessInfo>>();


        /// <summary>
        /// Sleeps forever after starting, because all later work happens in Exited events and the
        /// control handler on other threads.
        /// </summary>
        public static void RunConsoleMode() {
            onBegin();
            while (true) {
                Thread.Sleep(1000);
            }
        }

        private static void onBegin() {
            FileHandler.WriteToFile("Start NewMXview Service " + DateTime.Now.ToString());

            // Some biolerplate to react to close window event    

            handler += new CloseEventHandler(Handler);
            SetConsoleCtrlHandler(handler, true);


            string currentPath = Directory.GetCurrentDirectory();
            FileHandler.WriteToFile("Current service install path: " + currentPath);
            // Console mode reads config.json from the current directory, while the service reads
            // it under mxviewpro_data.
            string configPath = currentPath + "\\config.json";


            // Load config and start process
            AppSettings.Instance.ConfigPath = configPath;
            List<Config.Config> configs = FileHandler.LoadJson(configPath);
            AppSettings.Instance.Configs = configs;
            AppSettings.Instance.LogPath = configPath.Replace("config.json", "");

            StartAllProcessWithConfigs(configs);
        }

        /// <summary>
        /// Stops the children indirectly, without touching processMonitor. It starts pg_ctl to stop
        /// the cluster in data\gateway, then KillChildProcess.exe with the KillProcesses setting as
        /// its arguments. The second command is launched without waiting for the first. Neither
        /// config is Strict, so a failed launch returns null instead of exiting.
        /// </summary>
        internal static void KillAllProcess(bool safeStop) {
            saveStop = safeStop;
            FileHandler.WriteToFile("Stop NewMXview Service " + DateTime.Now.ToString());
            Console.WriteLine("Stop NewMXview Service " + DateTime.Now.ToString());
            try {
                Config.Config stopPostgres = new Config.Config() {
                    Name = "StopPostgres",
                    Arg = "stop -w -D data\\gateway",
                    ExecPath = "%mxviewpro_data%\\MXview-gateway",
                    ExecCommand = "bin\\pgsql\\bin\\pg_ctl.exe"
                };
                createProcess(stopPostgres);

                Config.Config stopAll = new Config.Config() {
                    Name = "StopAll",
                    Arg = AppSettings.Instance.KillProcess,
                    ExecPath = "%mxviewpro_data%\\nms-platform\\utility\\MXviewFoundation\\publish\\",
                    ExecCommand = "KillChildProcess.exe"
                };
                createProcess(stopAll);
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                FileHandler.WriteToFile(e.Message,"CloseFail");

            }
            
        }

        /// <summary>
        /// Blocks for config.DelayTime milliseconds, or 3000 when it is 0.
        /// </summary>
        internal static void ProcessDelay(Config.Config config) {
            int time = 3000;
            if (config.DelayTime != 0) {
                time = config.DelayTime;
            }

            Thread.Sleep(time);
        }
        /// <summary>
        /// Starts configs in list order, depth-first through Depency names. Names already in
        /// processMonitor are skipped, so an entry started as a dependency is not started again.
        /// Each attempt, successful or not, is followed by ProcessDelay.
        /// </summary>
        public static void StartAllProcessWithConfigs(List<Config.Config> configs) {

            // Must be set before any create call subscribes it. Recursive calls replace it with an
            // equal delegate, so a later -= still detaches earlier subscriptions.
            ProcessCloseEvent = new EventHandler(Process_Exited);

            foreach (Config.Config config in configs) {
                List<ProcessInfo> dependency = new List<ProcessInfo>();
                try {
                    if (config.Depency != null) {
                        List<String> depsConfig = config.Depency.ToObject<List<String>>();
                        foreach (String name in depsConfig) {
                            ProcessInfo depInfo = processMonitor.Keys.Where(x => x.Config.Name == name).FirstOrDefault();
                            if (depInfo != null) {
                                dependency.Add(depInfo);
                            } else {
                                // A dependency not yet started is taken from this same list and
                                // started recursively. For example, B with Depency ["A"], listed
                                // before A, starts A first and gets processMonitor[B] = [A]; when
                                // the loop later reaches A, the check below skips it.
                                Config.Config depConfig = configs.Find(x => x.Name == name);
                                StartAllProcessWithConfigs(new List<Config.Config>() { depConfig });
                                dependency.AddRange(processMonitor.Keys.Where(x => x.Config.Name == name));
                            }
                        }
                    }

                    if (processMonitor.Where(x => x.Key.Config.Name == config.Name).Select(y => y.Key).FirstOrDefault() == null) {
                        Process tempProc = createProcessWithFlag(config.Monitor, config);                      
                        ProcessInfo procInfo = new ProcessInfo(config, tempProc);

                        if (tempProc != null) {
                            processMonitor[procInfo] = dependency;
                            if (config.Strict)
                                processList[config.Name] = procInfo;
                        }

                        ProcessDelay(config);
                    }
                } catch (Exception e) {
                    FileHandler.WriteToFile(e.Message);
                    // A Strict entry that throws here kills every Strict process tree and exits
                    // the program with code 0.
                    if (config.Strict) {
                        foreach (KeyValuePair<string, ProcessInfo> entry in processList) {
                            KillProcessAndChildren(entry.Value.Process.Id);
                        }
                        Environment.Exit(0);
                    }
                }
            }

            Console.WriteLine("---------------------------");
            Console.WriteLine("MXview is running");
            Console.WriteLine("---------------------------");
        }

        internal static Process createProcessWithFlag(bool monitor,Config.Config config) {
            if (monitor) {
                return createProcessWithProcessMode(config);
            } else {
                return createProcess(config);
            }
        }

        /// <summary>
        /// Plain launch. Directory, file name and arguments get their %VAR% references expanded,
        /// the window is hidden, and Exited is hooked only for Strict entries. On failure a Strict
        /// entry kills all Strict trees and exits; other entries return null.
        /// </summary>
        private static Process createProcess(Config.Config config) {
            try {
                Process proc = new Process();
                proc.StartInfo = new ProcessStartInfo();
                proc.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(config.ExecPath);
                proc.StartInfo.FileName = Environment.ExpandEnvironmentVariables(config.ExecCommand);
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (config.Arg != null)
                    proc.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(config.Arg);
                proc.EnableRaisingEvents = true;
                if (config.Strict)
                    proc.Exited += ProcessCloseEvent;
                proc.Start();
                Console.WriteLine("Process Run " + config.Name);
                FileHandler.WriteToFile("Process Run " + config.Name);
                return proc;
            } catch (Exception e) {
                FileHandler.WriteToFile("Error On the open " + config.Name);
                FileHandler.WriteToFile(e.Message);
                if (config.Strict) {
                    foreach (KeyValuePair<string, ProcessInfo> entry in processList) {
                        KillProcessAndChildren(entry.Value.Process.Id);
                    }
                    Environment.Exit(0);
                }


                return null;
            }
        }

        /// <summary>
        /// Treats configs as equal when their Names match, so Except in Process_Exited finds added
        /// entries by name whatever their other fields hold.
        /// </summary>
        public class NameComparer : IEqualityComparer<Config.Config> {
            public int GetHashCode(Config.Config co) {
                if (co == null) {
                    return 0;
                }
                return co.Name.GetHashCode();
            }

            public bool Equals(Config.Config x1, Config.Config x2) {
                if (object.ReferenceEquals(x1, x2)) {
                    return true;
                }
                if (object.ReferenceEquals(x1, null) ||
                    object.ReferenceEquals(x2, null)) {
                    return false;
                }
                return x1.Name == x2.Name;
            }
        }
        /// <summary>
        /// Shared Exited handler for every Strict process; removed with -= before any deliberate
        /// kill.
        /// </summary>
        public static EventHandler ProcessCloseEvent;
        /// <summary>
        /// Runs on a thread-pool thread when a hooked process exits. Both lookups match the entry
        /// whose current Process is the sender; when no entry matches, they are null.
        /// </summary>
        private static void Process_Exited(object sender, System.EventArgs e) {
            Process p = sender as Process;
            IList<ProcessInfo> dependent = processMonitor.Where(c => c.Key.Process == p).Select(t => t.Value).FirstOrDefault();
            ProcessInfo executedInfo = processMonitor.Where(c => c.Key.Process == p).Select(t => t.Key).FirstOrDefault();
            FileHandler.WriteToFile("Process exit by " + p.StartInfo.FileName);
            double timeDuration = Math.Round((p.ExitTime - p.StartTime).TotalMilliseconds);
            FileHandler.WriteToFile(string.Format("Exit time    : {0}\n", p.ExitTime) +
                          string.Format("Exit code    : {0}\n", p.ExitCode) +
                          string.Format("Elapsed time : {0}", timeDuration));

            try
            {
                if (executedInfo.Config.Monitor) {
                    FileHandler.WriteToFile("\n===========" + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + "=============\n", executedInfo.Config.Name+"_error");
                }

                // Dependencies are flagged and detached before being killed, so their deaths do
                // not recurse into this handler; the reload pass below restarts them through
                // CloseByDepency.
                if (dependent != null) {
                    if (dependent.Count > 0) {
                        FileHandler.WriteToFile("Stop " + p.StartInfo.FileName + " dependency");
                        foreach (ProcessInfo proc in dependent) {
                            proc.DontReboot = true;
                            proc.CloseByDepency = true;
                            proc.Process.Exited -= ProcessCloseEvent;
                            KillProcessAndChildren(proc.Process.Id);
                        }
                    }
                }
            } catch {
                FileHandler.WriteToFile("Kill Dependency fail");
            }
         

            // config.json is reread on every exit, so file edits take effect at the next exit of a
            // Strict process.
            List<Config.Config> latestConfig = FileHandler.LoadJson(AppSettings.Instance.ConfigPath);



            // Names present in the file but absent from the stored list are started; for example,
            // adding an entry named C starts C here.
            List<Config.Config> newConfigs = latestConfig.Except(AppSettings.Instance.Configs, new NameComparer()).ToList();
            if (newConfigs.Count != 0) {
                AppSettings.Instance.Configs = latestConfig;
                StartAllProcessWithConfigs(newConfigs);
            }

            if (executedInfo != null) {
                FileHandler.WriteToFile(executedInfo.Config.Name + " can not receive HB");
                // A run shorter than 400000 ms counts as a quick exit. For example, a 120000 ms
                // run raises RebootTime, and the fifth quick exit in a row stops everything.
                if (timeDuration < 400000) {
                    executedInfo.RebootTime++;
                    if (executedInfo.RebootTime >= 5) {

                        FileHandler.WriteToFile(executedInfo.Config.Name + "trying to recover 5 times");
                        executedInfo.DontReboot = true;

                        KillAllProcess(true);
                        Environment.Exit(0);

                    }
                } else {
                    executedInfo.RebootTime = 0;
                }

                // If the name is gone from the file, the reload pass below finds no conf for this
                // entry and leaves it down.
                Config.Config tempConfig = latestConfig.Find(x => x.Name == executedInfo.Config.Name);
                if (tempConfig != null) {
                    executedInfo.Config = tempConfig;
                } else {
                    executedInfo.DontReboot = true;
                }

                // Reload sleeps while this lock is held, so a pass that reloads several entries
                // takes the sum of their delays.
                lock (processMonitor) {
                    try {


                        foreach (KeyValuePair<ProcessInfo, IList<ProcessInfo>> proc in processMonitor) {
                            Config.Config conf = latestConfig.Find(x => x.Name == proc.Key.Config.Name);

                            if (conf != null) {
                                // The pass runs only when the exited entry's refreshed config is
                                // Strict. Entries with a changed Arg or Depency, entries flagged
                                // CloseByDepency, and Strict entries whose process has exited are
                                // reloaded. The last case is how the exited process itself
                                // restarts.
                                if (executedInfo.Config.Strict) {
                                    // DeepEquals is order-sensitive, so reordering the Depency
                                    // array also triggers a reload. The entry's list in
                                    // processMonitor is left as it was.
                                    if (conf.Arg != proc.Key.Config.Arg || !JToken.DeepEquals(conf.Depency, proc.Key.Config.Depency)) {

                                        proc.Key.Config = conf;
                                        proc.Key.Reload();


                                    }


                                    // Reload clears this flag, so an entry already reloaded just
                                    // above is not reloaded again.
                                    if (proc.Key.CloseByDepency) {
                                        proc.Key.Reload();
                                    }

                                    if (proc.Key.Config.Strict) {
                                        if (proc.Key.Process.HasExited) {
                                            proc.Key.Config = conf;
                                            proc.Key.Reload();
                                        }
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        FileHandler.WriteToFile(ex.Message);

                    }

                }


            }
        }

        /// <summary>
        /// Monitored launch. UseShellExecute must be false for output redirection and
        /// EnvironmentVariables to work. Stderr lines always go to &lt;Name&gt;_error, and stdout
        /// lines go to &lt;Name&gt; only in Debug mode.
        /// </summary>
        private static Process createProcessWithProcessMode(Config.Config config) {
            try {
                var proc = new Process();
                /* Handle Run executable file not program; */
                if (Environment.ExpandEnvironmentVariables(config.ExecCommand) != config.ExecCommand) {
                    proc.StartInfo.FileName = Environment.ExpandEnvironmentVariables(config.ExecCommand);
                    if (config.Arg != null)
                        proc.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(config.ExecPath) + "\\" + Environment.ExpandEnvironmentVariables(config.Arg);
                } else {
                    // ExecPath and ExecCommand are joined with no separator, so ExecPath must end
                    // in a backslash: C:\app\ plus run.exe gives C:\app\run.exe.
                    proc.StartInfo.FileName = Environment.ExpandEnvironmentVariables(config.ExecPath) + Environment.ExpandEnvironmentVariables(config.ExecCommand);
                    if (config.Arg != null)
                        proc.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(config.Arg);
                }
                proc.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(config.ExecPath);
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.EnableRaisingEvents = true;

                proc.StartInfo.RedirectStandardError = true;

                // Each EnvVar entry adds or overrides a variable for the child only, after
                // expanding %VAR% against this process's environment.
                if(config.EnvVar  != null) {
                    foreach(KeyValuePair<string, JToken> entry in config.EnvVar)
                    {
                        proc.StartInfo.EnvironmentVariables[entry.Key] = Environment.ExpandEnvironmentVariables(entry.Value.ToString());
                    }
                }
                


                if (AppSettings.Instance.Debug) {
                    proc.OutputDataReceived += (sender, e) => {
                        if (!String.IsNullOrEmpty(e.Data)) {
                            FileHandler.WriteToFile("\n" + e.Data, config.Name);
                        }
                    };

                }
                proc.ErrorDataReceived += (sender, e) => {
                    if (!String.IsNullOrEmpty(e.Data)) {
                        FileHandler.WriteToFile("\n" + e.Data, config.Name + "_error");
                    }
                };
                if (config.Strict) {
                    proc.Exited += ProcessCloseEvent;
                }
                proc.Start();
                // Both streams are read asynchronously from the start, so neither pipe fills and
                // blocks the child, even when stdout is not logged.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                FileHandler.WriteToFile("Process Run " + config.Name);
                Console.WriteLine("Process Run " + config.Name);
                return proc;
            } catch (Exception e) {

                FileHandler.WriteToFile("\n" +e.Message, "ErrorLog");
                if (config.Strict) {
                    foreach (KeyValuePair<string, ProcessInfo> entry in processList) {
                        KillProcessAndChildren(entry.Value.Process.Id);
                    }
                    Environment.Exit(0);
                }
                return null;
            }
        }


        /// <summary>
        /// Kills the tree below pid depth-first. WMI lists processes whose ParentProcessID equals
        /// pid, each is handled recursively, and pid itself is killed last.
        /// </summary>
        public static void KillProcessAndChildren(int pid) {
            // We can kill the process by id. Simple.
            if (pid == 0) {
                return;
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher
                    ("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementObject mo in moc) {
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            try {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            } catch (ArgumentException) {
                // Process already exited.
            }
        }
    }
}
