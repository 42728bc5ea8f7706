/*
 * Two groups of single-byte constants: command codes that open the data of an eSSP command, and
 * generic response codes that open the data of a reply.
 */
namespace Garvifen.Terminal.Devices.Validators.CashValidator.ITL
{
    /// <summary>
    /// eSSP command codes and generic response codes that NVValidator sends and checks.
    /// </summary>
    public static class CCommands
    {
        /// <summary>
        /// Any parameters a command takes follow its code in the same command data, and their
        /// layout differs from command to command.
        /// </summary>
        public const byte SSP_CMD_DISPLAY_ON = 0x03;
        public const byte SSP_CMD_DISPLAY_OFF = 0x04;
        public const byte SSP_CMD_POLL = 0x07;
        public const byte SSP_CMD_HOLD = 0x18;
        public const byte SSP_CMD_GET_DATASET_VERSION = 0x21;
        public const byte SSP_CMD_GET_ALL_LEVELS = 0x22;
        public const byte SSP_CMD_PAYOUT_AMOUNT = 0x33;
        public const byte SSP_CMD_GET_NOTE_AMOUNT = 0x35;
        public const byte SSP_CMD_HALT_PAYOUT = 0x38;
        public const byte SSP_CMD_SET_DENOMINATION_ROUTE = 0x3B;
        public const byte SSP_CMD_GET_DENOMINATION_ROUTE = 0x3C;
        public const byte SSP_CMD_FLOAT_AMOUNT = 0x3D;
        public const byte SSP_CMD_EMPTY = 0x3F;
        public const byte SSP_CMD_SMART_EMPTY = 0x52;
        public const byte SSP_CMD_CASHBOX_PAYOUT_OPERATION_DATA = 0x53;
        public const byte SSP_CMD_CONFIGURE_BEZEL = 0x54;
        public const byte SSP_CMD_DISABLE_PAYOUT_DEVICE = 0x5B;
        public const byte SSP_CMD_ENABLE_PAYOUT_DEVICE = 0x5C;

        /// <summary>
        /// A reply starting with 0xF0 succeeded, and the others name why it failed. 0xFA comes back
        /// for an encrypted packet sent before a key has been negotiated. For eSSP payout commands,
        /// 0xF5 is followed by an error byte.
        /// </summary>
        public const byte SSP_RESPONSE_OK = 0xF0;
        public const byte SSP_RESPONSE_UNKNOWN_COMMAND = 0xF2;
        public const byte SSP_RESPONSE_WRONG_PARAMETERS = 0xF3;
        public const byte SSP_RESPONSE_PARAM_OUT_OF_RANGE = 0xF4;
        public const byte SSP_RESPONSE_CANT_PROCESS_COMMAND = 0xF5;
        public const byte SSP_RESPONSE_SOFTWARE_ERROR = 0xF6;
        public const byte SSP_RESPONSE_FAIL = 0xF8;
        public const byte SSP_RESPONSE_FAIL_KEY_NEGOTIATION = 0xF9;
        public const byte SSP_RESPONSE_KEY_NOT_SET = 0xFA;
    }
}
