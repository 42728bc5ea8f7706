using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Events;

namespace Interfaces.CashValidator
{
    /// <summary>
    /// Minimal control surface: an escrowed note is either stacked or returned, and two read-only
    /// flags report device state.
    /// </summary>
    public interface IBaseCashValidator
    {
        /// <summary>
        /// Complete a command by pushing a bill into the cashbox if currently in escrow.
        /// </summary>
        void StackBill();

        /// <summary>
        /// Complete a command by returning a note that is currently in escrow back to the customer
        /// </summary>
        void ReturnBill();

        /// <summary>
        /// Getter for detecting state of vializer - stops when bill is in escrow or stacked.
        /// </summary>
        bool IsReceivingMoney { get; }

        bool IsDisabled { get; }
    }
}
