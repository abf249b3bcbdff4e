/*
 * Smart card abstraction: list reader names asynchronously, connect to one reader by name, then
 * exchange APDUs with the card. Both the reader list and each connected reader are disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolriLor
{
    interface IPCSC : IDisposable
    {
        Task<List<string>> ListSmartCardReaders();
        ISmartCardReader ConnectToReader(string readerName);
    }
    interface ISmartCardReader : IDisposable
    {
        ByteVector CardATR { get; }
        string ReaderName { get; }
        ByteVector TransmitAPDU(ByteVector request);
    }
}
