/*
 * Maps each DataSelectorMode to what a selection in that mode needs: a PIN, a device entry, a
 * signature or authentication entry, and the filter used to pick matching entries.
 */
using System;

namespace TalbeRa.Common
{
    internal static class DataSelectorModeExtensions
    {
        public static bool PINCodeRequired(this DataSelectorMode mode)
        {
            return mode == DataSelectorMode.DeviceWithPin ||
                   mode == DataSelectorMode.DeviceEntryWithPin ||
                   mode == DataSelectorMode.DefaultDeviceEntryWithPin ||
                   mode == DataSelectorMode.DeviceSignatureEntryWithPin ||
                   mode == DataSelectorMode.DeviceAuthenticationEntryWithPin;
        }

        public static bool DeviceEntryRequired(this DataSelectorMode mode)
        {
            // Defined by exclusion, so every mode other than Ignore, Device and DeviceWithPin
            // requires an entry, including any mode added to the enum later.
            return mode != DataSelectorMode.Ignore &&
                   mode != DataSelectorMode.Device &&
                   mode != DataSelectorMode.DeviceWithPin;
        }

        public static bool SignatureEntryRequired(this DataSelectorMode mode)
        {
            return mode == DataSelectorMode.DeviceSignatureEntry ||
                   mode == DataSelectorMode.DeviceSignatureEntryWithPin;
        }

        public static bool AuthenticationEntryRequired(this DataSelectorMode mode)
        {
            return mode == DataSelectorMode.DeviceAuthenticationEntry ||
                   mode == DataSelectorMode.DeviceAuthenticationEntryWithPin;
        }

        public static Device.IncludeDeviceEntryDelegate GetDeviceEntryFilter(this DataSelectorMode mode)
        {
            // Entries whose key algorithm is Constants.OidGostRK2015 pass both the authentication
            // filter and the signature filter, whatever IsSignatureCertificate says; all other
            // entries are split by that flag. Modes without an entry kind return null instead of a
            // filter.
            switch (mode)
            {
                case DataSelectorMode.DeviceAuthenticationEntry:
                case DataSelectorMode.DeviceAuthenticationEntryWithPin:
                    return entry => { return entry.KeyAlgorithmOID.Equals(Constants.OidGostRK2015) || !entry.IsSignatureCertificate(); };
                case DataSelectorMode.DeviceSignatureEntry:
                case DataSelectorMode.DeviceSignatureEntryWithPin:
                    return entry => { return entry.KeyAlgorithmOID.Equals(Constants.OidGostRK2015) || entry.IsSignatureCertificate(); };
                default:
                    return null;
            }
        }
    }
}
