namespace Garvifen.Terminal.Devices.Validators.CashValidator.ITL
{
    /// <summary>
    /// Эти константы используются для обработки кодов, возвращаемых виндовыми функциями для
    /// работы с СОМ-портом
    /// </summary>
    public enum PORT_STATUS
    {
        /// <summary>
        /// Порт закрыт. Передача данных в порт невозможна.
        /// </summary>
        PORT_CLOSED,
        /// <summary>
        /// Порт открыт. Передача данных возможна
        /// </summary>
        PORT_OPEN,
        /// <summary>
        /// Произошла ошибка операции.
        /// </summary>
        PORT_ERROR,
        /// <summary>
        /// Устройство корректно ответило на сообщение
        /// </summary>
        SSP_REPLY_OK,
        /// <summary>
        /// В случае возвращения этого значения, посылка была повреждена при передаче и должна быть переотправлена.
        /// </summary>
        SSP_PACKET_ERROR,
        /// <summary>
        /// Таймаут получения ответа.
        /// </summary>
        SSP_CMD_TIMEOUT
    }
}
