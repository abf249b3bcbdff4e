namespace TalbeRa.Common
{
    /// <summary>
    /// Modes without "WithPin" need no PIN; modes named with an entry require an entry to be
    /// chosen.
    /// </summary>
    internal enum DataSelectorMode
    {
        DeviceOnly = 0,
        Device,
        DeviceWithPin,
        DeviceSignatureEntry,
        DeviceSignatureEntryWithPin,
        DeviceAuthenticationEntry,
        DeviceAuthenticationEntryWithPin
    }
}
