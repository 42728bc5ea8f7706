/*
 * Declares an empty class whose only member is a constructor that does nothing.
 */
using NVValidatorTest.Validator.Events;

namespace Interfaces.CashValidator
{
    public class Enums
    {
        public Enums()
        {
        }
    }
}
