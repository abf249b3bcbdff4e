/*
 * Carries a device, entry and password chosen in advance, read from JSON in which only deviceId
 * must be present, and checks whether that choice is complete for a given DataSelectorMode.
 */
using System.Windows;

namespace TalbeRa.Common
{
    internal class DataPreSelectedInfo
    {
        [Newtonsoft.Json.JsonProperty("deviceId", Required = Newtonsoft.Json.Required.Always)]
        public string DeviceId { get; set; }
        [Newtonsoft.Json.JsonProperty("entryId", Required = Newtonsoft.Json.Required.Default)]
        public string EntryId { get; set; }
        [Newtonsoft.Json.JsonProperty("password", Required = Newtonsoft.Json.Required.Default)]
        public string Password { get; set; }

        public DataPreSelectedInfo()
        {
            this.DeviceId = string.Empty;
            this.EntryId = string.Empty;
            this.Password = string.Empty;
        }

        /// <summary>
        /// Check that selector is valid for specified mode
        /// </summary>
        /// <param name="selectorMode">Mode to check</param>
        /// <returns>true if valid, otherwise false</returns>
        public bool IsValid(DataSelectorMode selectorMode)
        {
            // A device id is always needed; an entry id and a password are needed only when the
            // mode asks for them. For example, with DeviceWithPin an empty EntryId passes, but an
            // empty Password returns false.
            if (string.IsNullOrEmpty(this.DeviceId))
                return false;
            if (string.IsNullOrEmpty(this.EntryId) && selectorMode.DeviceEntryRequired())
                return false;
            if (string.IsNullOrEmpty(this.Password) && selectorMode.PINCodeRequired())
                return false;
            return true;
        }

        public override string ToString()
        {
            // The password is shown only as "set" or "null", so its value never reaches the
            // output.
            return 
            $"DataPreSelectedInfo: {{\r\n" +
            $"deviceId: {(string.IsNullOrEmpty(this.DeviceId) ? "null" : this.DeviceId)}\r\n" +
            $"entryId: {(string.IsNullOrEmpty(this.EntryId) ? "null" : this.EntryId)}\r\n" +
            $"password: {(string.IsNullOrEmpty(this.Password) ? "null" : "set")}\r\n" +
            $"}}";
        }
    }
}
