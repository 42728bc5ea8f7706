// Plain stand-in for the device: an ITL NV200 note validator with a SMART Payout recycler (unit
// type 0x06), for the tests. It answers eSSP on a serial port from its own state: seven UAH
// channels, routes, a payout store, a cashbox, escrow, and one note moved per poll. It is not a
// model of the real firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ITLlib;

namespace NV200
{
    public sealed class NV200Device : IDisposable
    {
        private const byte Ok = 0xF0;
        private const byte UnknownCommand = 0xF2;
        private const byte OutOfRange = 0xF4;
        private const byte CannotProcess = 0xF5;
        private const byte Fail = 0xF8;
        private const byte KeyNotSet = 0xFA;
        private const ulong FixedKey = 0x0123456701234567;
        private static readonly int[] Values = {10, 20, 50, 100, 200, 500, 1000};
        private static readonly byte[] Currency = Encoding.ASCII.GetBytes("UAH");

        private readonly object state = new object();
        private readonly SerialPort port;
        private readonly Thread thread;
        private volatile bool running = true;

        private readonly bool[] routeToCashbox = new bool[Values.Length];
        private readonly int[] stored = new int[Values.Length];
        private readonly int[] cashbox = new int[Values.Length];
        private readonly int[] lastMovedToCashbox = new int[Values.Length];
        private readonly Queue<byte[]> pending = new Queue<byte[]>();
        private ulong generator;
        private ulong modulus;
        private byte[] key;
        private uint count;
        private byte protocol = 6;
        private bool powerUp = true;
        private bool enabled;
        private bool payoutOn;
        private byte lastReject;
        private Stage stage;
        private int channel;
        private Operation operation;

        private enum Stage
        {
            None,
            Inserted,
            Read,
            Escrow,
            Stacking,
            Returning,
            Rejected
        }

        /// <summary>
        /// A payout, float or empty under way: the notes still to move, by channel index.
        /// </summary>
        private sealed class Operation
        {
            public Queue<int> Notes;
            public bool ToCashbox;
            public byte Running;
            public byte Done;
            public byte Incomplete;
            public int Requested;
            public int Moved;
        }

        public NV200Device(string portName)
        {
            // The serial number is drawn at random for each instance. A real unit's number is
            // fixed in the device.
            SerialNumber = SspPacket.Next(1, int.MaxValue);
            port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.Two) {ReadTimeout = 100, WriteTimeout = 500};
            port.Open();
            thread = new Thread(Serve) {IsBackground = true, Name = "NV200"};
            thread.Start();
        }

        public int SerialNumber { get; }

        public bool DisplayLit { get; private set; }

        /// <summary>
        /// The bezel colour as 0xRRGGBB.
        /// </summary>
        public int BezelColour { get; private set; }

        /// <summary>
        /// Notes in the cashbox, by value in whole UAH.
        /// </summary>
        public IDictionary<int, int> CashboxNotes
        {
            get
            {
                lock (state) return Enumerable.Range(0, Values.Length).ToDictionary(i => Values[i], i => cashbox[i]);
            }
        }

        /// <summary>
        /// A person feeds a note of this value (whole UAH); false when acceptance is off or a
        /// note is already in the path.
        /// </summary>
        public bool InsertNote(int value)
        {
            lock (state)
            {
                if (!enabled || stage != Stage.None) return false;
                channel = Array.IndexOf(Values, value) + 1;
                stage = Stage.Inserted;
                return true;
            }
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        private void Serve()
        {
            while (running)
            {
                try
                {
                    var data = SspPacket.Read(port, out var seqId);
                    if (data == null || data.Length == 0) continue;
                    byte[] reply;
                    lock (state) reply = Answer(data);
                    if (reply != null) SspPacket.Write(port, seqId, reply);
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                    // The link is gone: the device is cut off.
                    return;
                }
            }
        }

        private byte[] Answer(byte[] data)
        {
            if (data[0] != 0x7E) return Execute(data);
            var packetKey = key;
            if (packetKey == null) return new[] {KeyNotSet};
            var command = SspPacket.Decrypt(packetKey, data, out var packetCount);
            if (command == null || command.Length == 0 || packetCount != count) return null;
            var reply = SspPacket.Encrypt(packetKey, count, Execute(command));
            count++;
            return reply;
        }

        private byte[] Execute(byte[] c)
        {
            switch (c[0])
            {
                case 0x11: // sync
                // Set inhibits answers OK but ignores its mask, so InsertNote takes a note on any
                // channel. A real NV200 rejects notes on the channels the mask inhibits.
                case 0x02: // inhibits
                    return Reply();
                case 0x01:
                    // Reset changes the state in place, and the next command is answered at once.
                    // A real NV200 reboots and answers nothing until it is back up.
                    Reset();
                    return Reply();
                case 0x4A:
                    generator = BitConverter.ToUInt64(c, 1);
                    return Reply();
                case 0x4B:
                    modulus = BitConverter.ToUInt64(c, 1);
                    return Reply();
                case 0x4C:
                    var slaveRandom = (ulong) SspPacket.Next(1, int.MaxValue);
                    key = SspPacket.Key(FixedKey, SspPacket.ModPow(BitConverter.ToUInt64(c, 1), slaveRandom, modulus));
                    count = 0;
                    return Reply(BitConverter.GetBytes(SspPacket.ModPow(generator, slaveRandom, modulus)));
                case 0x06:
                    if (c[1] > 8) return new[] {Fail};
                    protocol = c[1];
                    return Reply();
                case 0x05:
                    return Setup();
                case 0x0C:
                    return Reply((byte) (SerialNumber >> 24), (byte) (SerialNumber >> 16), (byte) (SerialNumber >> 8), (byte) SerialNumber);
                case 0x03:
                case 0x04:
                    DisplayLit = c[0] == 0x03;
                    return Reply();
                case 0x54:
                    BezelColour = c[1] << 16 | c[2] << 8 | c[3];
                    return Reply();
                case 0x5C:
                case 0x5B:
                    payoutOn = c[0] == 0x5C;
                    return Reply();
                case 0x0A:
                case 0x09:
                    enabled = c[0] == 0x0A;
                    return Reply();
                case 0x08:
                    if (stage == Stage.Escrow) stage = Stage.Returning;
                    return Reply();
                case 0x18:
                    return stage == Stage.Escrow ? Reply() : new[] {CannotProcess};
                case 0x17:
                    return Reply(lastReject);
                case 0x21:
                    // The dataset version is a fixed string here, whereas a real unit reports the
                    // dataset loaded into it.
                    return Reply(Encoding.ASCII.GetBytes("UAH01001"));
                case 0x3B:
                case 0x3C:
                case 0x35:
                    return NoteData(c);
                case 0x22:
                    return Levels(stored);
                case 0x53:
                    return Levels(lastMovedToCashbox).Concat(new byte[4]).ToArray();
                case 0x33:
                    var amount = Amount(c, 1);
                    return Start(c[8], amount > StoredValue(), Pick(amount, 0), amount, false, 0xDA, 0xD2, 0xDC);
                case 0x46:
                    return ByDenomination(c, false, 0xDA, 0xD2, 0xDC);
                case 0x3D:
                    var keep = Amount(c, 5);
                    var move = StoredValue() - keep;
                    return Start(c[12], move < 0, Pick(move, Amount(c, 1)), move, true, 0xD7, 0xD8, 0xDD);
                case 0x44:
                    return ByDenomination(c, true, 0xD7, 0xD8, 0xDD);
                case 0x3F:
                case 0x52:
                    var all = Enumerable.Range(0, Values.Length).SelectMany(i => Enumerable.Repeat(i, stored[i])).ToList();
                    var code = c[0] == 0x3F ? (byte) 0xC2 : (byte) 0xB3;
                    return Start(0x58, false, all, StoredValue(), true, code, (byte) (code + 1), 0, false);
                case 0x38:
                    if (operation != null) pending.Enqueue(Event(0xD6, operation.Moved));
                    operation = null;
                    return Reply();
                case 0x07:
                    // Each poll here returns at most one event, while a real unit may put several
                    // events into one poll reply.
                    return Reply(NextEvent());
                default:
                    return new[] {UnknownCommand};
            }
        }

        private static byte[] Reply(params byte[] data)
        {
            return new[] {Ok}.Concat(data).ToArray();
        }

        private byte[] Setup()
        {
            var reply = new List<byte> {Ok, 0x06};
            // The firmware version is fixed here, whereas a real unit reports the firmware it
            // runs.
            reply.AddRange(Encoding.ASCII.GetBytes("0412"));
            reply.AddRange(Currency);
            reply.AddRange(new byte[3]);
            reply.Add((byte) Values.Length);
            // channel value bytes and channel security bytes, unused at protocol 6 and above
            reply.AddRange(new byte[2 * Values.Length]);
            reply.AddRange(new byte[] {0, 0, 100});
            reply.Add(protocol);
            foreach (var value in Values) reply.AddRange(Currency);
            foreach (var value in Values) reply.AddRange(BitConverter.GetBytes(value));
            return reply.ToArray();
        }

        private void Reset()
        {
            pending.Clear();
            if (operation != null && operation.Incomplete != 0)
            {
                pending.Enqueue(new[] {operation.Incomplete, (byte) 1}
                    .Concat(BitConverter.GetBytes(operation.Moved * 100))
                    .Concat(BitConverter.GetBytes(operation.Requested * 100))
                    .Concat(Currency).ToArray());
            }
            operation = null;
            powerUp = true;
            enabled = false;
            key = null;
            stage = Stage.None;
        }

        /// <summary>
        /// The channel index of the value and currency at data[at..at+6], or -1 when the dataset
        /// lacks it.
        /// </summary>
        private static int Channel(byte[] data, int at)
        {
            var value = BitConverter.ToInt32(data, at);
            var currency = Encoding.ASCII.GetString(data, at + 4, 3);
            return value % 100 == 0 && currency == "UAH" ? Array.IndexOf(Values, value / 100) : -1;
        }

        /// <summary>
        /// Set route (0x3B: 0 payout store, 1 cashbox), get route (0x3C) and note count (0x35).
        /// </summary>
        private byte[] NoteData(byte[] c)
        {
            var index = Channel(c, c[0] == 0x3B ? 2 : 1);
            if (index < 0) return new[] {OutOfRange};
            switch (c[0])
            {
                case 0x3B:
                    routeToCashbox[index] = c[1] == 1;
                    return Reply();
                case 0x3C:
                    return Reply(routeToCashbox[index] ? (byte) 1 : (byte) 0);
                default:
                    return Reply((byte) stored[index], (byte) (stored[index] >> 8));
            }
        }

        private static int Amount(byte[] data, int at)
        {
            return BitConverter.ToInt32(data, at) / 100;
        }

        private int StoredValue()
        {
            return Enumerable.Range(0, Values.Length).Sum(i => stored[i] * Values[i]);
        }

        private byte[] Levels(int[] counts)
        {
            var reply = new List<byte> {Ok, (byte) Values.Length};
            for (var i = 0; i < Values.Length; i++)
            {
                reply.AddRange(BitConverter.GetBytes((ushort) counts[i]));
                reply.AddRange(BitConverter.GetBytes(Values[i] * 100));
                reply.AddRange(Currency);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// The stored notes that make up amount exactly, largest first and none below min; null
        /// when they cannot.
        /// </summary>
        private List<int> Pick(int amount, int min)
        {
            var notes = new List<int>();
            for (var i = Values.Length - 1; i >= 0; i--)
            {
                for (var left = stored[i]; left > 0 && Values[i] >= min && Values[i] <= amount; left--)
                {
                    notes.Add(i);
                    amount -= Values[i];
                }
            }
            return amount == 0 ? notes : null;
        }

        private byte[] ByDenomination(byte[] c, bool toCashbox, byte runningCode, byte doneCode, byte incompleteCode)
        {
            var notes = new List<int>();
            var total = 0;
            for (var entry = 0; entry < c[1]; entry++)
            {
                var at = 2 + entry * 9;
                var wanted = BitConverter.ToUInt16(c, at);
                var index = Channel(c, at + 2);
                if (index < 0 || stored[index] < wanted) notes = null;
                else notes?.AddRange(Enumerable.Repeat(index, wanted));
                total += wanted * Amount(c, at + 2);
            }
            return Start(c[2 + c[1] * 9], total > StoredValue(), notes, total, toCashbox, runningCode, doneCode, incompleteCode);
        }

        /// <summary>
        /// Checks an operation and, with option 0x58, starts it; the error codes are those
        /// PayoutAmountErrorCode reads.
        /// </summary>
        private byte[] Start(byte option, bool notEnough, List<int> notes, int requested, bool toCashbox,
            byte runningCode, byte doneCode, byte incompleteCode, bool needsPayoutDevice = true)
        {
            if (operation != null) return new[] {CannotProcess, (byte) 3};
            if (needsPayoutDevice && !payoutOn) return new[] {CannotProcess, (byte) 4};
            if (notEnough) return new[] {CannotProcess, (byte) 1};
            if (notes == null) return new[] {CannotProcess, (byte) 2};
            if (option != 0x58) return Reply();
            if (toCashbox) Array.Clear(lastMovedToCashbox, 0, lastMovedToCashbox.Length);
            operation = new Operation
            {
                Notes = new Queue<int>(notes), ToCashbox = toCashbox, Running = runningCode, Done = doneCode,
                Incomplete = incompleteCode, Requested = requested
            };
            return Reply();
        }

        private byte[] NextEvent()
        {
            if (powerUp)
            {
                powerUp = false;
                return new byte[] {0xF1};
            }
            if (pending.Count > 0) return pending.Dequeue();
            switch (stage)
            {
                case Stage.Inserted:
                    stage = Stage.Read;
                    return new byte[] {0xEF, 0};
                case Stage.Read:
                    if (channel > 0)
                    {
                        stage = Stage.Escrow;
                        return new byte[] {0xEF, (byte) channel};
                    }
                    lastReject = 0x02;
                    stage = Stage.Rejected;
                    return new byte[] {0xED, 0};
                case Stage.Escrow:
                    stage = Stage.Stacking;
                    return new byte[] {0xCC, (byte) channel};
                case Stage.Stacking:
                    var index = channel - 1;
                    if (payoutOn && !routeToCashbox[index]) stored[index]++;
                    else cashbox[index]++;
                    stage = Stage.None;
                    return new byte[] {0xEB, (byte) channel};
                case Stage.Returning:
                    stage = Stage.Rejected;
                    return new byte[] {0xED, (byte) channel};
                case Stage.Rejected:
                    stage = Stage.None;
                    return new byte[] {0xEC};
            }
            if (operation != null) return Step();
            return enabled ? new byte[0] : new byte[] {0xE8};
        }

        /// <summary>
        /// Moves one note of the running operation, or ends it when none is left.
        /// </summary>
        private byte[] Step()
        {
            var current = operation;
            if (current.Notes.Count == 0)
            {
                operation = null;
                return Event(current.Done, current.Moved);
            }
            var index = current.Notes.Dequeue();
            stored[index]--;
            current.Moved += Values[index];
            if (current.ToCashbox)
            {
                cashbox[index]++;
                lastMovedToCashbox[index]++;
            }
            return Event(current.Running, current.Moved);
        }

        /// <summary>
        /// An operation event: count 1, the value so far in hundredths, the currency; empty
        /// events (0xC2, 0xC3) carry no data.
        /// </summary>
        private static byte[] Event(byte code, int value)
        {
            if (code == 0xC2 || code == 0xC3) return new[] {code};
            return new[] {code, (byte) 1}.Concat(BitConverter.GetBytes(value * 100)).Concat(Currency).ToArray();
        }
    }
}
