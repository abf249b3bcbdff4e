/*
 * Normalizes the request args field so callers get an ArrayList whatever JSON shape was sent.
 */
using System;
using System.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalbeRa.ServiceCore.NCA
{
    class RequestArgsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ArrayList);
        }

        public override bool CanRead => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null Args rather than an empty list.
            if (reader.TokenType == JsonToken.Null)
                return null;

            JToken token = JToken.Load(reader);
            switch (token.Type)
            {
                case JTokenType.Object:
                    // A lone object is wrapped in a one-element list that holds the JObject.
                    return new ArrayList { token.ToObject<JObject>() };
                case JTokenType.Array:
                    return token.ToObject<ArrayList>();
            }
            // Any other scalar is kept as its text: args 5 becomes a list holding "5".
            return new ArrayList { token.ToString() };
        }

        /// <summary>
        /// Because CanWrite is false, the serializer writes an ArrayList with its default handling
        /// and never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
