// Part of the ITLlib stand-in (see SSPComms.cs): the eSSP frame, its CRC and its AES-128
// encryption, from the public protocol description. stubs/NV200 compiles this file too, so both
// ends of the link share one implementation.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;

namespace ITLlib
{
    internal static class SspPacket
    {
        private const byte Stx = 0x7F;
        private const byte EncryptedStx = 0x7E;
        private static readonly Random Random = new Random();

        internal static int Next(int min, int max)
        {
            lock (Random) return Random.Next(min, max);
        }

        /// <summary>
        /// CRC-16, polynomial 0x8005, seed 0xFFFF, most significant bit first.
        /// </summary>
        internal static ushort Crc(IList<byte> data, int count)
        {
            var crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i] << 8;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1;
            }
            return (ushort) crc;
        }

        /// <summary>
        /// Writes STX, SEQ/ID, LENGTH, DATA, CRCL, CRCH; every 0x7F after the STX goes out twice.
        /// </summary>
        internal static void Write(SerialPort port, byte seqId, byte[] data)
        {
            var body = new List<byte> {seqId, (byte) data.Length};
            body.AddRange(data);
            var crc = Crc(body, body.Count);
            body.Add((byte) crc);
            body.Add((byte) (crc >> 8));
            var frame = new List<byte> {Stx};
            foreach (var b in body)
            {
                frame.Add(b);
                if (b == Stx) frame.Add(Stx);
            }
            port.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// Reads one frame. Returns its DATA, or null when the CRC does not match. A read timeout
        /// comes out as the port's TimeoutException; a link whose other end is gone, as an
        /// EndOfStreamException.
        /// </summary>
        internal static byte[] Read(SerialPort port, out byte seqId)
        {
            int ReadByte()
            {
                var next = port.ReadByte();
                return next >= 0 ? next : throw new EndOfStreamException();
            }

            while (ReadByte() != Stx)
            {
            }
            var body = new List<byte>();
            while (body.Count < 2 || body.Count < body[1] + 4)
            {
                var b = ReadByte();
                // A doubled 0x7F is one data byte; a single one starts a new frame.
                if (b == Stx && (b = ReadByte()) != Stx) body.Clear();
                body.Add((byte) b);
            }
            seqId = body[0];
            var length = body[1];
            return Crc(body, length + 2) == (body[length + 2] | body[length + 3] << 8)
                ? body.Skip(2).Take(length).ToArray()
                : null;
        }

        /// <summary>
        /// The 16-byte AES key: the fixed key, then the variable key, 8 bytes each little-endian.
        /// </summary>
        internal static byte[] Key(ulong fixedKey, ulong variableKey)
        {
            return BitConverter.GetBytes(fixedKey).Concat(BitConverter.GetBytes(variableKey)).ToArray();
        }

        /// <summary>
        /// 0x7E, then AES-128 ECB of eLENGTH, eCOUNT, the data, random packing and eCRC.
        /// </summary>
        internal static byte[] Encrypt(byte[] key, uint count, byte[] data)
        {
            var plain = new List<byte> {(byte) data.Length};
            plain.AddRange(BitConverter.GetBytes(count));
            plain.AddRange(data);
            while ((plain.Count + 2) % 16 != 0) plain.Add((byte) Next(0, 256));
            var crc = Crc(plain, plain.Count);
            plain.Add((byte) crc);
            plain.Add((byte) (crc >> 8));
            using (var aes = Cipher(key))
            using (var encryptor = aes.CreateEncryptor())
            {
                var sealedData = encryptor.TransformFinalBlock(plain.ToArray(), 0, plain.Count);
                return new[] {EncryptedStx}.Concat(sealedData).ToArray();
            }
        }

        /// <summary>
        /// The inner data of an encrypted packet and its count; null when the packet is not
        /// encrypted or its eCRC does not match.
        /// </summary>
        internal static byte[] Decrypt(byte[] key, byte[] data, out uint count)
        {
            count = 0;
            if (data.Length < 17 || data[0] != EncryptedStx || (data.Length - 1) % 16 != 0) return null;
            byte[] plain;
            using (var aes = Cipher(key))
            using (var decryptor = aes.CreateDecryptor())
            {
                plain = decryptor.TransformFinalBlock(data, 1, data.Length - 1);
            }
            var crcAt = plain.Length - 2;
            if (Crc(plain, crcAt) != (plain[crcAt] | plain[crcAt + 1] << 8) || plain[0] > crcAt - 5) return null;
            count = BitConverter.ToUInt32(plain, 1);
            return plain.Skip(5).Take(plain[0]).ToArray();
        }

        /// <summary>
        /// value^exponent mod modulus; the modulus stays below 2^31, so no product overflows.
        /// </summary>
        internal static ulong ModPow(ulong value, ulong exponent, ulong modulus)
        {
            ulong result = 1;
            value %= modulus;
            for (; exponent > 0; exponent >>= 1)
            {
                if ((exponent & 1) != 0) result = result * value % modulus;
                value = value * value % modulus;
            }
            return result;
        }

        private static Aes Cipher(byte[] key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return aes;
        }
    }
}
