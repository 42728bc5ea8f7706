/*
 * Passes a failure code to BaseValidator.Failure handlers; GetFailureCodeDescr on the validator
 * can turn the code into text for display.
 */
using System;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class FailureEventArgs : EventArgs
    {
        private readonly ValidatorFailureCode validatorFailureCode;
        public FailureEventArgs(ValidatorFailureCode validatorFailureCode)
        {
            this.validatorFailureCode = validatorFailureCode;
        }

        public ValidatorFailureCode ValidatorFailureCode
        {
            get
            {
                return validatorFailureCode;
            }
        }
    }
}
