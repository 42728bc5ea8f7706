/*
 * Checks the payout store through the driver: routing per denomination, stored levels, paying out
 * by amount or by notes, floating, emptying, halting and resetting mid-payout. Each test fills the
 * store with Rig.Store, which accepts and stacks each note with payout on, so notes routed to
 * payout end up stored. Payout calls take a trailing flag: without it the driver only checks
 * whether the request can be met and sets an error code, with it the notes move and the events
 * follow. Dispensing events carry one bill holding a value, for example the first 50 while paying
 * 70, then 70 when done.
 */
using System.Collections.Generic;
using System.Linq;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Events;
using Xunit;

namespace NVValidatorTest.Tests
{
    /// <summary>
    /// The payout store: routes, levels, payouts, floats, empties, halt and reset.
    /// </summary>
    public class RecyclerTests
    {
        /// <summary>
        /// Stored count for one denomination, from the levels keyed by note value.
        /// </summary>
        private static int Level(Rig rig, int value) => rig.Validator.GetAllLevelsNote()[value];

        /// <summary>
        /// Single fails the test unless the event carries exactly one bill.
        /// </summary>
        private static ulong Value(DispensingBillEventArgs e) => e.Bills.Single().UlDenomination;

        [Fact]
        public void RoutingIsSetAndReadPerDenomination()
        {
            using (var rig = new Rig())
            {
                rig.Validator.SetRouting(50, false);
                Assert.False(rig.Validator.GetRouting(50));
                rig.Validator.SetRouting(50, true);
                Assert.True(rig.Validator.GetRouting(50));

                // 25 is not in the table, so setting its route has no effect and it reads as not
                // routed to payout.
                rig.Validator.SetRouting(25, true);
                Assert.False(rig.Validator.GetRouting(25));
            }
        }

        [Fact]
        public void NoteAmountAndLevelsCountTheNotesRoutedToPayout()
        {
            using (var rig = new Rig())
            {
                // Routing 100 away from payout sends it to the cashbox, so of 50, 100, 50 only the
                // two 50s are stored.
                rig.Validator.SetRouting(100, false);
                rig.Store(50, 100, 50);
                Assert.Equal(2, rig.Validator.GetNoteAmount(50));
                Assert.Equal(0, rig.Validator.GetNoteAmount(100));
                Assert.Equal(0, rig.Validator.GetNoteAmount(25));
                var levels = rig.Validator.GetAllLevelsNote();
                // Every denomination in the table has a key, with 0 for those not stored.
                Assert.Equal(new[] {10, 20, 50, 100, 200, 500, 1000}, levels.Keys.ToArray());
                Assert.Equal(2, levels[50]);
                Assert.Equal(0, levels[100]);
                Assert.Equal(1, rig.Device.CashboxNotes[100]);
            }
        }

        [Fact]
        public void PayoutAmountChecksOnlyOrPaysOutNoteByNote()
        {
            using (var rig = new Rig())
            {
                rig.Store(50, 20);
                // Without the flag this is only a check: 70 can be made from the stored 50 and 20,
                // and the 50 is still there afterwards.
                Assert.True(rig.Validator.PayoutAmount(70, out var error));
                Assert.Equal(PayoutAmountErrorCode.NoError, error);
                Assert.Equal(1, Level(rig, 50));

                // With the flag the notes go out: BillDispensing reports the first 50,
                // BillDispensed the full 70, and both levels drop to 0.
                Assert.True(rig.Validator.PayoutAmount(70, out error, true));
                Assert.Equal(50UL, Value(rig.WaitFor<DispensingBillEventArgs>("BillDispensing")));
                Assert.Equal(70UL, Value(rig.WaitFor<DispensingBillEventArgs>("BillDispensed")));
                Assert.Equal(0, Level(rig, 50));
                Assert.Equal(0, Level(rig, 20));
            }
        }

        [Fact]
        public void PayoutAmountReportsEachErrorCode()
        {
            using (var rig = new Rig())
            {
                rig.Store(50);
                // Only a 50 is stored: 100 exceeds the stored value and 20 cannot be made from it.
                Assert.False(rig.Validator.PayoutAmount(100, out var error));
                Assert.Equal(PayoutAmountErrorCode.NotEnoughValueInDevice, error);
                Assert.False(rig.Validator.PayoutAmount(20, out error));
                Assert.Equal(PayoutAmountErrorCode.CannotPayExactAmount, error);

                Assert.True(rig.Validator.PayoutAmount(50, out error, true));
                // While the first payout runs, a check reports DeviceBusy; waiting for
                // BillDispensed lets it finish before payout is disabled.
                Assert.False(rig.Validator.PayoutAmount(50, out error));
                Assert.Equal(PayoutAmountErrorCode.DeviceBusy, error);
                rig.WaitFor("BillDispensed");

                Assert.True(rig.Validator.DisablePayout());
                // DeviceDisabled is reported even though the store is now empty, so that code
                // takes precedence over the value check.
                Assert.False(rig.Validator.PayoutAmount(50, out error));
                Assert.Equal(PayoutAmountErrorCode.DeviceDisabled, error);
            }
        }

        [Fact]
        public void PayoutByDenominationPaysTheNotesAsked()
        {
            using (var rig = new Rig())
            {
                rig.Store(20, 50, 20);
                // The store holds 20, 50, 20; asking for two 20s and one 30 still succeeds and
                // pays 40, the 30 adding nothing, and the 50 stays.
                Assert.True(rig.Validator.PayoutByDenomination(new Dictionary<int, int> {{20, 2}, {30, 1}}, out var error, true));
                Assert.Equal(40UL, Value(rig.WaitFor<DispensingBillEventArgs>("BillDispensed")));
                Assert.Equal(0, Level(rig, 20));
                Assert.Equal(1, Level(rig, 50));

                // Two 50s are asked for but only one is stored.
                Assert.False(rig.Validator.PayoutByDenomination(new Dictionary<int, int> {{50, 2}}, out error));
                Assert.Equal(PayoutAmountErrorCode.NotEnoughValueInDevice, error);
            }
        }

        [Fact]
        public void FloatAmountKeepsTheAmountAndMovesTheRestToTheCashbox()
        {
            using (var rig = new Rig())
            {
                rig.Store(10, 50, 20);
                // Of 10, 50 and 20 (80 in all), 30 is kept as 10 + 20 and the 50 goes to the
                // cashbox, as both float events report.
                Assert.True(rig.Validator.FloatAmount(30, 20, out var error, true));
                Assert.Equal(50UL, Value(rig.WaitFor<DispensingBillEventArgs>("Floating")));
                Assert.Equal(50UL, Value(rig.WaitFor<DispensingBillEventArgs>("Floated")));
                Assert.Equal(1, rig.Device.CashboxNotes[50]);
                Assert.Equal(1, Level(rig, 20));

                // After that float the store holds 10 and 20, and keeping exactly 20 is refused as
                // CannotPayExactAmount.
                Assert.False(rig.Validator.FloatAmount(20, 20, out error));
                Assert.Equal(PayoutAmountErrorCode.CannotPayExactAmount, error);
            }
        }

        [Fact]
        public void FloatByDenominationMovesTheNotesAskedToTheCashbox()
        {
            using (var rig = new Rig())
            {
                rig.Store(20, 20);
                // One of the two stored 20s moves to the cashbox and one stays.
                Assert.True(rig.Validator.FloatByDenomination(new Dictionary<int, int> {{20, 1}}, out _, true));
                Assert.Equal(20UL, Value(rig.WaitFor<DispensingBillEventArgs>("Floated")));
                Assert.Equal(1, rig.Device.CashboxNotes[20]);
                Assert.Equal(1, Level(rig, 20));
            }
        }

        [Fact]
        public void EmptyAllMovesEveryStoredNoteToTheCashbox()
        {
            using (var rig = new Rig())
            {
                rig.Store(10, 20);
                // EmptyAll moves every stored note, so the levels sum to 0 and each note is
                // counted once in the cashbox.
                Assert.True(rig.Validator.EmptyAll());
                rig.WaitFor("Emptying");
                rig.WaitFor("Emptied");
                Assert.Equal(0, rig.Validator.GetAllLevelsNote().Values.Sum());
                Assert.Equal(1, rig.Device.CashboxNotes[10]);
                Assert.Equal(1, rig.Device.CashboxNotes[20]);
            }
        }

        [Fact]
        public void SmartEmptyReportsWhatItMovedToTheCashbox()
        {
            using (var rig = new Rig())
            {
                rig.Store(50, 100);
                // SmartEmptied reports the 150 moved, 50 + 100.
                Assert.True(rig.Validator.SmartEmpty());
                rig.WaitFor("SmartEmptying");
                Assert.Equal(150UL, Value(rig.WaitFor<DispensingBillEventArgs>("SmartEmptied")));

                // The operation data has one entry per table denomination, seven here; only the 50
                // and the 100 have a count, 1 each.
                var moved = rig.Validator.CashboxPayoutOperationData();
                Assert.Equal(7, moved.Count);
                Assert.Equal(1, moved.Single(b => b.Denomination == 50).BillsCount);
                Assert.Equal(1, moved.Single(b => b.Denomination == 100).BillsCount);
                Assert.Equal(2, moved.Sum(b => b.BillsCount));
                Assert.All(moved, b => Assert.Equal("UAH", b.Currency.CurrencyShortName));
            }
        }

        [Fact]
        public void HaltPayoutStopsAPayoutMidway()
        {
            using (var rig = new Rig())
            {
                rig.Store(10, 20, 50, 100);
                // 180 is the whole store, 10 + 20 + 50 + 100, so halting after the first note must
                // leave some stored.
                Assert.True(rig.Validator.PayoutAmount(180, out _, true));
                rig.WaitFor("BillDispensing");
                Assert.True(rig.Validator.HaltPayout());
                // The halt shows only in CurrentState, so the test polls for Halted instead of
                // waiting on an event.
                rig.WaitUntil(() => rig.Validator.CurrentState == ValidatorState.Halted);
                Assert.False(rig.Saw("BillDispensed"));
                Assert.NotEqual(0, rig.Validator.GetAllLevelsNote().Values.Sum());
            }
        }

        [Fact]
        public void ResetDuringAPayoutReportsItIncomplete()
        {
            using (var rig = new Rig())
            {
                rig.Store(10, 20, 50, 100);
                Assert.True(rig.Validator.PayoutAmount(180, out _, true));
                rig.WaitFor("BillDispensing");
                // Reset interrupts the payout; after the Initializing it causes, the driver
                // reports what was asked and what went out.
                rig.Validator.Reset();
                rig.WaitFor("Initializing");
                var incomplete = rig.WaitFor<IncompleteEventArgs>("IncompletePayout").Incompletes.Single();
                Assert.Equal(180, incomplete.ValueRequested);
                // How much went out depends on how far the payout got before the reset, so only a
                // range is checked.
                Assert.InRange(incomplete.ValueDispensed, 100, 170);
                Assert.Equal(ValidatorCurrency.UAH, incomplete.Currency);
            }
        }
    }
}
