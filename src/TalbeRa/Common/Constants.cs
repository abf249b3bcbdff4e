/*
 * Shared constants: an in-memory device id, the default websocket port, OID and algorithm-name
 * pairs, a default user PIN, and the Android intent action and field keys used for log records.
 */
namespace TalbeRa.Common
{
    static class Constants
    {
		public const string MemoryDeviceId = "Memory";

		public const int WebsocketDefaultPort = 13579;

		/// <summary>
		/// Each OID sits beside the algorithm name string for the same key type, so add or change
		/// them as pairs.
		/// </summary>
		public const string OidRSA = "1.2.840.113549.1.1.1";
        public const string NcaAlgNameRSA = "RSA";

        public const string OidGostRK = "1.2.398.3.10.1.1.1.1";
        public const string NcaAlgNameGostRK = "ECGOST34310";

        public const string OidGostRK2015 = "1.2.398.3.10.1.1.2.2";
        public const string NcaAlgNameGostRK2015 = "ECGOST3410-2015";

		/// <summary>
		/// PIN value used by default for the user.
		/// </summary>
		public const string DefaultUserPinCode = "12345678";
		public const string AndroidIntentActionLogRecord = "log_record";
		public const string AndroidIntentActionLogRecordRam = "log_record_ram";
		public const string AndroidIntentActionLogRecordRamDelete = "log_record_ram_delete";

		/// <summary>
		/// Key strings under which each log record field is stored in an intent; the same strings
		/// must be used to write and to read a field.
		/// </summary>
		public const string AndroidIntentFieldLogRecordKind = "type";
		public const string AndroidIntentFieldLogRecordLevel = "level";
		public const string AndroidIntentFieldLogRecordDate = "date";
		public const string AndroidIntentFieldLogRecordMessage = "message";
		public const string AndroidIntentFieldLogRecordStack = "stack";
		public const string AndroidIntentFieldLogRecordDeviceId = "deviceId";
		public const string AndroidIntentFieldLogRecordSerialNumber = "serialNumber";

	}
}
