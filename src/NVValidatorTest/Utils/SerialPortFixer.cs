using System.IO.Ports;

namespace NVValidatorTest.Utils
{
    /// <summary>
    /// Releases a serial port that the validator is done with.
    /// </summary>
    public static class SerialPortFixer
    {
        /// <summary>
        /// Closes the port and disposes it, so the operating system handle is freed at once.
        /// </summary>
        public static void SafeDisconnect(SerialPort port)
        {
            port.Close();
            port.Dispose();
        }
    }
}
