/*
 * Declares P/Invoke bindings to the Windows PC/SC API in winscard.dll, along with the enums and
 * structs those calls take. A caller establishes a context, lists readers into a byte buffer,
 * connects to a reader to get a card handle, then transmits APDUs or queries status on that
 * handle. It then disconnects and releases the context. Every binding returns an int status code,
 * where zero means success.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolriLor.Windows
{
    /// <summary>
    /// Exclusive is set to 1, so Shared becomes 2 and Direct becomes 3; cast the value to uint to
    /// pass it as SCardConnect's dwShareMode.
    /// </summary>
    enum SHARE
    {
        Exclusive = 1,
        Shared,
        Direct,
    };
    /// <summary>
    /// Implicit values run 0, 1, 2 and are passed as dwScope to SCardEstablishContext.
    /// </summary>
    enum SCOPE
    {
        User,
        Terminal,
        System
    };

    /// <summary>
    /// Sequential layout: field order must match the native struct, so the private user-data
    /// pointer has to stay in place even though it has no accessor. Only the first m_cbAtr bytes of
    /// the fixed 32-byte ATR array are meaningful.
    /// </summary>
    internal struct SCard_ReaderState
    {
        public string   m_szReader;
        IntPtr          m_pvUserData;
        public uint     m_dwCurrentState;
        public uint     m_dwEventState;
        public uint     m_cbAtr;
        [MarshalAs ( UnmanagedType.ByValArray, SizeConst = 32 )]
        public byte[]   m_rgbAtr;
    }

    /// <summary>
    /// Values are bit flags, so T0orT1 evaluates to 3. Default sets the top bit and needs unchecked
    /// because 0x80000000 exceeds int.
    /// </summary>
    enum PROTOCOL
    {
        Undefined = 0,
        T0        = 1,
        T1        = 2,
        Raw       = 0x00010000,
        Default   = unchecked((int)0x80000000),
        T0orT1    = (T0 | T1)
    };
    /// <summary>
    /// Leave through Eject are 0 to 3, cast to int for SCardDisconnect's dwDisposition.
    /// </summary>
    enum DISCONNECT
    {
        Leave,
        Reset,
        Unpower,
        Eject
    };


    /// <summary>
    /// Protocol header that precedes APDU data; m_cbPciLength holds this header's byte size, which
    /// is 8 for two uints.
    /// </summary>
    internal struct SCard_IO_Request
    {
        public uint    m_dwProtocol;   /* Protocol identifier */
        public uint    m_cbPciLength;  /* Protocol Control Inf Length */
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// Fills mszReaders with null-separated names ending in an extra null. Passing null for it
        /// returns only the required length in pcchReaders.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        internal static extern int SCardListReaders(
          IntPtr hContext,
          byte[] mszGroups,
          byte[] mszReaders,
          ref uint pcchReaders
          );

        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        internal static extern int SCardEstablishContext(
          uint dwScope,
          IntPtr pvReserved1,
          IntPtr pvReserved2,
          out IntPtr phContext
          );

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        internal static extern int SCardReleaseContext(
          IntPtr hContext
          );

        /// <summary>
        /// The reader name is marshalled as UTF-16. The card handle and negotiated protocol come
        /// back through the ref arguments.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardConnect", CharSet = CharSet.Unicode)]
        internal static extern int SCardConnect(
          IntPtr hContext,
          string szReader,
          uint dwShareMode,
          uint dwPreferredProtocols,
          ref IntPtr phCard,
          ref IntPtr pdwActiveProtocol
          );

        [DllImport("winscard.dll", EntryPoint = "SCardDisconnect")]
        internal static extern int SCardDisconnect(
          IntPtr hCard,
          int dwDisposition
          );
        /// <summary>
        /// On input, pcbRecvLength is the receive buffer's capacity; on output, it is the byte
        /// count received, including the trailing two status bytes.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
        internal static extern int SCardTransmit(
          IntPtr hCard,
          ref SCard_IO_Request pioSendPci,
          byte[] pbSendBuffer,
          uint cbSendLength,
          IntPtr pioRecvPci,
          byte[] pbRecvBuffer,
          ref uint pcbRecvLength
          );

        /// <summary>
        /// Like the receive length, pcbAtrLen goes in as the pbAtr capacity and comes back as the
        /// actual ATR length.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardStatusA", CharSet = CharSet.Ansi)]
        internal static extern int SCardStatus(
            IntPtr hCard,
            byte[] mszReaderNames,
            ref uint pcchReaderLen,
            ref uint pdwState,
            ref uint pdwProtocol,
            byte[] pbAtr,
            ref uint pcbAtrLen
            );

    }
}
