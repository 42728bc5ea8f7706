/*
 * Passes a reject code to BaseValidator.RejectingBill handlers; GetRejectCodeDescr on the
 * validator can turn the code into text for display.
 */
using System;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class RejectingBillEventArgs : EventArgs
    {
        private readonly ValidatorRejectCode validatorRejectCode;

        public RejectingBillEventArgs(ValidatorRejectCode validatorRejectCode)
        {
            this.validatorRejectCode = validatorRejectCode;
        }
        public ValidatorRejectCode ValidatorRejectCode
        {
            get
            {
                return validatorRejectCode;
            }
        }
    }
}
