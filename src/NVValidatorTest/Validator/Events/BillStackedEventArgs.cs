/*
 * Describes a bill that reached the stacker, for handlers of BaseValidator.BillStacked;
 * OnBillStackedCallback casts its posted argument back to this type.
 */
using System;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class BillStackedEventArgs : EventArgs
    {
        /// <summary>
        /// With only the denomination and currency given, the bill counts as a genuine paper bill.
        /// </summary>
        public BillStackedEventArgs(decimal ulDenom, ValidatorCurrency validatorCurrency, BillType billType = BillType.Paper, bool fake = false)
        {
            Denomination = ulDenom;
            ValidatorCurrency = validatorCurrency;
            BillType = billType;
            Fake = fake;
        }

        public decimal Denomination { get; }

        public ValidatorCurrency ValidatorCurrency { get; }

        public BillType BillType { get; }

        public bool Fake { get; }
    }
}
