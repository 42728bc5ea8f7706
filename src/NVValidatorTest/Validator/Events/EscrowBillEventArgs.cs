/*
 * Describes a bill held in escrow, for handlers of BaseValidator.EscrowBill, which receive it
 * through OnEscrowBillCallback's cast.
 */
using System;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class EscrowBillEventArgs : EventArgs
    {
        private readonly ulong ulDenom;
        private readonly ValidatorCurrency validatorCurrency;

        public EscrowBillEventArgs(ulong ulDenom, ValidatorCurrency validatorCurrency)
        {
            this.ulDenom = ulDenom;
            this.validatorCurrency = validatorCurrency;
        }

        /// <summary>
        /// This is a ulong, while BillStackedEventArgs.Denomination is a decimal, so a handler
        /// comparing the two must convert.
        /// </summary>
        public ulong Denomination
        {
            get
            {
                return ulDenom;
            }
        }

        public ValidatorCurrency ValidatorCurrency
        {
            get
            {
                return validatorCurrency;
            }
        }
    }
}
