/*
 * Carries a currency, a dispensed value and a requested value, as settable properties.
 */
using NVValidatorTest.Validator.Enums;

namespace NVValidatorTest.Objects
{
    public class IncompletePayout
    {
        public ValidatorCurrency Currency { get; set; }

        public int ValueDispensed { get; set; }

        public int ValueRequested { get; set; }
    }
}
