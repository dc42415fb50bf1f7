/*
 * Windows service host for the process supervisor. OnStart builds the config path from the
 * mxviewpro_data environment variable, loads config.json into AppSettings (Configs, ConfigPath,
 * LogPath) and hands the list to ProcessHandler.StartAllProcessWithConfigs. OnStop calls
 * ProcessHandler.KillAllProcess. AppSettings must be filled before anything starts, because exit
 * handling later rereads ConfigPath and compares the file against Configs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using MXFederal.Config;
using MXFederal.util;
using MXFederal.Util;

namespace MXFederal {
    class MXviewService : ServiceBase {
        private IContainer components = null;
        EventLog eventLog1;
        private static Dictionary<string, Process> processList = new Dictionary<string, Process>();

        /// <summary>
        /// On first run this creates the MXviewFoundation source in the MXviewLog event log, then
        /// binds eventLog1 to it. Creating a source needs administrative rights.
        /// </summary>
        public MXviewService() {
            InitializeComponent();

            eventLog1 = new System.Diagnostics.EventLog();
            this.AutoLog = false;
            if (!System.Diagnostics.EventLog.SourceExists("MXviewFoundation")) {
                System.Diagnostics.EventLog.CreateEventSource(
                    "MXviewFoundation", "MXviewLog");
            }
            eventLog1.Source = "MXviewFoundation";
            eventLog1.Log = "MXviewLog";
            eventLog1.WriteEntry("In On Start.");
            FileHandler.WriteToFile("Start NewMXview Initialize");

        }

        protected override void OnStart(string[] args) {

            eventLog1.WriteEntry("Start NewMXview Service.");
            FileHandler.WriteToFile("Start NewMXview Service");
            string currentPath = RegHandler.ReadRegistryKey("SYSTEM\\CurrentControlSet\\Services\\MXviewService", "ImagePath");
            
            // If mxviewpro_data is not set for the service account, the variable reads as null and
            // the path starts at \nms-platform.
            string configPath = Environment.GetEnvironmentVariable("mxviewpro_data") + "\\nms-platform\\utility\\MXviewFoundation\\config.json";
           
            eventLog1.WriteEntry(configPath);
            List<Config.Config> configs = FileHandler.LoadJson(configPath);
            AppSettings.Instance.Configs = configs;
            AppSettings.Instance.ConfigPath = configPath;
            
            // LogPath is the config folder: removing config.json from
            // ...\MXviewFoundation\config.json leaves ...\MXviewFoundation\.
            AppSettings.Instance.LogPath = configPath.Replace("config.json", "");
            eventLog1.WriteEntry("Log Path: $" + AppSettings.Instance.LogPath);
            eventLog1.WriteEntry("Config Path: $" + AppSettings.Instance.ConfigPath);
            FileHandler.WriteToFile("Start NewMXview Service");
            ProcessHandler.StartAllProcessWithConfigs(configs);
        }

        protected override void OnStop() {
            FileHandler.WriteToFile("Windows Service Stop");
            // The stop commands are launched but not awaited, so OnStop can return before the
            // child processes are gone.
            ProcessHandler.KillAllProcess(true);
        }

        protected override void OnShutdown() {
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            //
            // AutoLog
            //
            this.AutoLog = false;
            //
            // Service 
            //
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
    }
}
