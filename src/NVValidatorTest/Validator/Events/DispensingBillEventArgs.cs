/*
 * Carries the bills for the dispensing, float, smart-empty and hopper-jam events, keeping the
 * reference passed in.
 */
using System;
using System.Collections.Generic;
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Validator.Events
{
    public class DispensingBillEventArgs : EventArgs
    {
        public IEnumerable<BillInfo> Bills { get; private set; }

        public DispensingBillEventArgs(IEnumerable<BillInfo> bills)
        {
            Bills = bills;
        }
    }
}
