/*
 * Turns a device status pair, a high byte and a low byte, into an exception that carries both
 * bytes, their combined value and a readable message. BuildMessage first handles the two high
 * bytes whose low byte holds a variable. It then looks the combined code up in a fixed table, and
 * falls back to printing both bytes.
 */
using System;

namespace SolriLor
{
    [Serializable]
    class EvrivexException : Exception
    {
        /// <summary>
        /// The raw bytes are kept as given, so a caller can test them instead of parsing the
        /// message.
        /// </summary>
        public int ErrorHigh { get; private set; }
        public int ErrorLow { get; private set; }
        public int Error { get; private set; }

        public EvrivexException(int errorHigh, int errorLow) : base(BuildMessage(errorHigh, errorLow))
        {
            ErrorHigh = errorHigh;
            ErrorLow = errorLow;
            // The combined code is high * 256 + low, the same key BuildMessage switches on. For
            // example, high 0x6A and low 0x82 give 0x6A82 (27266).
            Error = errorHigh * 256 + errorLow;
        }

        // Internal methods
        static private string BuildMessage(int errorHigh, int errorLow)
        {
            // 99 is 0x63. A low byte of 0 gives the plain failure message. Any other low byte is
            // read as 0xC0 plus the attempts left, so 0xC2 reports 2 attempt(s).
            if (99 == errorHigh)
            {
                return errorLow == 0 ? 
                    "Authentication failure." : 
                    $"Authentication failure, {errorLow - 0xC0} attempt(s) left.";
            }
            // For 0x6C the whole low byte is the suggested size, printed in decimal, so 0x6C with
            // 0x20 reads "(32)". Both of these checks run before the table, so no code with a high
            // byte of 0x63 or 0x6C ever reaches it.
            if (0x6c == errorHigh)
            {
                return $"Wrong output buffer size. Suggested size is ({errorLow}).";
            }
            // This is the same combination as Error, so each case label reads as the two status
            // bytes written side by side.
            switch (errorHigh * 256 + errorLow)
            {
                case 0x6400: return "Device memory state did not change (unexpected end of file object or error occurred before writing to memory).";
                case 0x6500: return "Device memory state changed (error writing to memory).";
                case 0x6581: return "Memory failure.";

                case 0x6700: return "Wrong length of input or output buffer (Lc or Le).";

                case 0x6883: return "CLA byte problem (waiting for the last command in the chain).";
                case 0x6884: return "CLA byte problem (unsupported command chain).";

                case 0x6982: return "Command not allowed (access rights are insufficient).";
                case 0x6983: return "Command not allowed (file system object is blocked).";
                case 0x6984: return "Command not allowed (wrong reference data).";
                case 0x6985: return "Command not allowed (command execution requirements are not met).";
                case 0x6986: return "Command not allowed (current EF/KSF is absent).";
                case 0x6989: return "Command not allowed (command is not allowed on the current device life circle).";
                case 0x6994: return "Command not allowed (encryption key is not supported by this operation).";
                case 0x6996: return "Command not allowed (wrong digital signature or check sum).";

                case 0x6A80: return "Wrong command parameters (wrong input data).";
                case 0x6A81: return "Wrong command parameters (required function of the command in not supported).";
                case 0x6A82: return "Wrong command parameters (file system object not found).";
                case 0x6A84: return "Wrong command parameters (insufficient free memory).";
                case 0x6A86: return "Wrong command parameters (P1 or P2).";
                case 0x6A88: return "Wrong command parameters (reference data not found).";
                case 0x6A89: return "Wrong command parameters (file object already exists).";

                case 0x6B00: return "Offset is out of file bounds.";
                case 0x6D00: return "Wrong or unsupported command.";
                case 0x6F01: return "Device data transfer protocol version is not supported by (newer than) the driver.";
                case 0x6F10: return "Failure during cryptographic operation.";
                case 0x6F20: return "Firmware or file system failure.";
                case 0x6F83: return "Data transfer protocol violation.";
                case 0x6F84: return "Device is busy.";
                case 0x6F85: return "Current folder contains maximum number of file system objects.";
                case 0x6F86: return "Logout is required before authentication.";
                case 0x6F87: return "File system object CRC is incorrect.";
                case 0x6F88: return "Too much local LogIns.";
                case 0x6F89: return "New PIN code is too short.";
                case 0x6F8A: return "Device failure log is overflowed. Format device.";
                case 0x6FA0: return "Cryptographic operation failure during operation.";
                default:
                    break;
            }
            // Unlisted codes print both bytes in decimal; for example, 0x6A with 0x83 gives
            // "Unknown error (106, 131)".
            return $"Unknown error ({errorHigh}, {errorLow})";
        }
    }
}
