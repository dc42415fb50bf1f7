/*
 * Instance holds shared, mutable run options and the loaded entries; FileHandler writes logs to
 * the base directory while LogPath is null.
 */
using System.Collections.Generic;

namespace MXFederal.Util {
    public class AppSettings {
        public static AppSettings Instance { get; } = new AppSettings();

        public bool Debug { get; set; }
        public string KillProcess { get; set; }
        public string StartMode { get; set; }
        public string ConfigPath { get; set; }
        public string LogPath { get; set; }
        public List<Config.Config> Configs { get; set; }
    }
}
