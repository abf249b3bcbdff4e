// Stand-in for the PC/SC subsystem (winscard.dll, absent here): readers that hold an
// InMemoryToken, each connection transmitting to that token. Used by the tests only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolriLor;

namespace GaltaVo.Tests.Stubs
{
    /// <summary>
    /// Every reader here reports the fixed InMemoryToken.Atr as CardATR, whereas a PC/SC reader
    /// reports the ATR of the card it actually holds.
    /// </summary>
    internal class InMemoryPCSC : IPCSC
    {
        private class Reader : ISmartCardReader
        {
            private readonly InMemoryToken _token;

            public Reader(string readerName, InMemoryToken token)
            {
                ReaderName = readerName;
                _token = token;
            }

            public ByteVector CardATR => new ByteVector(InMemoryToken.Atr);

            public string ReaderName { get; }

            public ByteVector TransmitAPDU(ByteVector request)
            {
                return new ByteVector(_token.Transmit(request.ToByteArray()));
            }

            public void Dispose()
            {
            }
        }

        public Dictionary<string, InMemoryToken> Readers { get; } = new Dictionary<string, InMemoryToken>();

        public Task<List<string>> ListSmartCardReaders()
        {
            return Task.FromResult(Readers.Keys.ToList());
        }

        public ISmartCardReader ConnectToReader(string readerName)
        {
            if (!Readers.TryGetValue(readerName, out var token))
                throw new Exception("No card in reader: " + readerName);
            return new Reader(readerName, token);
        }

        public void Dispose()
        {
        }
    }
}
