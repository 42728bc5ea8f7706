using System;

namespace Interfaces.CashValidator
{
    /// <summary>
    /// Базовый интерфейс для работы с COM-портом.
    /// Обеспечивает работу с получаемыми и отправляемыми байтами.
    /// </summary>
    public interface IComPortManipulator : IDisposable
    {

        #region Methods
        /*  UART - Serial Access Methods  */
        int ReadFromSerialPort(ref byte[] buffer, int offset, int count);
        /// <summary>
        /// The buffer is passed by value, unlike in ReadFromSerialPort, where the ref parameter
        /// lets an implementation replace the array itself.
        /// </summary>
        void WriteToSerialPort(byte[] buffer, int offset, int count);
        #endregion
    }
}
