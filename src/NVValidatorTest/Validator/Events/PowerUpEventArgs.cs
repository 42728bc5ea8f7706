/*
 * Tells BaseValidator.PowerUp handlers whether a bill was inside the validator or the stacker at
 * power-up; OnPowerUpCallback casts its posted argument back to this type.
 */
using System;

namespace NVValidatorTest.Validator.Events
{
    public class PowerUpEventArgs : EventArgs
    {
        private readonly bool bBillInValidator;
        private readonly bool bBillInStacker;

        /// <summary>
        /// The two flags are independent and are fixed once set.
        /// </summary>
        public PowerUpEventArgs(bool bBillInValidator, bool bBillInStacker)
        {
            this.bBillInValidator = bBillInValidator;
            this.bBillInStacker = bBillInStacker;
        }

        public bool BillInValidator
        {
            get
            {
                return bBillInValidator;
            }
        }

        public bool BillInStacker
        {
            get
            {
                return bBillInStacker;
            }
        }
    }
}
