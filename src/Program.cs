/*
 * Entry point that picks a host from app.config. Mode selects console (the default when unset),
 * service or windows. KillProcesses becomes the stop helper's argument, and Debug enables stdout
 * logging when it reads true in any letter case. A ProcessExit hook stops all children when the
 * runtime shuts down normally.
 */
using MXFederal.Util;
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;

namespace MXFederal {
    public static class Program {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        [STAThread]
        public static void Main(string[] args) {


            // Registered before the mode switch, so every mode gets this stop hook.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            string mode = ConfigurationManager.AppSettings["Mode"];
            string killProcesses = ConfigurationManager.AppSettings["KillProcesses"];
            string debug = ConfigurationManager.AppSettings["Debug"];
            AppSettings.Instance.Debug = debug != null && debug.ToLower().Equals("true");


            // Set default value to console 
            if (mode == null) mode = Constants.mode_console;

           
            if (killProcesses != null) AppSettings.Instance.KillProcess = killProcesses;

            AppSettings.Instance.StartMode = mode;
            switch (mode) {
                case Constants.mode_console:
                    ProcessHandler.RunConsoleMode();
                    break;
                case Constants.mode_service:
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] 
                { 
                    new MXviewService() 
                };
                    ServiceBase.Run(ServicesToRun);
                    break;
                case Constants.mode_windows:
                    // Detaches from the console window before the WPF app starts.
                    FreeConsole();
                    RunWindowsMode();
                    break;
                default:
                    // An unknown Mode only prints this message, and Main then returns without
                    // starting anything.
                    Console.WriteLine("config mode is wrang. please check app.config");
                    break;

            }


        }

        // Apart from Main: Mono compiles a method whole, and App needs WPF.
        static void RunWindowsMode() {
            App app = new App();
            app.Run();
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e) {
            ProcessHandler.KillAllProcess(true);
        }

    }

}
