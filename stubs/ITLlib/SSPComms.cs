// Stand-in for the vendor's ITLlib.dll (eSSP over a serial port), which no package registry
// serves. Written from NVValidator's calls: only the members it uses, doing the real framing,
// key exchange and encryption of the public eSSP protocol over the serial port.
using System;
using System.IO.Ports;
using System.Linq;

namespace ITLlib
{
    public class SSP_FULL_KEY
    {
        public ulong FixedKey;
        public ulong VariableKey;
    }

    public class SSP_KEYS
    {
        public ulong Generator;
        public ulong Modulus;
        public ulong HostRandom;
        public ulong HostInter;
        public ulong SlaveInterKey;
        public ulong KeyHost;
    }

    public class SSP_COMMAND_INFO
    {
    }

    public class SSP_COMMAND
    {
        public string ComPort;
        public int BaudRate;
        public bool EncryptionStatus;
        public SSP_FULL_KEY Key = new SSP_FULL_KEY();
        public byte[] CommandData = new byte[255];
        public byte CommandDataLength;
        public byte[] ResponseData = new byte[255];
        public byte ResponseDataLength;
    }

    /// <summary>
    /// One eSSP link: the open port, the sequence flag and the encryption count.
    /// </summary>
    public class SSPComms
    {
        private const byte Sync = 0x11;
        private const int Resends = 3;
        private SerialPort port;
        private byte sequence;
        private uint encryptionCount;

        public bool OpenSSPComPort(string portName, int baudRate, out SerialPort serialPort)
        {
            serialPort = new SerialPort();
            try
            {
                serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.Two)
                {
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };
                serialPort.Open();
            }
            catch (Exception)
            {
                return false;
            }
            port = serialPort;
            return true;
        }

        /// <summary>
        /// Sends the command and reads its reply into ResponseData; false when no valid reply
        /// came after the resends, or the port is closed.
        /// </summary>
        public bool SSPSendCommand(SSP_COMMAND cmd, SSP_COMMAND_INFO info)
        {
            if (port == null || !port.IsOpen) return false;
            sequence = cmd.CommandData[0] == Sync ? (byte) 0x80 : (byte) (sequence ^ 0x80);
            var data = cmd.CommandData.Take(cmd.CommandDataLength).ToArray();
            var key = cmd.EncryptionStatus ? SspPacket.Key(cmd.Key.FixedKey, cmd.Key.VariableKey) : null;
            if (key != null) data = SspPacket.Encrypt(key, encryptionCount, data);

            for (var attempt = 0; attempt <= Resends; attempt++)
            {
                byte[] reply;
                try
                {
                    port.DiscardInBuffer();
                    SspPacket.Write(port, sequence, data);
                    reply = SspPacket.Read(port, out var seqId);
                    if (seqId != sequence) continue;
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return false;
                }

                if (key != null && reply != null)
                {
                    reply = SspPacket.Decrypt(key, reply, out var count);
                    if (count != encryptionCount) continue;
                }
                if (reply == null) continue;
                if (key != null) encryptionCount++;

                Array.Clear(cmd.ResponseData, 0, cmd.ResponseData.Length);
                reply.CopyTo(cmd.ResponseData, 0);
                cmd.ResponseDataLength = (byte) reply.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the Diffie-Hellman generator, modulus and host random value and computes the host
        /// intermediate key; a new key starts a new encryption count.
        /// </summary>
        public bool InitiateSSPHostKeys(SSP_KEYS keys, SSP_COMMAND cmd)
        {
            keys.Generator = RandomPrime();
            keys.Modulus = RandomPrime();
            keys.HostRandom = (ulong) SspPacket.Next(1, int.MaxValue);
            keys.HostInter = SspPacket.ModPow(keys.Generator, keys.HostRandom, keys.Modulus);
            encryptionCount = 0;
            return true;
        }

        public bool CreateSSPHostEncryptionKey(SSP_KEYS keys)
        {
            keys.KeyHost = SspPacket.ModPow(keys.SlaveInterKey, keys.HostRandom, keys.Modulus);
            return true;
        }

        private static ulong RandomPrime()
        {
            while (true)
            {
                var candidate = (ulong) SspPacket.Next(1 << 30, int.MaxValue) | 1;
                var prime = true;
                for (ulong divisor = 3; prime && divisor * divisor <= candidate; divisor += 2)
                    prime = candidate % divisor != 0;
                if (prime) return candidate;
            }
        }
    }
}
