using System.Text;

namespace Garvifen.Terminal.Devices.Validators.CashValidator.ITL
{
    /// <summary>
    /// Byte conversions for eSSP data. Multi-byte values on the wire are little-endian, except
    /// the serial number, which ConvertHexByteArrayToInt reads big-endian.
    /// </summary>
    public static class CHelpers
    {
        public static byte[] ConvertIntToBytes(int value)
        {
            return new[] {(byte) value, (byte) (value >> 8), (byte) (value >> 16), (byte) (value >> 24)};
        }

        public static int ConvertBytesToInt32(byte[] data, int start)
        {
            return data[start] | data[start + 1] << 8 | data[start + 2] << 16 | data[start + 3] << 24;
        }

        public static int ConvertBytesToInt16(byte[] data, int start)
        {
            return data[start] | data[start + 1] << 8;
        }

        public static byte[] ConvertAsciiStrToByteArray(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public static string ConvertByteArrayToAsciiStr(byte[] data, int start, int length)
        {
            return Encoding.ASCII.GetString(data, start, length);
        }

        /// <summary>
        /// Reads 1 to 4 bytes big-endian as an int; any other length gives -1.
        /// </summary>
        public static int ConvertHexByteArrayToInt(byte[] data, int start, int length)
        {
            if (length < 1 || length > 4) return -1;
            var result = 0;
            for (var i = start; i < start + length; i++)
            {
                result = result << 8 | data[i];
            }
            return result;
        }
    }
}
