/*
 * Holds one call decoded from JSON by opt-in mapping: a missing Function makes deserialization
 * fail, Param keeps its JSON text unparsed as a raw token, and ToString prints both, showing null
 * for an absent Param.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalbeRa.ServiceCore.CS
{
    [JsonObject(MemberSerialization.OptIn)]
    class Request
    {
        [JsonProperty("Function", Required = Required.Always)]
        public string Function { get; set; }
        [JsonProperty("Param", Required = Required.Default)]
        public JRaw Param { get; set; }

        public Request()
        {
            Function = string.Empty;
            Param = null;
        }

        public override string ToString()
        {
            return string.Format("CS.Request: {{" + "Function:{0},Param:{1}" + "}}",
                Function, null == Param ? "null" : "[" + Param.ToString() + "]");
        }
    }
}
