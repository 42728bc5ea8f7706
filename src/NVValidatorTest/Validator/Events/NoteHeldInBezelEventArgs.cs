/*
 * Describes a note held in the bezel, for handlers of BaseValidator.NoteHeldInBezel, which receive
 * it through OnNoteHeldInBezelCallback's cast.
 */
using System;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class NoteHeldInBezelEventArgs : EventArgs
    {
        private readonly ulong ulDenom;
        private readonly ValidatorCurrency validatorCurrency;

        public NoteHeldInBezelEventArgs(ulong ulDenom, ValidatorCurrency validatorCurrency)
        {
            this.ulDenom = ulDenom;
            this.validatorCurrency = validatorCurrency;
        }

        /// <summary>
        /// This is a ulong, like the escrow denomination, not the decimal used by
        /// BillStackedEventArgs.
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
