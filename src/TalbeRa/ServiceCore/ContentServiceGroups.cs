/*
 * Reads and writes the ContentServiceGroups flags enum as a JSON object with one boolean per enum
 * member name. On read it walks every enum value and ORs in each one whose key is present and
 * true. On write it walks the same list and emits each name with the result of HasFlag. Unknown
 * keys in the input are ignored, and the output always lists every enum name.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalbeRa.ServiceCore
{
    internal class ContentServiceGroupsJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ContentServiceGroups);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {   
            // Desirialize JSON and cast into JObject
            JToken inputToken = JToken.Load(reader) ?? throw new JsonSerializationException("JToken.Load() failed");
            // Expects an object of booleans keyed by flag name. For example,
            // {"SIGEX":true,"CryptoSocket":true} gives 5, and missing or false keys leave their bit
            // clear.
            JObject state = JObject.FromObject(inputToken) ?? throw new JsonSerializationException("JObject.Load() failed");

            // Enmate all flags (enum values) and extract values from JSON
            ContentServiceGroups allWorkers = ContentServiceGroups.Empty;
            // Enum.GetValues returns each declared member, combined ones included, so any name can
            // turn bits on when read.
            foreach (ContentServiceGroups flag in Enum.GetValues(typeof(ContentServiceGroups)))
            {
                // The null check skips absent keys. A present key whose value cannot be converted
                // to bool makes the cast throw.
                if (state[flag.ToString()] != null && (bool)state[flag.ToString()]!)
                {
                    allWorkers |= flag;
                }
            }
            // The flags are returned boxed as an object. Keys that are false or missing add
            // nothing, so an empty object gives ContentServiceGroups.Empty.
            return allWorkers;
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            ContentServiceGroups groups;
            // Null or any other type is rejected, so a written value is always a real
            // ContentServiceGroups.
            if (value is ContentServiceGroups)
            {
                groups = (ContentServiceGroups)value;
            }
            else
            {
                throw new JsonSerializationException("Expected ContentServiceGroups");
            }

            JObject mapping = new JObject() ?? throw new JsonSerializationException("JObject new() failed");
            foreach (ContentServiceGroups flag in Enum.GetValues(typeof(ContentServiceGroups)))
            {
                // HasFlag is true when all bits of the member are set. A combined member therefore
                // writes true only when every one of its bits is present.
                mapping[flag.ToString()] = groups.HasFlag(flag);
            }

            // The serializer's converters are passed on so the JObject is written with the same
            // converter set as the surrounding output.
            mapping.WriteTo(writer, serializer.Converters.ToArray());
        }
    }
}
