// Stand-in for the hardware token (a device this machine lacks): it answers the APDUs that
// SolriLor's Evrivex and KSF classes send, keeps its files in memory and makes and uses its keys
// with BouncyCastle. Used by the tests only; the program keeps WinSCard.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace GaltaVo.Tests.Stubs
{
    public class InMemoryToken
    {
        private class Node
        {
            public byte[] Fcp;
            public byte[] Data;
            public bool IsFolder;
            public byte KsfType;
            public AsymmetricKeyParameter PrivateKey;
        }

        public static readonly byte[] Atr = { 0x3B, 0x88, 0x01, 0x4B, 0x41, 0x5A, 0x54, 0x4F, 0x4B, 0x45, 0x4E, 0x82, 0x00 };
        private const int MaxTries = 10;
        private static readonly SecureRandom Random = new SecureRandom();

        private readonly object _lock = new object();
        private readonly Dictionary<string, Node> _files = new Dictionary<string, Node>();
        private readonly string _pin;
        private readonly byte[] _deviceId;
        private string _current = string.Empty;
        private bool _loggedIn;
        private int _triesLeft = MaxTries;
        private byte _signingKeyId;
        private readonly List<byte> _chain = new List<byte>();

        public InMemoryToken(string pin, byte[] deviceId)
        {
            _pin = pin;
            _deviceId = deviceId;
            _files[string.Empty] = new Node { IsFolder = true, Fcp = Fcp(0x38, new byte[] { 0x3F, 0x00 }, 0) };
            foreach (byte folder in new byte[] { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26 })
            {
                _files[Hex(DefaultFolder(folder))] = new Node { IsFolder = true, Fcp = Fcp(0x38, DefaultFolder(folder), 0) };
            }
        }

        public int TriesLeft => _triesLeft;

        public byte[] Transmit(byte[] apdu)
        {
            lock (_lock)
            {
                try
                {
                    return Process(apdu);
                }
                catch (Exception)
                {
                    return new byte[] { 0x6F, 0x00 };
                }
            }
        }

        private byte[] Process(byte[] apdu)
        {
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            // Only short APDUs are parsed: the data length is read from the fifth byte alone. An
            // extended-length command, which ISO/IEC 7816-4 allows, is not decoded.
            byte[] data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            switch (ins)
            {
                case 0xCA when p1 == 0x01:
                    return GetData(p2);
                case 0x20:
                    return Verify(apdu.Length > 4 ? data : null);
                case 0x40 when cla == 0x80:
                    _loggedIn = false;
                    return Ok();
                case 0xA4:
                    // With P1 zero the master folder is selected whatever the data holds. ISO/IEC
                    // 7816-4 instead selects by the file identifier in the data when one is given.
                    return Select(p1 == 0x00 ? string.Empty : Hex(data));
                case 0xE0:
                    return Create(data);
                case 0xE4:
                    if (!_loggedIn) return Sw(0x69, 0x82);
                    _files.Remove(_current);
                    _current = string.Empty;
                    return Ok();
                case 0xB0:
                    return ReadBinary(p1 * 256 + p2);
                case 0xD6:
                    return UpdateBinary(p1 * 256 + p2, data);
                case 0x46:
                    return Generate(p2);
                case 0x22 when p1 == 0x41 && p2 == 0xB6:
                    _signingKeyId = data[2];
                    _chain.Clear();
                    return Ok();
                case 0x2A when p1 == 0x9E && p2 == 0x9A:
                    _chain.AddRange(data);
                    return cla == 0x10 ? Ok() : Sign();
                default:
                    return Sw(0x6D, 0x00);
            }
        }

        private byte[] GetData(byte tag)
        {
            switch (tag)
            {
                case 0x81: return Ok(_deviceId);
                case 0x89: return Ok(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x00, 0x00, 0x00 });
                case 0x83: return Ok(new byte[] { 0x00, 0x00, 0x00, 0x01 });
                default:
                    return tag >= 0x21 && tag <= 0x26 ? Ok(DefaultFolder(tag)) : Sw(0x6A, 0x88);
            }
        }

        private byte[] Verify(byte[] pin)
        {
            if (_triesLeft <= 0) return Sw(0x69, 0x83);
            if (pin == null) return _loggedIn ? Ok() : Sw(0x63, (byte)(0xC0 + _triesLeft));
            if (System.Text.Encoding.UTF8.GetString(pin) == _pin)
            {
                _loggedIn = true;
                _triesLeft = MaxTries;
                return Ok();
            }
            _loggedIn = false;
            _triesLeft--;
            return _triesLeft > 0 ? Sw(0x63, (byte)(0xC0 + _triesLeft)) : Sw(0x69, 0x83);
        }

        private byte[] Select(string path)
        {
            if (!_files.TryGetValue(path, out var node)) return Sw(0x6A, 0x82);
            _current = path;
            return Ok(node.Fcp);
        }

        private byte[] Create(byte[] fcp)
        {
            if (!_loggedIn) return Sw(0x69, 0x82);
            var inner = Tlv(fcp, 0x62);
            byte type = Tlv(inner, 0x82)[0];
            var name = Tlv(inner, 0x83);
            var size = Tlv(inner, 0x80).Aggregate(0, (total, b) => total * 256 + b);
            string folder;
            byte ksfType = 0;
            if (type == 0x10)
            {
                ksfType = Tlv(inner, 0x85)[0];
                folder = Hex(DefaultFolder(KsfFolder(ksfType)));
            }
            else
            {
                folder = _files[_current].IsFolder ? _current : _current.Substring(0, _current.Length - 4);
            }
            string path = folder + Hex(name);
            if (_files.ContainsKey(path)) return Sw(0x6A, 0x89);
            _files[path] = new Node { Fcp = fcp, Data = new byte[size], IsFolder = type == 0x38, KsfType = ksfType };
            _current = path;
            return Ok();
        }

        private byte[] ReadBinary(int offset)
        {
            var node = _files[_current];
            if (node.Data == null || node.PrivateKey != null || (Attribute(node, 0) != 0 && !_loggedIn)) return Sw(0x69, 0x82);
            // READ BINARY here ignores the Le byte and returns up to 256 bytes from the offset.
            // ISO/IEC 7816-4 returns the number of bytes that Le asks for.
            return Ok(node.Data.Skip(offset).Take(256).ToArray());
        }

        private byte[] UpdateBinary(int offset, byte[] data)
        {
            var node = _files[_current];
            if (node.Data == null || offset + data.Length > node.Data.Length) return Sw(0x67, 0x00);
            if (Attribute(node, 1) != 0 && !_loggedIn) return Sw(0x69, 0x82);
            Array.Copy(data, 0, node.Data, offset, data.Length);
            return Ok();
        }

        private byte[] Generate(byte id)
        {
            if (!_loggedIn) return Sw(0x69, 0x82);
            var key = new byte[] { 0x00, id };
            if (!_files.TryGetValue(Hex(DefaultFolder(0x22)) + Hex(key), out var pub) ||
                !_files.TryGetValue(Hex(DefaultFolder(0x23)) + Hex(key), out var priv))
                return Sw(0x6A, 0x82);
            byte[] publicKey;
            switch (pub.KsfType)
            {
                case 0x33:
                    var rsaGenerator = new RsaKeyPairGenerator();
                    rsaGenerator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), Random, 2048, 80));
                    var rsa = rsaGenerator.GenerateKeyPair();
                    priv.PrivateKey = rsa.Private;
                    var rsaPublic = (RsaKeyParameters)rsa.Public;
                    publicKey = LittleEndian(rsaPublic.Modulus, 256).Concat(LittleEndian(rsaPublic.Exponent, 3)).ToArray();
                    break;
                case 0x13:
                case 0x53:
                    var curve = pub.KsfType == 0x13 ? CryptoProObjectIdentifiers.GostR3410x2001CryptoProA : RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512_paramSetA;
                    var ecGenerator = new ECKeyPairGenerator("ECGOST3410");
                    ecGenerator.Init(new ECKeyGenerationParameters(curve, Random));
                    var ec = ecGenerator.GenerateKeyPair();
                    priv.PrivateKey = ec.Private;
                    var q = ((ECPublicKeyParameters)ec.Public).Q.Normalize();
                    int width = pub.KsfType == 0x13 ? 32 : 64;
                    publicKey = LittleEndian(q.AffineXCoord.ToBigInteger(), width).Concat(LittleEndian(q.AffineYCoord.ToBigInteger(), width)).ToArray();
                    break;
                default:
                    return Sw(0x6A, 0x80);
            }
            Array.Copy(publicKey, pub.Data, publicKey.Length);
            return Ok();
        }

        private byte[] Sign()
        {
            var block = _chain.ToArray();
            _chain.Clear();
            if (!_loggedIn) return Sw(0x69, 0x82);
            if (!_files.TryGetValue(Hex(DefaultFolder(0x23)) + Hex(new byte[] { 0x00, _signingKeyId }), out var priv) || priv.PrivateKey == null)
                return Sw(0x6A, 0x88);
            if (priv.PrivateKey is RsaKeyParameters)
            {
                var engine = new RsaEngine();
                engine.Init(true, priv.PrivateKey);
                var result = engine.ProcessBlock(Enumerable.Reverse(block).ToArray(), 0, block.Length);
                return Ok(LittleEndian(new BigInteger(1, result), 256));
            }
            var signer = new ECGost3410Signer();
            signer.Init(true, priv.PrivateKey);
            var rs = signer.GenerateSignature(block);
            int width = ((ECPrivateKeyParameters)priv.PrivateKey).Parameters.N.BitLength / 8;
            return Ok(BigEndian(rs[1], width).Concat(BigEndian(rs[0], width)).ToArray());
        }

        private static byte KsfFolder(byte ksfType)
        {
            switch (ksfType)
            {
                case 0x02: return 0x24;
                case 0x14: return 0x25;
                case 0x03:
                case 0x23:
                case 0x43: return 0x23;
                default: return 0x22;
            }
        }

        private static int Attribute(Node node, int position)
        {
            var attributes = Tlv(Tlv(node.Fcp, 0x62), 0x86);
            return attributes[position + 1];
        }

        private static byte[] DefaultFolder(byte folderType) => new byte[] { 0xDF, folderType };

        private static byte[] Fcp(byte type, byte[] name, int size)
        {
            var inner = new List<byte> { 0x80, 0x02, (byte)(size >> 8), (byte)size, 0x82, 0x02, type, 0x00, 0x83, (byte)name.Length };
            inner.AddRange(name);
            inner.Add(0x86);
            inner.Add(15);
            inner.AddRange(new byte[15]);
            return new byte[] { 0x62, (byte)inner.Count }.Concat(inner).ToArray();
        }

        private static byte[] Tlv(byte[] tlv, byte tag)
        {
            for (int cursor = 0; cursor + 1 < tlv.Length; cursor += 2 + tlv[cursor + 1])
            {
                if (tlv[cursor] == tag) return tlv.Skip(cursor + 2).Take(tlv[cursor + 1]).ToArray();
            }
            throw new ArgumentException("Tag not found: " + tag);
        }

        private static byte[] BigEndian(BigInteger value, int width)
        {
            var bytes = value.ToByteArrayUnsigned();
            return new byte[width - bytes.Length].Concat(bytes).ToArray();
        }

        private static byte[] LittleEndian(BigInteger value, int width) => Enumerable.Reverse(BigEndian(value, width)).ToArray();

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);

        private static byte[] Ok(byte[] data = null) => (data ?? new byte[0]).Concat(new byte[] { 0x90, 0x00 }).ToArray();

        private static byte[] Sw(byte sw1, byte sw2) => new byte[] { sw1, sw2 };
    }
}
