/*
 * Contract that maps entry names to KSF byte IDs and certificate file names. It reports whether an
 * add succeeded and can be written through an Evrivex.
 */
using System.Collections.Generic;

namespace SolriLor
{
    internal interface IMap
    {
        bool AddEntry(string entry, byte ksfID);
        IEnumerable<string> GetEntries();
        byte GetKsfID(string entry);
        ByteVector GetCertificateFileName(string entry);
        void          Write(Evrivex evrivex);
    }
}
