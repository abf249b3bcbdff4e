/*
 * Holds one shared connection to a card in a named reader and reads the card's ATR when it
 * connects. APDUs are sent through TransmitAPDU, which picks the T0 or T1 path from the protocol
 * that was negotiated at connect time. On T0 it trims a trailing Le and handles 6C and 61 status
 * replies. Dispose disconnects and leaves the card as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace SolriLor.Windows {
    internal class WinSCardReader : ISmartCardReader, IDisposable {
        
        private IntPtr Card = IntPtr.Zero;
        /// <summary>
        /// Set by SCardConnect to the negotiated protocol, and later used to choose the transmit
        /// path and to fill the send PCI.
        /// </summary>
        private IntPtr Protocol = IntPtr.Zero;
        public WinSCardReader(IntPtr Context, string readerName) {
            int ReturnCode = NativeMethods.SCardConnect(Context, readerName, (uint)SHARE.Shared, (uint)PROTOCOL.T0orT1, ref this.Card, ref this.Protocol);

            if (ReturnCode != WinSCard.SCARD_S_SUCCESS) {
                throw new WinSCardException(ReturnCode, "SCardConnect");
            }
            this.ReaderName = readerName;
            uint ReaderSize = 200U;
            byte[] Reader = new byte[ReaderSize];
            uint CardState = 0U;
            uint Protocol = 0U;
            uint AtrSize = 32U;
            byte[] Atr = new byte[AtrSize];
            // The local Protocol shadows the field, so this status call does not change the
            // protocol chosen at connect time. Only the first AtrSize bytes of the 32-byte buffer
            // are kept as the ATR.
            ReturnCode = NativeMethods.SCardStatus(this.Card, Reader, ref ReaderSize, ref CardState, ref Protocol, Atr, ref AtrSize);
            if (ReturnCode != WinSCard.SCARD_S_SUCCESS) {
                throw new WinSCardException(ReturnCode, "SCardStatus");
            }
            this.CardATR = new ByteVector(Atr.Take((int)AtrSize));
        }

        public ByteVector CardATR {
            get;
            private set;
        }

        public string ReaderName {
            get;
            private set;
        }

        public ByteVector TransmitAPDU(ByteVector request) {
            // Any protocol other than T0 goes straight to the T1 path.
            if (Protocol.ToInt32() != (int)PROTOCOL.T0) {
                return this.TransmitAPDUT1(request);
            }
            return this.TransmitAPDUT0(request);
        }



        protected virtual void Dispose(bool disposing) {
            if (this.Card == IntPtr.Zero) {
                return;
            }
            // The disconnect result is ignored. Zeroing Card makes repeated Dispose calls a no-op.
            NativeMethods.SCardDisconnect(this.Card, (int)DISCONNECT.Leave);
            this.Card = IntPtr.Zero;
        }
        ~WinSCardReader() {
            this.Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public ByteVector TransmitAPDUT0(ByteVector request) {
            ByteVector Request = new ByteVector(request);
            const int buffer_pos_lc = 4;
            const int apdu_header_size = 5;
            var len_position = buffer_pos_lc;
            // When the length byte at offset 4 plus the 5-byte header is shorter than the request,
            // one byte is popped as a trailing Le. For example, 00 A4 04 00 02 3F 00 1C has size 8
            // and 2+5=7<8, so 1C is dropped.
            if (Request.Size() > len_position) {
                if (Request.GetUnsigned(buffer_pos_lc) + apdu_header_size < Request.Size()) {
                    Request.PopBack();
                }
            }
            ByteVector apdu_out = this.TransmitAPDUT1(Request);
            // A lone 61 xx status triggers one GET RESPONSE of length xx, and 6C xx resends the
            // command with Le xx; that reply is returned instead.
            if (apdu_out.Size() == 2) {
                if (apdu_out.Get(0) == 0x6c) {
                    // The resent command is built from the first four header bytes only, with xx
                    // as the fifth byte. Only one retry is made, and its reply is returned as is.
                    ByteVector apdu_in_2 = Request.SubVector(0, buffer_pos_lc);
                    apdu_in_2.PushBack(apdu_out.Get(1));
                    apdu_out = this.TransmitAPDUT1(apdu_in_2);
                } else if (apdu_out.Get(0) == 0x61) {
                    ByteVector apdu_in_2 = new ByteVector(new byte[] { 0x00, 0xC0, 0x00, 0x00, apdu_out.Get(1) });
                    apdu_out = this.TransmitAPDUT1(apdu_in_2);
                }
            }
            return apdu_out;
        }

        public ByteVector TransmitAPDUT1(ByteVector request) {
            SCard_IO_Request sCard_IO = new SCard_IO_Request {
                m_dwProtocol = (uint)this.Protocol.ToInt32(),
                m_cbPciLength = 8u
            };
            // Leaves room for 256 data bytes plus the two status bytes. The reply is trimmed to
            // the length that SCardTransmit reports.
            uint pcbRecvLength = 258u;
            byte[] Response = new byte[pcbRecvLength];
            int ReturnCode = NativeMethods.SCardTransmit(this.Card, ref sCard_IO, request.ToByteArray(), (uint)request.Size(), IntPtr.Zero, Response, ref pcbRecvLength);
            if (ReturnCode == WinSCard.SCARD_S_SUCCESS) {
                return new ByteVector(Response.Take((int)pcbRecvLength));
            }
            throw new WinSCardException(ReturnCode, "SCardTransmit");
        }
    }
}
