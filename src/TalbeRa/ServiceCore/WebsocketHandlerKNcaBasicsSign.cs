/*
 * Argument models for a signing request. Data goes through a custom converter so that a single
 * JSON string or an array of strings both become a list. signingParams stays a raw JObject, while
 * signer parameters bind to a typed class. The CMS signing parameter class supplies defaults for
 * missing flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TalbeRa.ServiceCore
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsSignArgs
    {
        [JsonProperty("allowedStorages", Required = Required.Default)]
        public List<string>? AllowedStorages { get; set; }

        /// <summary>
        /// Because the converter is attached by attribute, it applies to this property without any
        /// global registration.
        /// </summary>
        [JsonProperty("data", Required = Required.Always)]
        [JsonConverter(typeof(WebsocketHandlerKNcaBasicsSignArgsDataConverter))]
        public List<string> Data { get; set; } = default!;

        [JsonProperty("signingParams", Required = Required.Always)]
        public JObject SigningParams { get; set; } = default!;

        [JsonProperty("signerParams", Required = Required.Always)]
        public WebsocketHandlerKNcaBasicsSignArgsCmsSignerParams SignerParams { get; set; } = default!;

        [JsonProperty("format", Required = Required.Always)]
        public string Format { get; set; } = String.Empty;

        [JsonProperty("locale", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue("kk")]
        public string Locale { get; set; } = string.Empty;
    }


    internal class WebsocketHandlerKNcaBasicsSignArgsDataConverter : JsonConverter
    {
        // instead of WebsocketHandlerKNcaBasicsSignArgs.Data 
        public override bool CanConvert(Type objectType)
        {
            // CanConvert is consulted only when this converter is registered with a serializer.
            // The attribute on Data applies it directly.
            return objectType == typeof(List<String>);
        }


        public override bool CanRead
        {
            get { return true; }
        }


        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // A JSON null returns null, not an empty list.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JToken dataToken = JToken.Load(reader);

            // An array maps element by element, for example ["a","b"] gives two items.
            if (dataToken.Type == JTokenType.Array)
            {
                return dataToken.ToObject<List<string>>();
            }
            else
            {
                // Any other token is wrapped as one item, for example "abc" gives ["abc"] and 5
                // gives ["5"].
                return new List<string>() { dataToken.ToObject<string>()! };
            }
        }


        /// <summary>
        /// With CanWrite false the serializer writes Data itself, so WriteJson is never reached
        /// through the serializer.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }


        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }


    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsSignArgsCmsSigningParams
    {
        /// <summary>
        /// IgnoreAndPopulate sets a missing key to its DefaultValue when reading. On write it omits
        /// values equal to that default.
        /// </summary>
        [JsonProperty("decode", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(false)]
        public bool Decode { get; set; }

        /// <summary>
        /// Encapsulate defaults to true, both from the initializer and from DefaultValue.
        /// </summary>
        [JsonProperty("encapsulate", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(true)]
        public bool Encapsulate { get; set; } = true;

        [JsonProperty("digested", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(false)]
        public bool Digested { get; set; }

        /// <summary>
        /// tsaProfile is optional and stays null when absent.
        /// </summary>
        [JsonProperty("tsaProfile", Required = Required.Default), DefaultValue(null)]
        public JObject? TsaProfile { get; set; }
    }


    [JsonObject(MemberSerialization.OptIn)]
    internal class WebsocketHandlerKNcaBasicsSignArgsCmsSignerParams
    {
        /// <summary>
        /// extKeyUsageOids is required. chain may be absent and then stays null.
        /// </summary>
        [JsonProperty("extKeyUsageOids", Required = Required.Always)]
        public List<string> ExtKeyUsageOids { get; set; } = default!;

        [JsonProperty("chain", Required = Required.Default)]
        public List<string>? Chain { get; set; }
    }
}
