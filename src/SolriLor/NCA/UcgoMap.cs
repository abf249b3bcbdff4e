using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriLor.NCA
{
    /// <summary>
    /// The map of entries to key file ids, kept in a plain file in the root folder that anyone may
    /// read. The file holds one record per entry, the key file id, the name length and the name,
    /// and a zero id ends the list. The certificate of an entry is a plain file in the root folder
    /// named 0C and the key file id, so its name is known before the certificate exists.
    /// </summary>
    class UcgoMap : IMap
    {
        private static readonly ByteVector MapFileName = new ByteVector(new byte[] { 0x0E, 0x01 });
        private const int MapFileSize = 256;

        private readonly List<KeyValuePair<string, byte>> _entries = new List<KeyValuePair<string, byte>>();

        // Constructors
        // Empty map
        public UcgoMap()
        {
        }

        // From the map file on the token; a token without a map file gives an empty map
        public UcgoMap(Evrivex evrivex)
        {
            var mapFile = evrivex.SelectFileIfExists(MapFileName);
            if (mapFile == null)
            {
                return;
            }
            var data = mapFile.ReadData().ToByteArray();
            for (int cursor = 0; cursor + 1 < data.Length && data[cursor] != 0; cursor += 2 + data[cursor + 1])
            {
                _entries.Add(new KeyValuePair<string, byte>(System.Text.Encoding.UTF8.GetString(data, cursor + 2, data[cursor + 1]), data[cursor]));
            }
        }

        public bool AddEntry(string entry, byte ksfID)
        {
            if (_entries.Any(item => item.Key == entry))
            {
                return false;
            }
            _entries.Add(new KeyValuePair<string, byte>(entry, ksfID));
            return true;
        }

        public IEnumerable<string> GetEntries()
        {
            return _entries.Select(item => item.Key).ToList();
        }

        public byte GetKsfID(string entry)
        {
            foreach (var item in _entries.Where(item => item.Key == entry))
            {
                return item.Value;
            }
            throw new Exception("Entry is not in the map: " + entry);
        }

        public ByteVector GetCertificateFileName(string entry)
        {
            return new ByteVector(new byte[] { 0x0C, GetKsfID(entry) });
        }

        /// <summary>
        /// Needs the user's login when the map file has to be created or updated.
        /// </summary>
        public void Write(Evrivex evrivex)
        {
            var data = new ByteVector(MapFileSize);
            foreach (var item in _entries)
            {
                var name = System.Text.Encoding.UTF8.GetBytes(item.Key);
                data.PushBack(item.Value);
                data.PushBack((byte)name.Length);
                data.Append(new ByteVector(name));
            }
            if (data.Size() >= MapFileSize)
            {
                throw new Exception("The map file is full.");
            }

            var mapFile = evrivex.SelectFileIfExists(MapFileName);
            if (mapFile == null)
            {
                var newMapFile = new File();
                newMapFile.SetFullName(MapFileName);
                newMapFile.SetSize(MapFileSize);
                newMapFile.SetAccessRequirementRead(Role.Anonymous);
                newMapFile.SetAccessRequirementUpdate(Role.User);
                newMapFile.SetAccessRequirementDelete(Role.User);
                mapFile = evrivex.CreateFile(newMapFile);
            }
            // The end marker overwrites whatever a longer earlier list left there.
            data.PushBack(0x00);
            mapFile.WriteData(data);
        }
    }
}
