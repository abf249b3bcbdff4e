/*
 * Reads and writes CultureInfo as its culture name string in JSON, for example "ru-RU", and maps
 * JSON null to and from a null value. A string that CultureInfo rejects, and any token that is
 * neither null nor a string, becomes a JsonSerializationException, wrapping the original error
 * when there is one. CanConvert matches the exact CultureInfo type only, not derived types.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace GaltaVo
{
    public class CultureInfoJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else if(value is CultureInfo culture)
            {
                // The invariant culture has an empty Name, so it is written as "" and read back as
                // the invariant culture.
                writer.WriteValue(culture.Name);
            }
            else
            {
                throw new JsonSerializationException("Expected CultureInfo object value");
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType == JsonToken.String)
            {
                try
                {
                    return new CultureInfo((string)reader.Value);
                }
                catch (Exception ex)
                {
                    throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Error parsing version string: {0}", reader.Value), ex);
                }
            }
            else
            {
                throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture, "Unexpected token or value when parsing version. Token: {0}, Value: {1}", reader.TokenType, reader.Value));
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(CultureInfo);
        }
    }
}
