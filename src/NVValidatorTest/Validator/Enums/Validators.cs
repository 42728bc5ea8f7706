/*
 * Gives each validator kind its own bit so values combine as flags.
 */
using System;

namespace NVValidatorTest.Validator.Enums
{
    [FlagsAttribute]
    public enum Validators
    {
        ITL = 1,
        CashCode = 2,
        CashFlow = 4,
        JCM = 8,
        Safe = 16,
        /// <summary>
        /// 31 is 1|2|4|8|16, so every kind is set.
        /// </summary>
        Auto = 31
    }
}
