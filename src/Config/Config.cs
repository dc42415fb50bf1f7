/*
 * Plain settable properties that Json.NET fills by name from each element of the config array,
 * with Depency and EnvVar kept as raw JSON.
 */
using Newtonsoft.Json.Linq;

namespace MXFederal.Config {
    // One entry of config.json.
    public class Config {
        public string Name { get; set; }
        public string ExecPath { get; set; }
        public string ExecCommand { get; set; }
        public string Arg { get; set; }
        public int DelayTime { get; set; }
        public bool Monitor { get; set; }
        public bool Strict { get; set; }
        public JArray Depency { get; set; }
        public JObject EnvVar { get; set; }
    }
}
