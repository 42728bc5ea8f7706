/*
 * Reports where a bill jam was found to handlers of BaseValidator.BillJammed; OnBillJammedCallback
 * casts its posted argument back to this type, and the two flags are fixed at construction.
 */
using System;

namespace NVValidatorTest.Validator.Events
{
    public class BillJammedEventArgs : EventArgs
    {
        private readonly bool bInValidator;
        private readonly bool bInCassette;

        /// <summary>
        /// The two flags are independent, so both, one or neither may be set.
        /// </summary>
        public BillJammedEventArgs(bool bInValidator, bool bInCassette)
        {
            this.bInValidator = bInValidator;
            this.bInCassette = bInCassette;
        }

        public bool InValidator
        {
            get
            {
                return bInValidator;
            }
        }

        public bool InCassette
        {
            get
            {
                return bInCassette;
            }
        }
    }
}
