/*
 * Argument model for a certificate import request. Only members marked with JsonProperty bind.
 * certificates must be present, and every other field is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalbeRa.ServiceCore
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsImportCertificateArgs
    {
        [JsonProperty("allowedStorage", Required = Required.Default)]
        public string? AllowedStorage { get; set; }

        [JsonProperty("keystorePath", Required = Required.Default)]
        public string? KeystorePath { get; set; }

        [JsonProperty("defaultPassword", Required = Required.Default)]
        public string DefaultPassword { get; set; } = String.Empty;

        [JsonProperty("certificates", Required = Required.Always)]
        public List<String> Certificates { get; set; } = default!;

        /// <summary>
        /// When "locale" is missing, Populate sets it to "kk".
        /// </summary>
        [JsonProperty("locale", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue("kk")]
        public string Locale { get; set; } = string.Empty;

    }
}
