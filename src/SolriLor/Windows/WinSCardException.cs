/*
 * Carries a PC/SC return code as a Win32Exception. An optional label naming the failing call is
 * appended to the message together with the code in hex.
 */
using System;
using System.Runtime.InteropServices;

namespace SolriLor.Windows {
    [Serializable]
    public class WinSCardException : System.ComponentModel.Win32Exception {
        /// <summary>
        /// The label is not serialized, so a deserialized instance shows only the base message.
        /// </summary>
        [NonSerialized]
        private readonly string _context;
        public WinSCardException() : base(Marshal.GetLastWin32Error()) { }


        internal WinSCardException(int errorCode) : base(errorCode) { }
        internal WinSCardException(int errorCode, string context) : base(errorCode) { _context = context; }

        protected WinSCardException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

        public override string Message {
            get {
                // For example, code -1 with label "SCardConnect" gives "<base message>
                // (SCardConnect:FFFFFFFF)".
                if (!string.IsNullOrEmpty(_context))
                    return $"{base.Message} ({_context}:{NativeErrorCode:X})";
                return base.Message;
            }
        }
    }
}
