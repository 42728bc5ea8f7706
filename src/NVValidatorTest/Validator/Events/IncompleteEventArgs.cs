/*
 * Lists incomplete float or payout records; Incompletes stays null unless set.
 */
using System;
using System.Collections.Generic;
using NVValidatorTest.Objects;

namespace NVValidatorTest.Validator.Events
{
    public class IncompleteEventArgs : EventArgs
    {
        public List<IncompletePayout> Incompletes { get; set; }
    }
}
