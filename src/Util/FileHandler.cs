using System;
using System.Collections.Generic;
using System.IO;
using MXFederal.Util;
using Newtonsoft.Json;

namespace MXFederal.util {
    public class FileHandler {
        /// <summary>
        /// Keeps appends from threads of this process from interleaving; other processes writing
        /// the same log are not covered.
        /// </summary>
        private static readonly object fileLock = new object();

        public static List<Config.Config> LoadJson(string path) {
            // A missing file throws here rather than giving an empty list.
            return JsonConvert.DeserializeObject<List<Config.Config>>(File.ReadAllText(path));
        }

        // Appends the message to the log "name" in the log folder, or beside MXview.exe while there is none.
        public static void WriteToFile(string message, string name = "ServiceLog") {
            string folder = AppSettings.Instance.LogPath ?? AppDomain.CurrentDomain.BaseDirectory;
            lock (fileLock) {
                File.AppendAllText(Path.Combine(folder, name + ".log"), message + Environment.NewLine);
            }
        }
    }
}
