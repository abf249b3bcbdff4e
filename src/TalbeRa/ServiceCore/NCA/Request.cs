/*
 * Maps an incoming NCA JSON request onto a plain object through Newtonsoft opt-in serialization.
 * The args field goes through RequestArgsConverter, so it ends up either as an ArrayList or as
 * null.
 */
using System;
using System.Collections;

using Newtonsoft.Json;

namespace TalbeRa.ServiceCore.NCA
{
    [JsonObject(MemberSerialization.OptIn)]
    class Request
    {
        [JsonProperty("module", Required = Required.Default)]
        public string Module { get; set; }
        [JsonProperty("class", Required = Required.Default)]
        public string Class { get; set; }
        /// <summary>
        /// Only method is required, and a payload without it fails deserialization; the other
        /// fields keep the constructor defaults when they are absent.
        /// </summary>
        [JsonProperty("method", Required = Required.Always)]
        public string Method { get; set; }
        [JsonProperty("selector", Required = Required.Default)]
        public TalbeRa.Common.DataPreSelectedInfo Selector { get; set; }
        [JsonProperty("args", Required = Required.Default)]
        [JsonConverter(typeof(RequestArgsConverter))]
        public ArrayList Args { get; set; }

        public Request()
        {
            Module = String.Empty;
            Class = String.Empty;
            Method = String.Empty;
            Selector = null;
            Args = new ArrayList();
        }

        public override string ToString()
        {
            // A null Selector or null Args prints as "null"; Args elements are joined with commas
            // using each element's own ToString.
            return String.Format("NCARequest: {{Module:{0},Method:{1},Selector:{2},Args:{3}}}",
                Module,
                Method,
                Selector == null ? "null" : Selector.ToString(),
                Args == null ? "null" : "[" + String.Join(",", Args.ToArray()) + "]");
        }
    }
}
