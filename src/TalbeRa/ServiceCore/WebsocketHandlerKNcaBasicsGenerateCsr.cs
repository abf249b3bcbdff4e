/*
 * Argument models for a CSR generation request. MemberSerialization.OptIn binds only members
 * marked with JsonProperty. dn and params are Required.Always, so JSON without them fails to
 * deserialize. The other members keep their initial values when absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalbeRa.ServiceCore
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsGenerateCsrArgs
    {
        [JsonProperty("allowedStorages", Required = Required.Default)]
        public List<string>? AllowedStorages { get; set; }

        /// <summary>
        /// The distinguished name stays as an untyped JObject, with no fixed field set here.
        /// </summary>
        [JsonProperty("dn", Required = Required.Always)]
        public JObject DN { get; set; } = default!;

        [JsonProperty("params", Required = Required.Always)]
        public List<WebsocketHandlerKNcaBasicsGenerateCsrArgsParam> Params { get; set; } = default!;

        [JsonProperty("omittedKeyIds", Required = Required.Default)]
        public List<string>? OmittedKeyIds { get; set; }

        [JsonProperty("defaultPassword", Required = Required.Default)]
        public string DefaultPassword { get; set; } = String.Empty;

        [JsonProperty("email", Required = Required.Default)]
        public string Email { get; set; } = String.Empty;

        [JsonProperty("subjectAltNames", Required = Required.Default)]
        public string SubjectAltNames { get; set; } = String.Empty;

        /// <summary>
        /// DefaultValueHandling.Populate fills in "kk" when the key is absent, replacing the empty
        /// initializer.
        /// </summary>
        [JsonProperty("locale", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue("kk")]
        public string Locale { get; set; } = string.Empty;
    }


    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsGenerateCsrArgsParam
    {
        [JsonProperty("length", Required = Required.Always)]
        public int Length { get; set; }

        [JsonProperty("algorithm", Required = Required.Always)]
        public string Algorithm { get; set; } = String.Empty;
    }
}
