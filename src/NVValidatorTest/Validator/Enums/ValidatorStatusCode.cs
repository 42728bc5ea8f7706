namespace NVValidatorTest.Validator.Enums
{
    /// <summary>
    /// Допустимые значения кодов возвращения
    /// </summary>
    public enum ValidatorStatusCode
    {
        #region Неошибочные коды
        /// <summary>
        /// В случае корректного выполнения процедуры.
        /// </summary>
        STATUS_OK = 0,
        #endregion
        #region Общие ошибки
        /// <summary>
        /// Ошибка в IO-операции порта
        /// </summary>
        STATUS_ERROR = 1000,
        /// <summary>
        /// Ошибка при открытии порта
        /// </summary>
        STATUS_OPEN_ERROR = 1001,
        /// <summary>
        /// Внутренняя ошибка при декодировании ITL-пакетов
        /// </summary>
        STATUS_READ_ERROR = 1002,
        /// <summary>
        /// Ошибка в процессе записи данных в порт
        /// </summary>
        STATUS_WRITE_ERROR = 1003,
        /// <summary>
        /// Порт не инициализирован или устройство не найдено
        /// </summary>
        STATUS_NOT_FOUND = 1004,
        /// <summary>
        /// Устройство не ответило на запрос. Проверьте, что выбрали нужный порт.
        /// </summary>
        STATUS_TIMEOUT = 1010,
        /// <summary>
        /// ITL вернул бред. Такого быть не должно.
        /// </summary>
        STATUS_SYNTAX_ERROR = 1020,
        /// <summary>
        /// Контрольная сумма принятой посылки не совпала с ожидаемой.
        /// </summary>
        STATUS_CRC_ERROR = 1030,
        /// <summary>
        /// Задан неверный параметр.
        /// </summary>
        STATUS_INVALID_PARAM = 1040,
        #endregion
    }
}
