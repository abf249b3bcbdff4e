using SolriLor;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using static System.Net.WebRequestMethods;
using Org.BouncyCastle.X509;

namespace TalbeRa.Common
{
    /// <summary>
    /// Members take implicit values 0 to 4 in order, and each carries a lowercase EnumMember
    /// string.
    /// </summary>
    [JsonConverter(typeof(WrappedStringEnumConverter))]
    enum LogRecordType
    {
		[EnumMember(Value = "unknown")]
		Unknown,

		[EnumMember(Value = "succeed")]
		Succeed,

		[EnumMember(Value = "error")]
		Error,

		[EnumMember(Value = "info")]
		Info,

		[EnumMember(Value = "logger")]
		Logger
    }
}
