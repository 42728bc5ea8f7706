/*
 * Holds a busy duration in milliseconds for BaseValidator.Busy handlers; it cannot change after
 * construction.
 */
using System;

namespace NVValidatorTest.Validator.Events
{
    public class BusyEventArgs : EventArgs
    {
        private readonly ulong ulMilliSec;

        public BusyEventArgs(ulong ulMilliSec)
        {
            this.ulMilliSec = ulMilliSec;
        }

        public ulong MilliSec
        {
            get
            {
                return ulMilliSec;
            }
        }
    }
}
