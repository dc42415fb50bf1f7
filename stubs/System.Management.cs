// Stand-in for the framework's System.Management (WMI) off Windows, where Mono's throws NotImplementedException.
// It answers the one query that MXview makes, "Select * From Win32_Process Where ParentProcessID=N", from /proc.
using System.Collections.Generic;
using System.IO;

namespace System.Management {
    public class ManagementObjectSearcher {
        private readonly string query;

        public ManagementObjectSearcher(string query) {
            this.query = query;
        }

        public ManagementObjectCollection Get() {
            // Only the number after the last '=' is read; the rest of the query is ignored, unlike
            // WMI.
            int parent = int.Parse(query.Substring(query.LastIndexOf('=') + 1));
            ManagementObjectCollection children = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int pid;
                string stat;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) {
                    continue;
                }
                try {
                    stat = File.ReadAllText(dir + "/stat");
                } catch (IOException) {
                    continue; // Process already exited.
                }
                // "pid (name) state ppid ...": the name may hold spaces and parentheses.
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(fields[1]) == parent) {
                    children.Add(new ManagementObject(pid));
                }
            }
            return children;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject> {
    }

    public class ManagementObject {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementObject(int processId) {
            properties["ProcessID"] = processId;
        }

        public object this[string propertyName] {
            get { return properties[propertyName]; }
        }
    }
}
