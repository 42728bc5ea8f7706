/*
 * Drives single notes through the emulated device and checks the driver's events for escrow,
 * stacking, returning, holding, rejecting and disabling. Each step waits with Rig.WaitFor, which
 * only looks past the last event it matched, so the order of the waits is the order the events
 * must arrive in. Notes are inserted on the device side, and the outcome is checked both in events
 * and in the device's cashbox counts.
 */
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using NVValidatorTest.Validator.Events;
using Xunit;

namespace NVValidatorTest.Tests
{
    /// <summary>
    /// Accepting notes: escrow, stack, return, hold, reject, disable.
    /// </summary>
    public class NoteTests
    {
        [Fact]
        public void AnEnabledValidatorTakesANoteIntoEscrowAndStacksIt()
        {
            using (var rig = new Rig())
            {
                rig.Validator.Enable(false);
                // Waiting for Idling means acceptance is on before the note is inserted.
                rig.WaitFor("Idling");
                Assert.True(rig.Device.InsertNote(50));
                rig.WaitFor("AcceptingBill");
                // The escrow event carries the denomination and currency of the note held.
                var escrow = rig.WaitFor<EscrowBillEventArgs>("EscrowBill");
                Assert.Equal(50UL, escrow.Denomination);
                Assert.Equal(ValidatorCurrency.UAH, escrow.ValidatorCurrency);

                rig.Validator.StackBill();
                rig.WaitFor("StackingBill");
                Assert.Equal(50m, rig.WaitFor<BillStackedEventArgs>("BillStacked").Denomination);
                Assert.Equal(1, rig.Device.CashboxNotes[50]);
            }
        }

        [Fact]
        public void ReturnBillGivesTheNoteInEscrowBack()
        {
            using (var rig = new Rig())
            {
                rig.Validator.Enable(false);
                Assert.True(rig.Device.InsertNote(100));
                rig.WaitFor("EscrowBill");
                // ReturnBill sends the escrowed 100 back, so the cashbox count stays 0.
                rig.Validator.ReturnBill();
                rig.WaitFor("ReturningBill");
                rig.WaitFor("BillReturned");
                Assert.Equal(0, rig.Device.CashboxNotes[100]);
            }
        }

        [Fact]
        public void HoldBillKeepsTheNoteInEscrowAndFailsWithoutOne()
        {
            using (var rig = new Rig())
            {
                rig.Validator.Enable(false);
                Assert.True(rig.Device.InsertNote(20));
                rig.WaitFor("EscrowBill");
                // Hold keeps the note in escrow rather than stacking it; the return afterwards
                // then gives it back.
                rig.Validator.HoldBill();
                rig.Validator.ReturnBill();
                rig.WaitFor("ReturningBill");
                rig.WaitFor("BillReturned");
                // Saw only looks at events recorded after BillReturned, the last one waited for.
                Assert.False(rig.Saw("StackingBill"));
                Assert.Equal(0, rig.Device.CashboxNotes[20]);

                // With escrow now empty, HoldBill has nothing to hold and throws.
                Assert.Throws<ValidatorException>(() => rig.Validator.HoldBill());
            }
        }

        [Fact]
        public void ANoteOutsideTheDatasetIsRejectedAsInvalid()
        {
            using (var rig = new Rig())
            {
                rig.Validator.Enable(false);
                // 25 is not a denomination in the table, so the device rejects it as InvalidNote
                // and the note comes back.
                Assert.True(rig.Device.InsertNote(25));
                var rejected = rig.WaitFor<RejectingBillEventArgs>("RejectingBill");
                Assert.Equal(ValidatorRejectCode.InvalidNote, rejected.ValidatorRejectCode);
                rig.WaitFor("BillReturned");
                Assert.False(rig.Saw("EscrowBill"));
            }
        }

        [Fact]
        public void DisableStopsAcceptance()
        {
            using (var rig = new Rig())
            {
                rig.Validator.Enable(false);
                rig.WaitFor("Idling");
                rig.Validator.Disable();
                rig.WaitFor("Disabled");
                Assert.True(rig.Validator.IsDisabled);
                // InsertNote returning false shows the device itself refuses notes once the driver
                // has disabled acceptance.
                Assert.False(rig.Device.InsertNote(10));
            }
        }
    }
}
