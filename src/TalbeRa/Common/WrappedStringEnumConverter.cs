/*
 * Inherits StringEnumConverter unchanged, so enums serialize as their names.
 */
using Newtonsoft.Json.Converters;

namespace TalbeRa.Common
{
    internal class WrappedStringEnumConverter : StringEnumConverter
    {
    }
}
