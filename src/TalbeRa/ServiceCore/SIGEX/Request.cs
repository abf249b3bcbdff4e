/*
 * Describes a SIGEX request read from JSON: a document count plus flags for base64, JSON encoding
 * and content encapsulation.
 */
using Newtonsoft.Json;
using System;



namespace TalbeRa.ServiceCore.SIGEX
{
    [JsonObject(MemberSerialization.OptIn)]
    class Request
    {
        /// <summary>
        /// numberOfDocuments must be present or deserialization fails; the three flags are false
        /// when they are absent.
        /// </summary>
        [JsonProperty("numberOfDocuments", Required = Required.Always)]
        public int NumberOfDocuments { get; set; }
        [JsonProperty("base64", Required = Required.Default)]
        public Boolean Base64 { get; set; }
        [JsonProperty("jsonEncoded", Required = Required.Default)]
        public Boolean JSONEncoded { get; set; }
        [JsonProperty("encapsulateContent", Required = Required.Default)]
        public Boolean EncapsulateContent { get; set; }

        public Request() : base()
        {
            NumberOfDocuments = 0;
            Base64 = false;
            EncapsulateContent = false;
        }

        public override string ToString()
        {
            return String.Format("SIGEX Request: {{NumberOfDocuments: {0}, Base64: {1}, EncapsulateContent: {2}}}", NumberOfDocuments, Base64, EncapsulateContent);
        }
    }
}
