/*
 * Drives an ITL note validator with a payout unit over the SSP serial protocol, and turns its poll
 * replies into the base validator's state changes and events. Open finds or opens a port, syncs,
 * negotiates an encryption key and runs Setup, then starts a background thread that polls every
 * 300 ms. That thread maps an event byte in each reply to a ValidatorState and raises an event
 * when the state or its data changes. Every command goes through SendCommand, and most of them
 * reuse the single cmd buffer, so commands and polls serialize on the static locker. Payout,
 * float, routing and level commands send amounts in hundredths with a three-letter currency code
 * and set the encryption flag, which SendCommand clears after each send.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ITLlib;
using NVValidatorTest;
using NVValidatorTest.Objects;
using NVValidatorTest.Utils;
using NVValidatorTest.Validator;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using NVValidatorTest.Validator.Events;

#endregion

namespace Garvifen.Terminal.Devices.Validators.CashValidator.ITL
{
    /// <summary>
    /// ITL NVValidator
    /// </summary>
    public class NVValidator : BaseValidator
    {
        #region Порт

        // ReSharper disable once RedundantNameQualifier
        private SSPComms eSSP;

        // ReSharper disable once RedundantNameQualifier
        private SSP_KEYS keys;

        // ReSharper disable once RedundantNameQualifier
        private SSP_COMMAND cmd;

        // ReSharper disable once RedundantNameQualifier
        private SSP_FULL_KEY sspKey;

        // ReSharper disable once RedundantNameQualifier
        private SSP_COMMAND_INFO info;

        /// <summary>
        /// Имя порта
        /// </summary>
        private string portName = "-1";

        #endregion

        #region Поля и свойства

        /// <summary>
        /// Тип устройства
        /// </summary>
        private char m_UnitType;

        /// <summary>
        /// Количество сложенных купюр
        /// </summary>
        private int m_NumStackedNotes;

        /// <summary>
        /// Количество доступных номиналов
        /// </summary>
        private int m_NumberOfChannels;

        /// <summary>
        /// Множитель валюты
        /// </summary>
        private int m_ValueMultiplier;

        /// <summary>
        /// строка, хранящая прошивку устройства
        /// </summary>
        private string firmware = string.Empty;

        /// <summary>
        /// Список принимаемых купюр
        /// </summary>
        private List<BillInfo> m_UnitDataList;

        /// <summary>
        /// Узнать, нужно ли дополнительно запрашивать устройство на состояние
        /// </summary>
        private bool NeedToSendPoll = true;

        /// <summary>
        /// Применяется для перевода NV200 в статус Idling
        /// </summary>
        private int IdlingTime = 100;

        /// <summary>
        /// Protocol version byte that Identify reads from the setup reply; Protocol exposes it as
        /// decimal text.
        /// </summary>
        private byte protocol;

        /// <summary>
        /// Optional logger. When it is set, SendCommand passes it the hex dump of every non-poll
        /// command and its reply. It stays null with the parameterless constructor, and each use
        /// checks for null first.
        /// </summary>
        private PrintText _print;

        /// <summary>
        /// Static, so every instance in the process shares one lock. All command methods, Poll and
        /// each poll-thread iteration take it. Monitor locks are reentrant, so methods that call
        /// each other while holding it do not deadlock, for example Reset calling SendSync and
        /// Setup, or Poll calling SendCommand.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Sets up fresh SSP objects and a 9600-baud command buffer with encryption off. No key is
        /// in cmd until NegotiateKeys runs. Dispose restores exactly these values.
        /// </summary>
        public NVValidator()
        {
            eSSP = new SSPComms();
            keys = new SSP_KEYS();
            sspKey = new SSP_FULL_KEY();
            info = new SSP_COMMAND_INFO();

            // BoundRate has to be assigned before cmd is built, because cmd copies it as its baud
            // rate.
            BoundRate = 9600;
            // cmd is the command buffer that most methods fill and send; NegotiateKeys later
            // stores the negotiated key pair in its Key.
            cmd = new SSP_COMMAND {BaudRate = BoundRate, EncryptionStatus = false};
            m_NumberOfChannels = 0;
            m_ValueMultiplier = 1;
            // 0xFF is not one of the codes UnitType names, so the type reads as unknown until
            // Identify succeeds.
            m_UnitType = (char) 0xFF;
            m_UnitDataList = new List<BillInfo>();
            // With this flag set, the poll thread posts events through m_AsyncOperation instead of
            // calling the handlers directly.
            m_CallEventsAsync = true;
            m_PollThread = null;
        }

        #endregion

        #region Порт

        /// <summary>
        /// Same start-up as the parameterless constructor, plus a logger for command traffic.
        /// </summary>
        public NVValidator(PrintText print)
        {
            eSSP = new SSPComms();
            keys = new SSP_KEYS();
            sspKey = new SSP_FULL_KEY();
            info = new SSP_COMMAND_INFO();

            BoundRate = 9600;
            cmd = new SSP_COMMAND {BaudRate = BoundRate, EncryptionStatus = false};
            m_NumberOfChannels = 0;
            m_ValueMultiplier = 1;
            m_UnitType = (char) 0xFF;
            m_UnitDataList = new List<BillInfo>();
            m_CallEventsAsync = true;
            m_PollThread = null;

            _print = print;
        }

        /// <summary>
        /// SendCommand and OpenComPort use whichever SSPComms object is set here at the time they
        /// are called.
        /// </summary>
        public SSPComms SSPComms
        {
            get { return eSSP; }
            set { eSSP = value; }
        }

        /// <summary>
        /// The same SSP_COMMAND_INFO object that SendCommand passes to every SSPSendCommand call.
        /// </summary>
        public SSP_COMMAND_INFO InfoStructure
        {
            get { return info; }
            set { info = value; }
        }

        public string Firmware
        {
            get { return firmware; }
        }

        /// <summary>
        /// Maps the device type byte stored by Identify to a name. Codes 0x04 and 0x05, any
        /// unlisted code and the 0xFF set before Identify all give the unknown text. Identify only
        /// keeps type 0x06, so a detected device reads as SMART Payout.
        /// </summary>
        public string UnitType
        {
            get
            {
                switch (m_UnitType)
                {
                    case (char) 0x00:
                        return "Validator";
                    case (char) 0x03:
                        return "SMART Hopper";
                    case (char) 0x04:
                        break;
                    case (char) 0x05:
                        break;
                    case (char) 0x06:
                        return "SMART Payout";
                    case (char) 0x07:
                        return "NV11";
                }
                return "Unknown Type";
            }
        }

        /// <summary>
        /// Identify fills this from byte 12 of the setup reply, and Identify sizes the bill table
        /// from it.
        /// </summary>
        public int NumberOfChannels
        {
            get { return m_NumberOfChannels; }
            set { m_NumberOfChannels = value; }
        }

        public int NumberOfNotesStacked
        {
            get { return m_NumStackedNotes; }
            set { m_NumStackedNotes = value; }
        }

        /// <summary>
        /// Identify decodes this from three big-endian reply bytes; it starts as 1 and Dispose sets
        /// it back to 1.
        /// </summary>
        public int Multiplier
        {
            get { return m_ValueMultiplier; }
            set { m_ValueMultiplier = value; }
        }

        /// <summary>
        /// Combines the type name and the firmware text. For example, firmware bytes
        /// '0','1','0','3' give "ITL SMART Payout, Firmware: 01.03".
        /// </summary>
        public override string PartNumber
        {
            get { return string.Format("ITL {0}, Firmware: {1}", UnitType, Firmware); }
        }

        protected string PartNum { get; set; }

        /// <summary>
        /// Decimal text of the protocol byte read by Identify, for example "7".
        /// </summary>
        protected string Protocol
        {
            get { return protocol.ToString(); }
        }

        protected string SerialNum { get; set; }

        /// <summary>
        /// Holds the text GetSerialNumber last decoded, or empty text when decoding failed. It is
        /// null before the first successful call.
        /// </summary>
        public override string SerialNumber
        {
            get { return SerialNum; }
        }

        /// <summary>
        /// Returns a new all-zero 14-byte array on each read; nothing is read from the device for
        /// it.
        /// </summary>
        public override byte[] AssetNumber
        {
            get { return new byte[14]; }
        }

        /// <summary>
        /// Returns the cached state field, which the poll thread, Enable and Disable write. It does
        /// not query the device.
        /// </summary>
        public override ValidatorState CurrentState
        {
            get { return _mValidatorCurState; }
        }

        public override int MaxBillIndex
        {
            get { return MaxTabSize - 1; }
        }

        protected int MaxTabSize { get; set; }

        /// <summary>
        /// Reads m_ComPort directly, so it reflects the port object that OpenComPort last stored.
        /// </summary>
        public override bool IsOpen
        {
            get { return m_ComPort.IsOpen; }
        }

        public override NVValidatorTest.Validator.Enums.Validators ValidatorType
        {
            get { return NVValidatorTest.Validator.Enums.Validators.ITL; }
        }

        /// <summary>
        /// While the port is open, the name comes from the port object itself. Otherwise it is the
        /// configured m_PortName, where "-1" or empty text makes Detect scan every available port.
        /// </summary>
        public override string PortName
        {
            get
            {
                if (m_ComPort?.IsOpen ?? false)
                {
                    return m_ComPort.PortName;
                }

                return m_PortName;
            }
            set { m_PortName = value; }
        }

        /// <summary>
        /// Baud rate used for every port open and for every command buffer built in this class.
        /// </summary>
        protected int BoundRate { get; set; }

        #endregion

        #region Пример

        /// <summary>
        /// Синхронизация ключей шифрования
        /// </summary>
        /// <returns></returns>
        public bool SendSync()
        {
            // Sync (0x11) restarts the SSP message sequence. This returns false only when the send
            // itself fails. An error reply throws from CheckGenericResponses, and a reply that the
            // check merely rejects still returns true.
            lock (locker)
            {
                cmd.CommandData[0] = 0x11;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return false;
                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
                return true;
            }
        }

        public void SetInhibits()
        {
            lock (locker)
            {
                // Builds its own command object instead of using the shared cmd. It therefore does
                // not get the key that NegotiateKeys placed in cmd, and it leaves cmd's buffers
                // untouched.
                var inhibitsCommand = new SSP_COMMAND {BaudRate = BoundRate, ComPort = PortName};

                // first send the command with the count of 255, 255
                inhibitsCommand.CommandData[0] = 2;
                inhibitsCommand.CommandData[1] = 255;
                inhibitsCommand.CommandData[2] = 255;
                inhibitsCommand.CommandDataLength = 3;
                if (!SendCommand(inhibitsCommand)) return;
                // check all good, then exit
                CheckGenericResponses(inhibitsCommand.ResponseData);
            }
        }

        public void EnableHighProEvents()
        {
            lock (locker)
            {
            }
        }

        /// <summary>
        /// Sends 0x09. The cached state becomes Disabled only after the send succeeds and the reply
        /// check does not throw; a failed send returns quietly and leaves the state as it was.
        /// </summary>
        public override void Disable()
        {
            lock (locker)
            {
                cmd.CommandData[0] = 0x9;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return;
                // check all good
                CheckGenericResponses(cmd.ResponseData);
                _mValidatorCurState = ValidatorState.Disabled;
            }
        }

        /// <summary>
        /// Sends 0x0A and caches Idling in the same way as Disable. bEscrow is not sent to the
        /// device.
        /// </summary>
        public override void Enable(bool bEscrow)
        {
            lock (locker)
            {
                cmd.CommandData[0] = 0xA;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return;
                // check all good
                CheckGenericResponses(cmd.ResponseData);
                _mValidatorCurState = ValidatorState.Idling;
            }
        }

        /// <summary>
        /// Syncs, sends reset (0x01), then keeps reopening the port until a sync succeeds, and
        /// finishes with key negotiation and Setup. If the reset send fails, the method returns
        /// before any of the later steps run.
        /// </summary>
        public override void Reset()
        {
            lock (locker)
            {
                SendSync();
                cmd.CommandData[0] = 0x1;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return;
                // inc seq and check all good, then exit
                // note - need to specail case here because the powerup wipes out the sync
                CheckGenericResponses(cmd.ResponseData);

                // need to do the sync request here to avoid horrible loop later on
                // if we get a device that didnt negotiate or communicate
                var count = 0; 
                // Each failed sync closes and reopens the port and waits 700 ms. count passes 22
                // on the 23rd failure, so the method gives up after about 23 × 0.7 s ≈ 16 s of
                // waiting and returns without NegotiateKeys or Setup.
                while (!SendSync())
                {
                    count++;
                    ClosePort();
                    OpenComPort(PortName, BoundRate);
                    Thread.Sleep(700);
                    if (count > 22)
                        return;
                }
                // Reached only once a sync succeeds. Setup then resets the protocol version,
                // channel table, inhibits, display and bezel on the renegotiated link.
                NegotiateKeys();
                Setup();
            }
        }

        /// <summary>
        /// Sends the same 0x0A byte as Enable but leaves the cached state alone. Like every command
        /// other than hold, it makes SendCommand set NeedToSendPoll, which resumes polling that an
        /// escrow event or HoldBill paused.
        /// </summary>
        public override void StackBill()
        {
            lock (locker)
            {
                cmd.CommandData[0] = 0xA;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return;
                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Sends 0x08. Like every non-hold command, it turns polling back on if an escrow event or
        /// HoldBill paused it.
        /// </summary>
        public override void ReturnBill()
        {
            lock (locker)
            {
                cmd.CommandData[0] = 0x8;
                cmd.CommandDataLength = 1;

                if (!SendCommand(cmd))
                {
                    return;
                }

                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Restarts the 100-iteration countdown and sends hold, after which SendCommand clears
        /// NeedToSendPoll. Poll then returns the cached state without talking to the device until
        /// the poll thread's countdown runs out or another command is sent; at 300 ms per iteration
        /// that takes roughly 30 s.
        /// </summary>
        public override void HoldBill()
        {
            lock (locker)
            {
                IdlingTime = 100;
                cmd.CommandData[0] = CCommands.SSP_CMD_HOLD;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return;
                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Sends 0x06 with the version byte. Unlike most commands here, it throws STATUS_ERROR when
        /// the send fails, and an error reply throws from CheckGenericResponses.
        /// FindMaxProtocolVersion relies on those exceptions to detect a refused version.
        /// </summary>
        public void SetProtocolVersion(byte pVersion)
        {
            lock (locker)
            {
                cmd.CommandData[0] = 0x6;
                cmd.CommandData[1] = pVersion;
                cmd.CommandDataLength = 2;

                if (!SendCommand(cmd)) throw new ValidatorException(ValidatorStatusCode.STATUS_ERROR);
                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Takes no lock of its own, because its caller Poll already holds locker. It returns byte
        /// 1 of an OK reply to 0x17, and 0 when the send fails or the reply is not OK. Listed error
        /// codes still throw from CheckGenericResponses.
        /// </summary>
        public byte QueryRejection()
        {
            cmd.CommandData[0] = 0x17;
            cmd.CommandDataLength = 1;

            if (SendCommand(cmd))
            {
                // check all good, then return the response
                if (CheckGenericResponses(cmd.ResponseData))
                {
                    return cmd.ResponseData[1];
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs the key exchange. It syncs, sends the generator (0x4A), the modulus (0x4B) and the
        /// host intermediate key (0x4C), reads the slave's intermediate key from the last reply,
        /// derives the shared key and stores it in cmd.Key. It returns false at the first failed
        /// send, leaving keys partly filled and cmd.Key as it was. None of these replies goes
        /// through CheckGenericResponses.
        /// </summary>
        public bool NegotiateKeys()
        {
            lock (locker)
            {
                // first sync
                cmd.CommandData[0] = 0x11;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd)) return false;
                // setup keys to use the default Generator, Modulus and create and send HostInter
                eSSP.InitiateSSPHostKeys(keys, cmd);
                // send the generator
                cmd.CommandData[0] = 0x4A;
                cmd.CommandDataLength = 9;
                byte j;
                for (j = 0; j < 8; j++)
                {
                    // Each 64-bit value goes out least significant byte first in data bytes 1..8.
                    // For example, 0x0102 becomes 02 01 00 00 00 00 00 00.
                    cmd.CommandData[j + 1] = (byte) (keys.Generator >> (8*j));
                }
                if (!SendCommand(cmd)) return false;


                // and modulus
                cmd.CommandData[0] = 0x4B;
                cmd.CommandDataLength = 9;

                for (j = 0; j < 8; j++)
                {
                    cmd.CommandData[j + 1] = (byte) (keys.Modulus >> (8*j));
                }
                if (!SendCommand(cmd)) return false;

                // and host intermediate key
                cmd.CommandData[0] = 0x4C;
                cmd.CommandDataLength = 9;

                for (j = 0; j < 8; j++)
                {
                    cmd.CommandData[j + 1] = (byte) (keys.HostInter >> (8*j));
                }
                if (!SendCommand(cmd)) return false;

                // get back slave intermediate key
                keys.SlaveInterKey = 0;
                // The reply to 0x4C carries the slave key in bytes 1..8, least significant first,
                // in the same order the host values were sent.
                for (j = 0; j < 8; j++)
                {
                    keys.SlaveInterKey += (ulong) cmd.ResponseData[1 + j] << (8*j);
                }

                // now we can setup the the current key as we have everything we need
                eSSP.CreateSSPHostEncryptionKey(keys);

                // now can use encryption
                // bit of a magic number,if its 0x0123456701234567 its the default key
                cmd.Key.FixedKey = 0x0123456701234567;
                // CreateSSPHostEncryptionKey needs the slave key and the host values from
                // InitiateSSPHostKeys; the derived key is then read from keys.KeyHost. From here
                // on, every send with EncryptionStatus set uses this key pair. Dispose replaces
                // cmd, so keys have to be negotiated again after it.
                cmd.Key.VariableKey = keys.KeyHost;
            }
            return true;
        }

        /// <summary>
        /// Sends the setup request (0x05) and decodes the reply into unit type, firmware text,
        /// channel count, multiplier and protocol version. It then rebuilds the bill table and
        /// reads the serial number. It takes no lock itself: Setup's callers hold locker, and
        /// Detect holds only the port lock.
        /// </summary>
        public override bool Identify()
        {
            // firstly check the device type
            cmd.CommandData[0] = 0x5;
            cmd.CommandDataLength = 1;

            if (!SendCommand(cmd)) return false;
            // Byte 0 of every reply is the generic response code, so the fields start at byte 1.
            int j = 1; // start of response data
            var devType = cmd.ResponseData[j++];
            // Only device type 0x06 passes. Any other type returns false before m_UnitType, the
            // firmware text or the bill table change.
            if (devType != 0x06) return false;

            m_UnitType = (char) devType;

            // 20 characters for firmware version
            firmware = string.Empty;
            // only need 5 characters
            while (j <= 5)
            {
                // Reads bytes 2 to 5 and inserts a dot after the second one. For example, bytes
                // '0','1','0','3' give "01.03".
                firmware += ((char) cmd.ResponseData[j++]).ToString();
                if (j == 4)
                    firmware += ".";
            }

            // 15 chacaters of dataset version
            // not needed

            // 13 caharcters of model 
            // not need

            j = 9;
            // 2 bytes for unit type

            // 3 bytes for firmew
            j = 12;

            // 8 bytes for datestamp, not really needed either
            // not needed

            // actual response properties now returned
            // number of channels
            var channels = cmd.ResponseData[j++];
            // The channel count comes from byte 12, and every later offset in this reply is
            // computed from it as n.
            m_NumberOfChannels = channels;

            // Value of the channels
            j = 13 + m_NumberOfChannels;

            // security
            j = 13 + m_NumberOfChannels*2;

            // multiplier, convert back into a value
            m_ValueMultiplier = cmd.ResponseData[j + 2];
            // The multiplier bytes start at 13 + 2n, most significant first: byte j is shifted by
            // 16, byte j + 1 by 8, and byte j + 2 is added as is. With n = 7 these are bytes
            // 27..29, and 00 00 64 gives 100.
            m_ValueMultiplier += cmd.ResponseData[j + 1] << 8;
            m_ValueMultiplier += cmd.ResponseData[j] << 16;

            j += 3; // count the protocol byte now
            // The protocol version follows the multiplier at 16 + 2n, which is byte 30 when n = 7.
            j = 16 + m_NumberOfChannels*2;
            protocol = cmd.ResponseData[j++];

            // then sizeof(BillInfo) for each (ivnclude end bit)
            j = 17 + m_NumberOfChannels*2;
            var endj = 17 + m_NumberOfChannels*5;
            var i = 0;
            var currencies = new byte[3*m_NumberOfChannels];
            while (j < endj)
            {
                currencies[i] = cmd.ResponseData[j++];
                currencies[i] = cmd.ResponseData[j++];
                currencies[i] = cmd.ResponseData[j++];
            }

            j = endj;

            //Now set the real Values of the notes, not the ones they send
            endj = 17 + m_NumberOfChannels*9;
            i = 0;
            var values = new int[m_NumberOfChannels];
            while (j < endj)
            {
                values[i] = CHelpers.ConvertBytesToInt32(cmd.ResponseData, j);
                j += 4;
            }

            // The table is rebuilt from scratch on every Identify, so indexes handed out earlier
            // refer to the new list.
            m_UnitDataList.Clear();

            // Adds n + 1 entries, indexes 0 through n, each enabled and in UAH, with denominations
            // from GetCurrencyValue. Index 0 gets 0, so a channel number from a poll event works
            // directly as an index. For example, channel 3 is entry 3 with denomination 50.
            for (byte x = 0; x <= m_NumberOfChannels; x++)
            {
                m_UnitDataList.Add(new BillInfo
                {
                    BEnabled = true,
                    ValidatorCurrency = ValidatorCurrency.UAH,
                    UlDenomination = (ulong) GetCurrencyValue(x)
                });
            }
            // The serial number is refreshed on every successful identify; its result is only
            // stored and never checked.
            GetSerialNumber();
            return true;
        }

        /// <summary>
        /// Получить серийный номер устройства
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumber()
        {
            // Sends 0x0C and decodes every reply byte after the response code through
            // ConvertHexByteArrayToInt. A -1 from that helper is stored as empty text. The
            // response code itself is not checked, and a failed send returns empty text without
            // changing SerialNum.
            cmd.CommandData[0] = 0xC;
            cmd.CommandDataLength = 1;

            if (!SendCommand(cmd)) return string.Empty;

            var sn = CHelpers.ConvertHexByteArrayToInt(cmd.ResponseData, 1,
                cmd.ResponseDataLength - 1);

            SerialNum = sn != -1 ? sn.ToString() : string.Empty;

            return SerialNum;
        }

        /// <summary>
        /// Метод конверитурет валюту по переданному номеру
        /// </summary>
        /// <param name="curr">Номер валюты</param>
        /// <returns>Номинал</returns>
        private static int GetCurrencyValue(int curr)
        {
            // Maps a channel index to a whole-unit denomination. Indexes 1..7 give 10, 20, 50,
            // 100, 200, 500 and 1000, and 8..10 repeat 200, 500 and 1000. Zero and any other index
            // give 0, which is why entry 0 of the bill table has denomination 0.
            switch (curr)
            {
                case 1:
                    return 10;
                case 2:
                    return 20;
                case 3:
                    return 50;
                case 4:
                    return 100;
                case 5:
                    return 200;
                case 6:
                    return 500;
                case 7:
                    return 1000;
                case 8:
                    return 200;
                case 9:
                    return 500;
                case 10:
                    return 1000;
            }
            return 0;
        }

        /// <summary>
        /// Метод конверитурет валюту к формату устройства
        /// </summary>
        private static int GetCurrencyChannelValue(int denom)
        {
            // Turns a whole-unit denomination into a code from 1 to 10, or 0 when the denomination
            // is not one of the ten listed. This numbering is not the inverse of
            // GetCurrencyValue's, and every caller here only tests the result against 0.
            switch (denom)
            {
                case 1:
                    return 01;
                case 2:
                    return 02;
                case 5:
                    return 03;
                case 10:
                    return 04;
                case 20:
                    return 05;
                case 50:
                    return 06;
                case 100:
                    return 07;
                case 200:
                    return 08;
                case 500:
                    return 09;
                case 1000:
                    return 10;
            }
            return 0x00;
        }

        private static bool CheckGenericResponses(byte[] ResponseData)
        {
            // Returns true only for OK. Parameter out of range and any unlisted code return false.
            // Each listed error code throws STATUS_READ_ERROR, so callers that ignore the result
            // still stop on those errors.
            switch (ResponseData[0])
            {
                case CCommands.SSP_RESPONSE_OK: // all ok
                    return true;
                case CCommands.SSP_RESPONSE_PARAM_OUT_OF_RANGE: // param out of range
                    break;
                case CCommands.SSP_RESPONSE_CANT_PROCESS_COMMAND: // cant process
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_FAIL: // failed
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_KEY_NOT_SET: // key not set
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_SOFTWARE_ERROR: // software error
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_FAIL_KEY_NEGOTIATION: // key negotiation fail
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_UNKNOWN_COMMAND: // unknown command
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
                case CCommands.SSP_RESPONSE_WRONG_PARAMETERS: // wrong parameters
                    throw new ValidatorException(ValidatorStatusCode.STATUS_READ_ERROR);
            }
            return false;
        }

        private void PrintCommand(byte[] commandData)
        {
            // Formats the bytes as space-separated two-digit upper-case hex; for example, {0x0A,
            // 0xF0} becomes "0A F0".
            var hexString = string.Join(" ", commandData.Select(x => x.ToString("X2")).ToArray());
            if (_print != null) _print(hexString, true);
        }

        /// <summary>
        /// Отправка команды команды на устройство
        /// </summary>
        /// <param name="cmd">Команда</param>
        /// <returns>результат выполнения команды</returns>
        public bool SendCommand(SSP_COMMAND cmd)
        {
            // All device traffic passes through here. It logs non-poll commands and their replies,
            // records whether polling may continue, sends through SSPSendCommand and clears the
            // encryption flag. The cmd parameter hides the field of the same name, so a caller's
            // own command object, as in SetInhibits, is what gets sent.
            lock (locker)
            {
                Thread.Sleep(1);

                // poll commands are not printed
                var printCommand = NeedToSendPoll = cmd.CommandData[0] != CCommands.SSP_CMD_POLL;
                // Poll commands are the only ones kept out of the log; the poll thread sends one
                // about every 300 ms.
                if (printCommand)
                {
                    if (_print != null) _print("Send: ", true);
                    PrintCommand(cmd.CommandData.Take(cmd.CommandDataLength).ToArray());
                }

                // Only a hold command leaves NeedToSendPoll false. Any other command, polls
                // included, turns polling back on, and Poll checks this flag before it sends
                // anything.
                NeedToSendPoll = cmd.CommandData[0] != CCommands.SSP_CMD_HOLD;

                // On failure the flag is cleared and false is returned without logging a reply.
                // Each caller decides whether that throws or returns quietly.
                if (!eSSP.SSPSendCommand(cmd, info))
                {
                    cmd.EncryptionStatus = false;
                    return false;
                }

                if (printCommand)
                {
                    if (_print != null) _print("Response: ", true);
                    PrintCommand(cmd.ResponseData.Take(cmd.ResponseDataLength).ToArray());
                }

                // Cleared after every send. Each encrypted command therefore has to set
                // EncryptionStatus to true again just before calling this, as the payout methods
                // do.
                cmd.EncryptionStatus = false;
            }
            return true;
        }

        #endregion

        #region Общие функции

        /// <summary>
        /// Acts only when the port is closed. Detect throws STATUS_NOT_FOUND when no device
        /// answers, and in that case no poll thread is started.
        /// </summary>
        public override void Open()
        {
            if (!IsOpen)
            {
                // A poll thread whose port the reconnect logic closed is stopped first.
                if (m_PollThread != null) Dispose();
                Detect();

                // Starts one background thread per open. Dispose stops it by setting m_ExitEvent
                // and joining it.
                m_PollThread = new Thread(PollThreadProc) {Name = "NVValidator"};
                m_PollThread.SetApartmentState(ApartmentState.STA);
                m_PollThread.Start();
            }
        }

        /// <summary>
        /// Поддержка указанной купюры
        /// </summary>
        public override bool IsBillSupported(int index)
        {
            // With the table Identify builds, indexes 0 to n count as supported, including entry 0
            // whose denomination is 0.
            return index < m_UnitDataList.Count;
        }

        /// <summary>
        /// Получить параметры купюры по номеру
        /// </summary>
        public override BillInfo GetBillInfo(int index)
        {
            // Returns null for an index past the end. PollThreadProc relies on that to turn an
            // unknown stacking channel into BillReturned.
            return index >= m_UnitDataList.Count ? null : m_UnitDataList[index];
        }

        /// <summary>
        /// Получить параметры купюры по номиналу
        /// </summary>
        public override BillInfo GetBillInfo(ulong ulDenom, ValidatorCurrency validatorCurrency)
        {
            // Zero gives a new empty BillInfo instead of null. Any other value gives the first
            // entry with that denomination, or null. The currency argument is not read, and every
            // entry in the table is UAH.
            return ulDenom >= 1
                ? m_UnitDataList.FirstOrDefault(d => d.UlDenomination == ulDenom)
                : new BillInfo();
        }

        public override string GetRejectCodeDescr(ValidatorRejectCode code)
        {
            // Returns the enum member name; a code with no named member comes back as its number.
            return code.ToString();
        }

        public override string GetFailureCodeDescr(ValidatorFailureCode code)
        {
            return code.ToString();
        }

        public override int GetBillIndex(ulong ulDenom, ValidatorCurrency validatorCurrency)
        {
            // Returns -1 for zero or for a denomination not in the table. For example, 50 gives
            // index 3, the entry built from channel 3.
            return ulDenom >= 1
                ? m_UnitDataList.FindIndex(o => o.UlDenomination == ulDenom)
                : -1;
        }

        public override ValidatorCurrency GetCurrency(char[] countryCode)
        {
            // Always returns UAH; the country code is not read.
            return ValidatorCurrency.UAH;
        }

        /// <summary>
        /// Запуск одного цикла проверки состояния устройства и вызов событий в случае необходимости
        /// </summary>
        /// <param name="validatorState">Состояние устройства</param>
        /// <param name="data">Дополнительная информация о состоянии</param>
        /// <exception cref="ValidatorException">Ошибка выполнения команды Poll (STATUS_ERROR)</exception>
        public override void Poll(ref ValidatorState validatorState, ref object data)
        {
            // Sends one poll and maps an event in the reply to a state and its data. It starts
            // from the cached CurrentState, so the caller gets the cached state back when polling
            // is paused or the reply has no events. A failed send throws STATUS_ERROR, which
            // PollThreadProc counts toward a reconnect.
            lock (locker)
            {
                validatorState = CurrentState;
                // Polling is paused by a hold command or an escrow event. Nothing is sent until
                // NeedToSendPoll is set again.
                if (!NeedToSendPoll)
                {
                    return;
                }

                cmd.CommandData[0] = CCommands.SSP_CMD_POLL;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd))
                {
                    throw new ValidatorException(ValidatorStatusCode.STATUS_ERROR);
                }

                // firstly check if there are any events to report from a poll
                for (byte i = 1; i < cmd.ResponseDataLength; i++)
                {
                    int value;
                    // The scan starts at byte 1, after the response code. Every case except 0xEB
                    // returns, so normally only the first event is reported. 0xEB breaks instead,
                    // and the loop continues at its own channel byte: for a reply of OK, 0xEB,
                    // 0x03, the state becomes BillStacked with data 3, then byte 0x03 hits default
                    // and returns.
                    switch (cmd.ResponseData[i])
                    {
                        // Mapped to Initialize, which makes the poll thread raise OnInitializing;
                        // this class's override sends the inhibits again.
                        case 0xF1:
                            validatorState = ValidatorState.Initialize;
                            return;

                        case 0xEF: // note in validator
                            // A non-zero channel is a note held in escrow. Its channel number
                            // becomes data, and polling pauses until the poll thread's countdown
                            // runs out or a stack or return command resumes it. Channel 0 is
                            // reported as Accepting.
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = cmd.ResponseData[i + 1];
                                NeedToSendPoll = false;
                                validatorState = ValidatorState.Escrow;
                                return;
                            }
                            i++;
                            validatorState = ValidatorState.Accepting;
                            return;

                        case 0xEE: // generally not used, read used instead
                            // Here data is a 4-byte value starting at byte i + 1 instead of a
                            // channel number.
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 1);
                                validatorState = ValidatorState.BillStacked;
                            }
                            return;

                        case 0xED:
                            // A non-zero channel means the note is being given back. Channel 0
                            // means it was rejected, and QueryRejection supplies the reason code
                            // as data.
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = cmd.ResponseData[i + 1];
                                validatorState = ValidatorState.Returning;
                            }
                            else
                            {
                                data = QueryRejection();
                                validatorState = ValidatorState.Rejecting;
                            }
                            return;

                        case 0xEC:
                            validatorState = ValidatorState.BillReturned;
                            return;

                        case 0xCC:
                            // The channel number becomes data. PollThreadProc looks it up and
                            // raises BillReturned instead of Stacking when the table has no such
                            // index.
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = cmd.ResponseData[i + 1];
                                validatorState = ValidatorState.Stacking;
                            }
                            return;

                        case 0xEB:
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = cmd.ResponseData[i + 1];
                                validatorState = ValidatorState.BillStacked;
                            }
                            break;

                        case 0xEA:
                            validatorState = ValidatorState.BillJammed;
                            return;

                        case 0xE9:
                            validatorState = ValidatorState.ValidatorJammed;
                            return;

                        case 0xE8:
                            validatorState = ValidatorState.Disabled;
                            return;

                        case 0xE6:
                            validatorState = ValidatorState.Cheated;
                            i++; // count length byte!!
                            return;

                        case 0xE7:
                            validatorState = ValidatorState.CassetteFull;
                            return;

                        // The byte after the event becomes data, and the state is reported as
                        // Returning.
                        case 0xE1:
                            data = cmd.ResponseData[i + 1];
                            validatorState = ValidatorState.Returning;
                            i++;
                            return;

                        case 0xE2:
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                data = cmd.ResponseData[i + 1];
                                validatorState = ValidatorState.BillStacked;
                            }
                            return;

                        case 0xE3:
                            validatorState = ValidatorState.CassetteRemoved;
                            return;

                        case 0xE4:
                            validatorState = ValidatorState.Disabled;
                            return;

                        case 0xDA:
                            // Dispense-type events carry value and currency records that
                            // GetDispensingDenom decodes. Only the UAH value is reported, in whole
                            // units. Without a UAH record, the cached state is returned unchanged.
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Dispensing;
                                return;
                            }
                            return;

                        case 0xD2:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Dispensed;
                                return;
                            }
                            return;

                        case 0xD7:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Floating;
                                return;
                            }
                            return;

                        case 0xD8:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Floated;
                                return;
                            }
                            return;

                        case 0xD5:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.HopperJammed;
                                return;
                            }
                            return;

                        case 0xD6:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Halted;
                                return;
                            }
                            return;

                        case 0xD9:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.Timeout;
                                return;
                            }
                            return;

                        case 0xDC:
                            // The incomplete-payout records become a list passed as data; an empty
                            // list leaves the cached state.
                            var incompletesPayout = GetIncomplete(cmd);

                            if (incompletesPayout.Any())
                            {
                                data = incompletesPayout;
                                validatorState = ValidatorState.IncompletePayout;
                                return;
                            }
                            return;

                        case 0xDD:
                            var incompletesFloat = GetIncomplete(cmd);

                            if (incompletesFloat.Any())
                            {
                                data = incompletesFloat;
                                validatorState = ValidatorState.IncompleteFloat;
                                return;
                            }
                            return;

                        case 0xC2:
                            validatorState = ValidatorState.Emptying;
                            return;

                        case 0xC3:
                            validatorState = ValidatorState.Emptied;
                            return;

                        case 0xB3:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.SmartEmptying;
                                return;
                            }
                            return;

                        case 0xB4:
                            if (GetDispensingDenom(cmd).TryGetValue(ValidatorCurrency.UAH.ToString(), out value))
                            {
                                data = value;
                                validatorState = ValidatorState.SmartEmptied;
                                return;
                            }
                            return;

                        case 0xDB:
                            data = cmd.ResponseData[i + 1];
                            validatorState = ValidatorState.SmartEmptied;
                            return;

                        case 0xE0:
                            validatorState = ValidatorState.NotePathOpen;
                            return;

                        case 0x83:
                            data = cmd.ResponseData[i + 1];
                            validatorState = ValidatorState.Failure;
                            return;

                        case 0xCE:
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                // The raw 4-byte value at i + 1 and the three ASCII currency
                                // letters at i + 5 become the event args. Enum.Parse throws for
                                // text that is not a ValidatorCurrency name, and that exception
                                // leaves Poll and is counted as a failed poll.
                                var noteHeldDenomination = (ulong) CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 1);
                                var noteHeldCountry =
                                    (ValidatorCurrency) Enum.Parse(typeof(ValidatorCurrency),
                                        CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, i + 5, 3));
                                data = new NoteHeldInBezelEventArgs(noteHeldDenomination, noteHeldCountry);
                                validatorState = ValidatorState.NoteHeldInBezel;
                            }
                            return;

                        case 0xC9:
                            if (cmd.ResponseData[i + 1] > 0)
                            {
                                // The value is in hundredths, so 2000 becomes 20, and it is
                                // reported as a stacked amount. The currency text still has to
                                // parse, or the whole poll fails.
                                var insertedAmount = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 1)/100;
                                var country =
                                    (ValidatorCurrency) Enum.Parse(typeof(ValidatorCurrency),
                                        CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, i + 5, 3));
                                data = insertedAmount;
                                validatorState = ValidatorState.BillStacked;
                            }
                            return;

                        default:
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Конвертация параметров запроса о текущих выдачах в список
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>Список моделей параметров выдач</returns>
        private Dictionary<string, int> GetDispensingDenom(SSP_COMMAND cmd)
        {
            // Reads a record count from byte 2, then 7-byte records from byte 3: a 4-byte value in
            // hundredths followed by three ASCII currency letters. The offsets are fixed, so this
            // decodes an event at byte 1 of the reply. The bound count × 7 covers every record
            // because the first one starts at 3; with 2 records, i runs 3 and 10, both under 14. A
            // repeated currency keeps its first value.
            var valuesByCurrency = new Dictionary<string, int>();

            var fullLen = cmd.ResponseData[2]*7;

            for (var i = 3; i < fullLen; i += 7)
            {
                // Integer division turns hundredths into whole units and drops the rest; 2000
                // becomes 20 and 1050 becomes 10.
                var value = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i)/100;
                var currency = CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, i + 4, 3);

                if (valuesByCurrency.ContainsKey(currency)) continue;
                valuesByCurrency.Add(currency, value);
            }

            return valuesByCurrency;
        }

        /// <summary>
        /// Конвертация параметров запроса о текущих выдачах в список
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>Список моделей параметров выдач</returns>
        private List<IncompletePayout> GetIncomplete(SSP_COMMAND cmd)
        {
            // Uses the same scheme with 11-byte records: the dispensed and requested values in
            // hundredths, then the currency letters. With 2 records, i runs 3 and 14, both under
            // 22. Enum.Parse throws for an unknown currency code, which fails the whole poll.
            var incompleteList = new List<IncompletePayout>();

            var fullLen = cmd.ResponseData[2]*11;

            for (var i = 3; i < fullLen; i += 11)
            {
                incompleteList.Add(new IncompletePayout
                {
                    ValueDispensed = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i)/100,
                    ValueRequested = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 4)/100,
                    Currency =
                        (ValidatorCurrency) Enum.Parse(typeof(ValidatorCurrency),
                            CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, i + 8, 3))
                });
            }

            return incompleteList;
        }

        /// <summary>
        /// Выполнение общих команд для запуска устройства
        /// </summary>
        private void Setup()
        {
            // Set the protocol version to use the highprotocol event testing
            // first find the maximum protocol version
            var maxPVersion = FindMaxProtocolVersion();

            // Setup order: the highest accepted protocol version, the channel table through
            // Identify, inhibits, display on, and finally a bezel colour of red 0, green 255, blue
            // 0 without the set flag. Exceptions from any step propagate to the caller, and
            // Identify's result is not checked here.
            if (maxPVersion >= 6)
            {
                // ok can use the new protocol
                SetProtocolVersion(maxPVersion);
            }

            // set the current channel data
            Identify();

            SetInhibits();
            DisplayOn();
            ConfigureBezel(0x00, 0xff, 0x00, false);
        }

        /// <summary>
        /// Подбор доступного протокола
        /// </summary>
        /// <returns></returns>
        private byte FindMaxProtocolVersion()
        {
            // Tries versions upward from 6 until the device refuses one, which shows up as an
            // exception from SetProtocolVersion, and returns the last accepted version. For
            // example, if 6, 7 and 8 are accepted and 9 is refused, the result is 8. If 6 itself
            // is refused, the result is 6. If every version up to 12 is accepted, the loop stops
            // with 6, and Setup then sets version 6.
            byte version = 6;
            byte result;

            while (true)
            {
                try
                {
                    SetProtocolVersion(version);
                    if (cmd.ResponseData[0] == CCommands.SSP_RESPONSE_FAIL)
                    {
                        result = --version;
                        break;
                    }

                    if (++version > 12)
                    {
                        result = 6;
                        break;
                    }
                }
                catch
                {
                    if (version > 6) version--;
                    result = version;
                    break;
                }
            }

            return result;
        }

        public override void Detect()
        {
            // Closes any open port, then either scans all free ports or opens the configured one,
            // and leaves the port open only when a device answered. It throws STATUS_NOT_FOUND
            // when no port ends up open.
            lock (m_ComPort)
            {
                ClosePort();

                if (PortName.Equals("-1") || string.IsNullOrEmpty(PortName))
                {
                    // The scan path is used when no port has been configured or detected yet.
                    var portNames = SerialPortManager.AvaliablePorts;

                    foreach (var comName in portNames)
                    {
                        // A port that ReservePort refuses is skipped. Every later failure on a
                        // reserved port releases it again.
                        if (!SerialPortManager.ReservePort(comName))
                        {
                            continue;
                        }

                        try
                        {
                            OpenComPort(comName, BoundRate);
                            cmd.ComPort = comName;
                            // Waits one second after opening, before the key exchange starts.
                            Thread.Sleep(1000);

                            // On the scan path only key negotiation decides acceptance, and Setup
                            // then runs Identify. The scan stops at the first port that passes and
                            // keeps its name in m_PortName.
                            if (NegotiateKeys())
                            {
                                Setup();
                                m_PortName = comName;
                                break;
                            }

                            ClosePort();
                            SerialPortManager.ReleasePort(comName);
                        }
                        catch
                        {
                            // Any exception from opening, negotiating or Setup closes and releases
                            // that port and moves on to the next one.
                            ClosePort();
                            SerialPortManager.ReleasePort(comName);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // The configured port is opened whether or not the reservation succeeds.
                        // Here Identify also has to pass, meaning device type 0x06, before Setup
                        // runs, and Setup calls Identify again.
                        SerialPortManager.ReservePort(PortName);
                        OpenComPort(PortName, BoundRate);

                        cmd.ComPort = PortName;
                        Thread.Sleep(1000);

                        if (NegotiateKeys() && Identify())
                        {
                            Setup();
                        }
                        else
                        {
                            ClosePort();
                            SerialPortManager.ReleasePort(PortName);
                        }
                    }
                    catch
                    {
                        ClosePort();
                        SerialPortManager.ReleasePort(PortName);
                    }
                }

                if (!IsOpen)
                {
                    throw new ValidatorException(ValidatorStatusCode.STATUS_NOT_FOUND);
                }
            }
        }

        public bool OpenComPort(string portName, int boundRate)
        {
            // Always closes the current port first. OpenSSPComPort stores the new port object in
            // m_ComPort through its out parameter, and its result is returned unchanged.
            lock (m_ComPort)
            {
                ClosePort();

                return eSSP.OpenSSPComPort(portName, boundRate, out m_ComPort);
            }
        }

        public override void Dispose()
        {
            // Stops the poll thread, releases the port, and rebuilds every protocol object with
            // the constructor's defaults. Keys and the channel table are gone afterwards, so Open
            // has to detect and negotiate again. _print and the port name are kept.
            if (m_PollThread != null)
            {
                // stop the polling thread
                m_ExitEvent.Set();
                // Join waits until PollThreadProc sees the event, which it checks between
                // iterations every 300 ms. The event is then reset so that a later Open can start
                // a new thread.
                m_PollThread.Join();
                m_ExitEvent.Reset();
            }

            ClosePort();
            // Releases whatever PortName reports at this point, which after ClosePort is the
            // configured or detected m_PortName.
            SerialPortManager.ReleasePort(PortName);

            eSSP = new SSPComms();
            keys = new SSP_KEYS();
            sspKey = new SSP_FULL_KEY();
            info = new SSP_COMMAND_INFO();

            BoundRate = 9600;
            cmd = new SSP_COMMAND {BaudRate = BoundRate, EncryptionStatus = false};
            m_NumberOfChannels = 0;
            m_ValueMultiplier = 1;
            m_UnitType = (char) 0xFF;
            m_UnitDataList = new List<BillInfo>();
            m_CallEventsAsync = true;
            m_PollThread = null;
        }

        /// <summary>
        /// Обработчик события инициализации устройства
        /// </summary>
        public override void OnInitializing()
        {
            // Runs when the poll thread sees the device reinitialize (0xF1), and sends the
            // inhibits again before the base handler runs. When events are posted asynchronously,
            // this runs on the posting context rather than the poll thread, and SetInhibits has to
            // wait for locker.
            SetInhibits();

            base.OnInitializing();
        }

        /// <summary>
        /// Инициализация таблицы купюр
        /// </summary>
        public override void InitializeBillTable()
        {
        }

        /// <summary>
        /// Обновление таблицы купюр
        /// </summary>
        public override void UpdateBillTable()
        {
        }

        #endregion

        #region Функции устройства

        /// <summary>
        /// Запросить номер версии таблицы купюр
        /// </summary>
        /// <returns>Номер версии таблицы купюр в текущей прошивке устройства</returns>
        public override string GetDatasetVersion()
        {
            // Decodes every reply byte after the response code as ASCII. It returns empty text
            // when the send fails or the reply is not OK.
            lock (locker)
            {
                cmd.CommandData[0] = CCommands.SSP_CMD_GET_DATASET_VERSION;
                cmd.CommandDataLength = 1;

                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData))
                {
                    return string.Empty;
                }
                return CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, 1, cmd.ResponseDataLength - 1);
            }
        }

        /// <summary>
        /// Разблокировать выдачу (работа с NV200)
        /// </summary>
        public override bool EnablePayout()
        {
            lock (locker)
            {
                // Sent encrypted. The result is CheckGenericResponses's: false for a failed send,
                // parameter out of range or an unlisted code, and an exception for the listed
                // error codes.
                cmd.CommandData[0] = CCommands.SSP_CMD_ENABLE_PAYOUT_DEVICE;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd))
                {
                    return false;
                }

                return CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Заблокировать выдачу (работа с NV200)
        /// </summary>
        public override bool DisablePayout()
        {
            lock (locker)
            {
                // Same pattern as EnablePayout, with the disable-payout command.
                cmd.CommandData[0] = CCommands.SSP_CMD_DISABLE_PAYOUT_DEVICE;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd))
                {
                    return false;
                }

                return CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Включить led-подсветку (работа с NV200)
        /// </summary>
        public override void DisplayOn()
        {
            lock (locker)
            {
                cmd.CommandData[0] = CCommands.SSP_CMD_DISPLAY_ON;
                cmd.CommandDataLength = 1;
                // Neither a failed send nor a false check changes anything; both just return.
                // Listed error codes still throw from CheckGenericResponses.
                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Выключить led-подсветку (работа с NV200)
        /// </summary>
        public override void DisplayOff()
        {
            lock (locker)
            {
                cmd.CommandData[0] = CCommands.SSP_CMD_DISPLAY_OFF;
                cmd.CommandDataLength = 1;
                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Настройка подсветки боковой панели (NV200)
        /// </summary>
        public override void ConfigureBezel(byte red, byte green, byte blue, bool set = false)
        {
            lock (locker)
            {
                // Data bytes 1..3 are the red, green and blue levels, and byte 4 is 1 when set is
                // true, otherwise 0. The reply is not checked, and a failed send returns quietly.
                cmd.CommandData[0] = CCommands.SSP_CMD_CONFIGURE_BEZEL;
                cmd.CommandData[1] = red;
                cmd.CommandData[2] = green;
                cmd.CommandData[3] = blue;
                cmd.CommandData[4] = (byte) (set ? 0x01 : 0x00);
                cmd.CommandDataLength = 5;

                if (!SendCommand(cmd)) return;
            }
        }

        /// <summary>
        /// Запросить количество купюр в кассете выбранного номинала (NV200)
        /// </summary>
        public override int GetNoteAmount(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                // Rejects any denomination outside the ten known ones before sending. The request
                // carries the value in hundredths in bytes 1..4, so denom 20 goes out as 2000, and
                // the currency code in bytes 5..7. Only reply byte 1 is returned, and 0 is also
                // returned for an unsupported denomination or any failure.
                var iCurrValue = GetCurrencyChannelValue(denom);
                if (iCurrValue == 0) return 0;

                cmd.CommandData[0] = CCommands.SSP_CMD_GET_NOTE_AMOUNT;
                var amountBytes = CHelpers.ConvertIntToBytes(denom*100);
                Array.Copy(amountBytes, 0, cmd.CommandData, 1, amountBytes.Length);
                var currenceBytes = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                Array.Copy(currenceBytes, 0, cmd.CommandData, 5, currenceBytes.Length);
                cmd.CommandDataLength = 8;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData)) return 0;

                return cmd.ResponseData[1];
            }
        }

        /// <summary>
        /// Установить/извлечь режим маршрутизации купюры выбранного номинала (NV200)
        /// </summary>
        public override void SetRouting(int denom, bool set, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                var currValue = GetCurrencyChannelValue(denom);
                if (currValue == 0) return;

                cmd.CommandData[0] = CCommands.SSP_CMD_SET_DENOMINATION_ROUTE;
                // set true writes route 0x00 (payout, going by GetRouting) and false writes 0x01
                // (cashbox). Layout: route byte at 1, value in hundredths at 2..5, currency at
                // 6..8, length 9. A failed send throws STATUS_ERROR, and an unsupported
                // denomination returns without sending.
                cmd.CommandData[1] = set ? (byte) 0x00 : (byte) 0x01;

                var bytesDenom = CHelpers.ConvertIntToBytes(denom*100);
                Array.Copy(bytesDenom, 0, cmd.CommandData, 2, bytesDenom.Length);
                var bytesCurrency = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                Array.Copy(bytesCurrency, 0, cmd.CommandData, 6, bytesCurrency.Length);

                cmd.CommandDataLength = 9;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd)) throw new ValidatorException(ValidatorStatusCode.STATUS_ERROR);
                // check all good, then exit
                CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Узнать установлен он режим рециркуляции профиля или купюра сразу идет на выдачу (NV200)
        /// </summary>
        public override bool GetRouting(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                // Asks for the route of one denomination, with the value at 1..4 and the currency
                // at 5..7, and returns true when it goes to payout. False also covers unsupported
                // denominations and failed or non-OK replies.
                var currValue = GetCurrencyChannelValue(denom);
                if (currValue == 0) return false;

                cmd.CommandData[0] = CCommands.SSP_CMD_GET_DENOMINATION_ROUTE;

                var bytesDenom = CHelpers.ConvertIntToBytes(denom*100);
                Array.Copy(bytesDenom, 0, cmd.CommandData, 1, bytesDenom.Length);
                var bytesCurrency = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                Array.Copy(bytesCurrency, 0, cmd.CommandData, 5, bytesCurrency.Length);

                cmd.CommandDataLength = 8;

                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData)) return false;

                // 0x00 = payout, 0x01 = cashbox
                return cmd.ResponseData[1] == 0x00;
            }
        }

        /// <summary>
        /// Указать сумму для выдачи (авто разделение по наличию)
        /// </summary>
        /// <param name="sum">Сумма для выдачи</param>
        /// <param name="isRealPay">Фактическая выдача ил просто проверка на возможность выданть</param>
        /// <param name="currency"></param>
        public override bool PayoutAmount(int sum, out PayoutAmountErrorCode errorCode, bool isRealPay = false,
            ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                // Layout: value in hundredths at 1..4 (sum 70 sends 7000), currency at 5..7, and
                // an option byte at 8, which is 0x58 for a real payout and 0x19 to only test
                // whether the amount can be paid. On "cannot process", byte 1 becomes errorCode
                // and the method returns false. Any other reply goes through
                // CheckGenericResponses, whose result is not used, so the method returns true
                // unless that check throws.
                errorCode = PayoutAmountErrorCode.NoError;
                cmd.CommandData[0] = CCommands.SSP_CMD_PAYOUT_AMOUNT;
                var amountBytes = CHelpers.ConvertIntToBytes(sum*100);
                Array.Copy(amountBytes, 0, cmd.CommandData, 1, amountBytes.Length);
                var testBytes = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                Array.Copy(testBytes, 0, cmd.CommandData, 5, testBytes.Length);
                cmd.CommandData[8] = isRealPay ? (byte) 0x58 : (byte) 0x19;
                cmd.CommandDataLength = 9;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd)) return false;

                if (cmd.ResponseData[0] == CCommands.SSP_RESPONSE_CANT_PROCESS_COMMAND)
                {
                    errorCode = (PayoutAmountErrorCode) cmd.ResponseData[1];
                    return false;
                }

                CheckGenericResponses(cmd.ResponseData);
                return true;
            }
        }

        /// <summary>
        /// Указать, по сколько каких купюр выдавать (NV200)
        /// </summary>
        /// <param name="denominations">{1, 1}, {2, 3} => 1x10 + 3x20 = 70</param>
        /// <param name="isRealPay">Фактическая выдача ил просто проверка на возможность выданть</param>
        /// <param name="currency"></param>
        public override bool PayoutByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode,
            bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                var i = 0;
                errorCode = PayoutAmountErrorCode.NoError;

                //Model exclude unsupported denominations
                var newDict = denominations.Where(x => GetCurrencyChannelValue(x.Key) != 0).ToList();

                // Entries whose key is not a known denomination were dropped without notice. If
                // more than 20 remain, this throws ArgumentException before anything is sent.
                if (newDict == null || newDict.Count > 20) throw new ArgumentException();

                //Payout command data here <Switch cassettes amount>|<Quantaty payouts>|<Pair Quantity/Denimination>|<Option bytes>
                cmd.CommandData[0] = 0x46;
                // Payload: the entry count, then 9 bytes per entry (2-byte quantity, 4-byte value
                // in hundredths, 3 currency letters), then the option byte. For example, {10: 1,
                // 20: 3}, that is 1×10 + 3×20 = 70, puts the entries at 2..10 and 11..19 and the
                // option at 20, giving length 21. Twenty entries reach 183 bytes.
                cmd.CommandData[1] = (byte) newDict.Count;
                i = 2;
                foreach (var item in newDict)
                {
                    var quantity = CHelpers.ConvertIntToBytes(item.Value).Take(2).ToArray();
                    Array.Copy(quantity, 0, cmd.CommandData, i, 2);
                    i += 2;
                    var denom = CHelpers.ConvertIntToBytes(item.Key*100);
                    Array.Copy(denom, 0, cmd.CommandData, i, denom.Length);
                    i += denom.Length;
                    var curBytes = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                    Array.Copy(curBytes, 0, cmd.CommandData, i, curBytes.Length);
                    i += curBytes.Length;
                }

                // The option byte sits right after the last entry, at 2 + 9 × count.
                cmd.CommandData[i] = isRealPay ? (byte) 0x58 : (byte) 0x19;
                // The length is one past the option byte.
                cmd.CommandDataLength = (byte) (i + 1);
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd)) return false;

                // Same reply handling as PayoutAmount.
                if (cmd.ResponseData[0] == CCommands.SSP_RESPONSE_CANT_PROCESS_COMMAND)
                {
                    errorCode = (PayoutAmountErrorCode) cmd.ResponseData[1];
                    return false;
                }

                CheckGenericResponses(cmd.ResponseData);
                return true;
            }
        }

        /// <summary>
        /// Выдать сумму (не меньше минимального номинала!)
        /// (считать накопленное количество нельзя)
        /// </summary>
        /// <param name="sum">сумма для выдачи</param>
        /// <param name="minPayout">минимальный номинал</param>
        /// <param name="isRealPay">Фактическая выдача ил просто проверка на возможность выданть</param>
        /// <param name="currency"></param>
        public override bool FloatAmount(int sum, int minPayout, out PayoutAmountErrorCode errorCode,
            bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                errorCode = PayoutAmountErrorCode.NoError;
                // Layout: minimum payout value at 1..4 and amount at 5..8, both in hundredths,
                // currency at 9..11 and option at 12, giving length 13. For example, sum 100 with
                // minPayout 10 sends 10000 and 1000. Replies are handled as in PayoutAmount.
                cmd.CommandData[0] = CCommands.SSP_CMD_FLOAT_AMOUNT;
                var minPDenomBytes = CHelpers.ConvertIntToBytes(minPayout*100);
                Array.Copy(minPDenomBytes, 0, cmd.CommandData, 1, minPDenomBytes.Length);
                var amountBytes = CHelpers.ConvertIntToBytes(sum*100);
                Array.Copy(amountBytes, 0, cmd.CommandData, 5, amountBytes.Length);
                var curBytes = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                Array.Copy(curBytes, 0, cmd.CommandData, 9, curBytes.Length);
                cmd.CommandData[12] = isRealPay ? (byte) 0x58 : (byte) 0x19;
                cmd.CommandDataLength = 13;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd)) return false;

                if (cmd.ResponseData[0] == CCommands.SSP_RESPONSE_CANT_PROCESS_COMMAND)
                {
                    errorCode = (PayoutAmountErrorCode) cmd.ResponseData[1];
                    return false;
                }

                CheckGenericResponses(cmd.ResponseData);
                return true;
            }
        }

        /// <summary>
        /// Выдачи баллом заданного количества купюр каждого номинала, минимальный номинал не указывается
        /// (не меняется накопленное количество на счетчике минимального номинала)
        /// </summary>
        /// <param name="denominations"> {1, 1}, {2, 3} => 1x10 + 3x20 = 70</param>
        /// <param name="isRealPay">Фактическая выдача ил просто проверка на возможность выданть</param>
        /// <param name="currency"></param>
        public override bool FloatByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode,
            bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            lock (locker)
            {
                var i = 0;
                errorCode = PayoutAmountErrorCode.NoError;

                //Model exclude unsupported denominations
                var newDict = denominations.Where(x => GetCurrencyChannelValue(x.Key) != 0).ToList();

                // Same filtering and 20-entry limit as PayoutByDenomination.
                if (newDict == null || newDict.Count > 20) throw new ArgumentException();

                //Float command data here <Switch cassettes amount>|<Quantaty payouts>|<Pair Quantity/Denimination>|<Option bytes>
                cmd.CommandData[0] = 0x44;
                // Same payload layout and reply handling as PayoutByDenomination, under command
                // byte 0x44. An empty selection still sends count 0 and the option byte, with
                // length 3.
                cmd.CommandData[1] = (byte) newDict.Count;
                i = 2;
                foreach (var item in newDict)
                {
                    var quantity = CHelpers.ConvertIntToBytes(item.Value).Take(2).ToArray();
                    Array.Copy(quantity, 0, cmd.CommandData, i, 2);
                    i += 2;
                    var denom = CHelpers.ConvertIntToBytes(item.Key*100);
                    Array.Copy(denom, 0, cmd.CommandData, i, denom.Length);
                    i += denom.Length;
                    var curBytes = CHelpers.ConvertAsciiStrToByteArray(currency.ToString());
                    Array.Copy(curBytes, 0, cmd.CommandData, i, curBytes.Length);
                    i += curBytes.Length;
                }

                cmd.CommandData[i] = isRealPay ? (byte) 0x58 : (byte) 0x19;
                cmd.CommandDataLength = (byte) (i + 1);
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd)) return false;

                if (cmd.ResponseData[0] == CCommands.SSP_RESPONSE_CANT_PROCESS_COMMAND)
                {
                    errorCode = (PayoutAmountErrorCode) cmd.ResponseData[1];
                    return false;
                }

                CheckGenericResponses(cmd.ResponseData);
                return true;
            }
        }

        /// <summary>
        /// Запросить список уровней купюр, сохраненных в подключенных кассетах (работа с NV200)
        /// </summary>
        /// <returns>{номинал, количество}</returns>
        public override Dictionary<int, int> GetAllLevelsNote()
        {
            lock (locker)
            {
                // Reply: a count at byte 1, then 9-byte records from byte 2, each with a 2-byte
                // note count, a 4-byte value in hundredths and three currency letters that are
                // skipped here. The bound count × 9 covers every record because the first one
                // starts at 2; with 2 records, i runs 2 and 11. Dictionary.Add throws if two
                // records give the same whole-unit denomination. A failed or non-OK reply returns
                // an empty dictionary.
                var result = new Dictionary<int, int>();

                cmd.CommandData[0] = CCommands.SSP_CMD_GET_ALL_LEVELS;
                cmd.CommandDataLength = 1;

                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData)) return result;

                var numberOfDenoms = cmd.ResponseData[1];

                for (var i = 2; i < numberOfDenoms*9; i += 9)
                {
                    var notesCount = CHelpers.ConvertBytesToInt16(cmd.ResponseData, i);
                    var denom = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 2)/100;
                    result.Add(denom, notesCount);
                }

                return result;
            }
        }

        /// <summary>
        /// Выгрузить кассету (NV200)
        /// </summary>
        public override bool EmptyAll()
        {
            lock (locker)
            {
                // Sent encrypted, with the result handled as in EnablePayout. Poll maps events
                // 0xC2 and 0xC3 to Emptying and Emptied.
                cmd.CommandData[0] = CCommands.SSP_CMD_EMPTY;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd))
                {
                    return false;
                }

                return CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Перевести выгрузку в SMART режим (осуществлять выгрзку всей кассеты до получения статуса "пуста" вместо выгрузки только по доступным данным)
        /// </summary>
        public override bool SmartEmpty()
        {
            lock (locker)
            {
                // Same encrypted send and result handling. Poll reports the UAH values of events
                // 0xB3 and 0xB4 as SmartEmptying and SmartEmptied.
                cmd.CommandData[0] = CCommands.SSP_CMD_SMART_EMPTY;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd))
                {
                    return false;
                }

                return CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Аварийное завершение процесса выдачи (NV200)
        /// </summary>
        public override bool HaltPayout()
        {
            lock (locker)
            {
                // Same encrypted send and result handling as EnablePayout, with the halt-payout
                // command.
                cmd.CommandData[0] = CCommands.SSP_CMD_HALT_PAYOUT;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd))
                {
                    return false;
                }

                return CheckGenericResponses(cmd.ResponseData);
            }
        }

        /// <summary>
        /// Проверить текущее состояние устройства (RUNNING \ JAM \ EMPTYING \ EMPTIED) (работа с NV200)
        /// </summary>
        public override List<BillsInfo> CashboxPayoutOperationData()
        {
            lock (locker)
            {
                // Uses the same 9-byte record layout as GetAllLevelsNote but keeps the currency
                // letters. Repeated denominations are allowed because results go into a list, and
                // a failed or non-OK reply returns an empty list.
                var denominations = new List<BillsInfo>();

                cmd.CommandData[0] = CCommands.SSP_CMD_CASHBOX_PAYOUT_OPERATION_DATA;
                cmd.CommandDataLength = 1;
                cmd.EncryptionStatus = true;

                if (!SendCommand(cmd) || !CheckGenericResponses(cmd.ResponseData)) return denominations;

                var numberOfDenoms = cmd.ResponseData[1];

                for (var i = 2; i < numberOfDenoms*9; i += 9)
                {
                    var notesCount = CHelpers.ConvertBytesToInt16(cmd.ResponseData, i);
                    var denom = CHelpers.ConvertBytesToInt32(cmd.ResponseData, i + 2)/100;
                    var currency = new Currency {CurrencyShortName = CHelpers.ConvertByteArrayToAsciiStr(cmd.ResponseData, i + 6, 3)};
                    denominations.Add(new BillsInfo {Denomination = denom, BillsCount = notesCount, Currency = currency});
                }

                return denominations;
            }
        }

        public override void Poll(ref ValidatorState validatorState, ref byte data)
        {
        }

        public override void Poll(ref ValidatorState validatorState, ref int data)
        {
        }

        #endregion

        #region Поток опроса

        /// <summary>
        /// Body of the poll thread that Open starts. Each iteration waits, polls under locker,
        /// reconnects after repeated failures, rewrites a few states, drops repeats, updates the
        /// cached state and raises at most one event for the new state.
        /// </summary>
        private void PollThreadProc()
        {
            var pollFailureCounter = 0;
            // billInfo keeps the bill looked up at Stacking, so a following BillStacked can still
            // name it when its own data finds no entry. It is cleared after BillStacked and
            // NoteHeldInBezel.
            var billInfo = new BillInfo();
            var validatorState = ValidatorState.Undefined;
            // MinValue lets the first reconnect happen at once.
            var lastConnectTime = DateTime.MinValue;
            object lastData = null;

            while (true)
            {
                // Waits 300 ms between polls and exits as soon as Dispose sets the event. The
                // wait runs outside locker, so commands from other threads get in between
                // iterations.
                if (m_ExitEvent.WaitOne(300, false)) // 300
                {
                    return;
                }

                lock (locker)
                {
                    var state = ValidatorState.Undefined;
                    object data = null;

                    try
                    {
                        // A failed poll leaves state as Undefined and data as null. No case below
                        // handles that state, but it still replaces the cached state, so
                        // CurrentState reads Undefined until a poll succeeds.
                        Poll(ref state, ref data);
                        pollFailureCounter = 0;
                    }
                    catch
                    {
                        pollFailureCounter++;
                    }

                    if (pollFailureCounter > 10)
                    {
                        try
                        {
                            // More than 10 consecutive failures trigger a reopen and Reset, at
                            // most once every two minutes. Inside that window, the iteration ends
                            // here without touching the state or raising events.
                            if (lastConnectTime.AddMinutes(2) >= DateTime.Now)
                            {
                                continue;
                            }

                            // Reset repeats the sync, key negotiation and Setup on the reopened
                            // port. Exceptions are swallowed so the thread keeps running, and the
                            // counter stays above 10, so the first failed poll two minutes after
                            // this try tries again.
                            lastConnectTime = DateTime.Now;
                            OpenComPort(PortName, BoundRate);
                            Reset();
                            pollFailureCounter = 0;
                        }
                        catch
                        {
                        }
                    }

                    // Counts down while the device sits in escrow or reports the same state again.
                    // At 0, polling is turned back on, which ends a pause started by an escrow
                    // event or HoldBill after about 100 × 300 ms ≈ 30 s.
                    if (state == ValidatorState.Escrow || state == validatorState)
                    {
                        IdlingTime--;
                        if (IdlingTime <= 0)
                        {
                            NeedToSendPoll = true;
                        }
                    }
                    // A Disabled event while the cache says Idling is treated as Idling, so the
                    // state stays Idling after Enable. A second consecutive BillReturned or
                    // BillStacked also becomes Idling, which raises OnIdling once the note is
                    // finished.
                    if ((CurrentState == ValidatorState.Idling && state == ValidatorState.Disabled) ||
                        (validatorState == state && (state == ValidatorState.BillReturned || state == ValidatorState.BillStacked)))
                    {
                        state = ValidatorState.Idling;
                    }

                    // Repeats are skipped: the same state with either no data or data equal to the
                    // previous data. Boxed bytes and ints compare by value, but lists such as
                    // incomplete-payout records compare by reference, so those fire again on every
                    // poll that reports them. When lastData is null, the new object makes any
                    // non-null data count as new.
                    if (state == validatorState && (data == null || (data != null && data.Equals(lastData ?? new object()))))
                    {
                        continue;
                    }

                    // A change is recorded before any event goes out, and the idling countdown
                    // restarts at 100.
                    validatorState = state;
                    lastData = data;
                    _mValidatorCurState = state;
                    IdlingTime = 100;

                    if (state == ValidatorState.Stacking)
                    {
                        // Poll's data for Stacking is a channel number. A channel beyond the table
                        // turns the raised event into BillReturned, while the cached state stays
                        // Stacking.
                        billInfo = GetBillInfo(Convert.ToInt32(data));

                        if (billInfo == null)
                        {
                            state = ValidatorState.BillReturned;
                        }
                    }

                    switch (state)
                    {
                        case ValidatorState.PowerUp:
                            var powerUpEvnetArgs = new PowerUpEventArgs(false, false);
                            // With m_CallEventsAsync set, which is the constructor's default,
                            // handlers are posted through m_AsyncOperation. Otherwise they run on
                            // this thread while locker is held.
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnPowerUpCallback, powerUpEvnetArgs);
                            else OnPowerUp(powerUpEvnetArgs);

                            break;

                        case ValidatorState.PowerUpWithBillInValidator:
                            var powerUpWithValidatorEvnetArgs = new PowerUpEventArgs(true, false);
                            if (m_CallEventsAsync)
                                m_AsyncOperation.Post(m_OnPowerUpCallback, powerUpWithValidatorEvnetArgs);
                            else OnPowerUp(powerUpWithValidatorEvnetArgs);

                            break;

                        case ValidatorState.PowerUpWithBillInStacker:
                            var powerUpWithStackerEvnetArgs = new PowerUpEventArgs(false, true);
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnPowerUpCallback, powerUpWithStackerEvnetArgs);
                            else OnPowerUp(powerUpWithStackerEvnetArgs);

                            break;

                        case ValidatorState.Initialize:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnInitializingCallback, null);
                            else OnInitializing();

                            break;

                        case ValidatorState.Idling:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnIdlingCallback, null);
                            else OnIdling();

                            break;

                        case ValidatorState.Accepting:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnAcceptingBillCallback, null);
                            else OnAcceptingBill();

                            break;

                        case ValidatorState.Stacking:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnStackingBillCallback, null);
                            else OnStackingBill();

                            break;

                        case ValidatorState.Returning:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnReturningBillCallback, null);
                            else OnReturningBill();

                            break;

                        case ValidatorState.Disabled:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnDisabledCallback, null);
                            else OnDisabled();

                            break;

                        case ValidatorState.Holding:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnHoldingBillCallback, null);
                            else OnHoldingBill();

                            break;

                        case ValidatorState.Busy:
                            // Data is multiplied by 100 for the event, turning whole units into
                            // hundredths.
                            var busyBillEvnetArgs = new BusyEventArgs((ulong) (Convert.ToInt32(data)*100));
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBusyCallback, busyBillEvnetArgs);
                            else OnBusy(busyBillEvnetArgs);

                            break;

                        case ValidatorState.Rejecting:
                            // Data here is the reason byte from QueryRejection, cast to
                            // ValidatorRejectCode. It is 0 when that query failed.
                            var rejectingBillEventArgs = new RejectingBillEventArgs((ValidatorRejectCode) Convert.ToInt32(data));
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnRejectingBillCallback, rejectingBillEventArgs);
                            else OnRejectingBill(rejectingBillEventArgs);

                            break;

                        case ValidatorState.CassetteFull:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnCassetteFullCallback, null);
                            else OnCassetteFull();

                            break;

                        case ValidatorState.CassetteRemoved:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnCassetteRemovedCallback, null);
                            else OnCassetteRemoved();

                            break;

                        case ValidatorState.ValidatorJammed:
                            var validatorJammedEventArgs = new BillJammedEventArgs(true, false);
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillJammedCallback, validatorJammedEventArgs);
                            else OnBillJammed(validatorJammedEventArgs);

                            break;

                        case ValidatorState.BillJammed:
                            var billJammedEventArgs = new BillJammedEventArgs(false, true);
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillJammedCallback, billJammedEventArgs);
                            else OnBillJammed(billJammedEventArgs);

                            break;

                        case ValidatorState.Cheated:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnCheatedCallback, null);
                            else OnCheated();

                            break;

                        case ValidatorState.Pause:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnPauseCallback, null);
                            else OnPause();

                            break;

                        case ValidatorState.Failure:
                            // Failure data is the byte after 0x83, cast to the failure code enum.
                            var failureEventArgs = new FailureEventArgs((ValidatorFailureCode) Convert.ToInt32(data));
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnFailureCallback, failureEventArgs);
                            else OnFailure(failureEventArgs);

                            break;

                        case ValidatorState.Escrow:
                            // Data is the escrow channel number; an unknown channel gives an empty
                            // BillInfo instead of null.
                            var escrowBillInfo = GetBillInfo(Convert.ToInt32(data)) ?? new BillInfo();
                            var escrowBillEvnetArgs = new EscrowBillEventArgs(escrowBillInfo.UlDenomination,
                                escrowBillInfo.ValidatorCurrency);
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnEscrowBillCallback, escrowBillEvnetArgs);
                            else OnEscrowBill(escrowBillEvnetArgs);

                            break;

                        case ValidatorState.BillStacked:
                            // Data is first tried as a table index (for 0xEB and 0xE2 it is a
                            // channel number), then the bill remembered at Stacking, then an empty
                            // BillInfo.
                            var stackedBillInfo = GetBillInfo(Convert.ToInt32(data)) ?? billInfo ?? new BillInfo();

                            var billStackedEventArgs = new BillStackedEventArgs(stackedBillInfo.UlDenomination,
                                stackedBillInfo.ValidatorCurrency, BillType.Paper, false);
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillStackedCallback, billStackedEventArgs);
                            else OnBillStacked(billStackedEventArgs);

                            // Cleared so that the next BillStacked without a matching index cannot
                            // reuse this bill.
                            billInfo = null;
                            break;

                        case ValidatorState.BillReturned:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillReturnedCallback, null);
                            else OnBillReturned();

                            break;

                        case ValidatorState.Dispensed:
                            // Data for the dispense-type states is a whole-unit UAH amount from
                            // GetDispensingDenom, carried as the denomination of a single-entry
                            // list.
                            var dispensedBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var dispensedEventArgs = new DispensingBillEventArgs(new List<BillInfo> {dispensedBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillDispensedCallback, dispensedEventArgs);
                            else OnBillDispensed(dispensedEventArgs);

                            break;

                        case ValidatorState.Dispensing:
                            var dispensingBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var dispensingEventArgs = new DispensingBillEventArgs(new List<BillInfo> {dispensingBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnBillDispensingCallback, dispensingEventArgs);
                            else OnBillDispensing(dispensingEventArgs);

                            break;

                        case ValidatorState.Floated:
                            var floatedBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var floatedEventArgs = new DispensingBillEventArgs(new List<BillInfo> {floatedBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnFloatedCallback, floatedEventArgs);
                            else OnFloated(floatedEventArgs);

                            break;

                        case ValidatorState.Floating:
                            var floatingBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var floatingEventArgs = new DispensingBillEventArgs(new List<BillInfo> {floatingBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnFloatingCallback, floatingEventArgs);
                            else OnFloating(floatingEventArgs);

                            break;

                        case ValidatorState.Emptying:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnEmptyingCallback, null);
                            else OnEmptying();

                            break;

                        case ValidatorState.Emptied:
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnEmptiedCallback, null);
                            else OnEmptied();

                            break;

                        case ValidatorState.SmartEmptying:
                            var smartEmptyingBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var smartEmptyingEventArgs = new DispensingBillEventArgs(new List<BillInfo> {smartEmptyingBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnSmartEmptyingCallback, smartEmptyingEventArgs);
                            else OnSmartEmptying(smartEmptyingEventArgs);
                            break;

                        case ValidatorState.SmartEmptied:
                            var smartEmptiedBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var smartEmptiedEventArgs = new DispensingBillEventArgs(new List<BillInfo> {smartEmptiedBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnSmartEmptiedCallback, smartEmptiedEventArgs);
                            else OnSmartEmptied(smartEmptiedEventArgs);

                            break;

                        case ValidatorState.HopperJammed:
                            var hopperJammedBillInfo = new BillInfo
                            {UlDenomination = Convert.ToUInt64(data), ValidatorCurrency = ValidatorCurrency.UAH};
                            var hopperJammedEventArgs = new DispensingBillEventArgs(new List<BillInfo> {hopperJammedBillInfo});
                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnHopperJammedCallback, hopperJammedEventArgs);
                            else OnHopperJammed(hopperJammedEventArgs);
                            break;

                        case ValidatorState.IncompletePayout:
                            // Data is the list that GetIncomplete built; the empty-list fallback
                            // covers any other data type.
                            var incompletesPayout = data as List<IncompletePayout> ?? new List<IncompletePayout>();
                            var incompletePayoutEventArgs = new IncompleteEventArgs
                            {
                                Incompletes = incompletesPayout
                            };

                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnIncompletePayoutCallback, incompletePayoutEventArgs);
                            else OnIncompletePayout(incompletePayoutEventArgs);
                            break;

                        case ValidatorState.IncompleteFloat:
                            var incompletesFloat = data as List<IncompletePayout> ?? new List<IncompletePayout>();
                            var incompleteFloatEventArgs = new IncompleteEventArgs
                            {
                                Incompletes = incompletesFloat
                            };

                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnIncompleteFloatCallback, incompleteFloatEventArgs);
                            else OnIncompleteFloat(incompleteFloatEventArgs);
                            break;

                        case ValidatorState.NoteHeldInBezel:
                            // The args were built in Poll. Clearing billInfo drops the bill
                            // remembered at Stacking, just as BillStacked does.
                            var noteHeldEvtArgs = data as NoteHeldInBezelEventArgs;

                            if (m_CallEventsAsync) m_AsyncOperation.Post(m_OnNoteHeldInBezelCallback, noteHeldEvtArgs);
                            else OnNoteHeldInBezel(noteHeldEvtArgs);

                            billInfo = null;
                            break;
                    }
                }
            }
        }

        #endregion
    }
}
