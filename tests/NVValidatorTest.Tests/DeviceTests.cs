/*
 * Checks the driver's device queries and switches against the emulated NV200: what the driver sets
 * is asserted on the Device end of the Rig's link. Rig() opens the driver and waits for
 * Initializing first. The bill look-ups run against the driver's bill table, by index and by value
 * with currency.
 */
using NVValidatorTest.Validator.Enums;
using Xunit;

namespace NVValidatorTest.Tests
{
    /// <summary>
    /// Dataset version, display, bezel, payout device and the bill table look-ups.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void GetDatasetVersionReadsTheDevicesDataset()
        {
            using (var rig = new Rig())
            {
                Assert.Equal("UAH01001", rig.Validator.GetDatasetVersion());
            }
        }

        [Fact]
        public void DisplayBezelAndPayoutDeviceAreSwitched()
        {
            using (var rig = new Rig())
            {
                rig.Validator.DisplayOff();
                Assert.False(rig.Device.DisplayLit);
                rig.Validator.DisplayOn();
                Assert.True(rig.Device.DisplayLit);
                // The three values become the packed colour: 255, 0, 128 give FF, 00, 80, so
                // 0xFF0080.
                rig.Validator.ConfigureBezel(255, 0, 128);
                Assert.Equal(0xFF0080, rig.Device.BezelColour);

                // With payout enabled, Store sends the 20 to the payout store, so its note amount
                // is 1.
                Assert.True(rig.Validator.EnablePayout());
                rig.Store(20);
                Assert.Equal(1, rig.Validator.GetNoteAmount(20));
                // With payout off and acceptance still on from Store, the next 20 is stacked to
                // the cashbox instead.
                Assert.True(rig.Validator.DisablePayout());
                Assert.True(rig.Device.InsertNote(20));
                rig.WaitFor("EscrowBill");
                rig.Validator.StackBill();
                rig.WaitFor("BillStacked");
                Assert.Equal(1, rig.Device.CashboxNotes[20]);
            }
        }

        [Fact]
        public void BillLookUpsUseTheDeviceTable()
        {
            using (var rig = new Rig())
            {
                var validator = rig.Validator;
                // Index 7 is the 1000 note and index 8 has no entry, so it gives null and is
                // unsupported.
                Assert.Equal(1000UL, validator.GetBillInfo(7).UlDenomination);
                Assert.Null(validator.GetBillInfo(8));
                Assert.True(validator.IsBillSupported(7));
                Assert.False(validator.IsBillSupported(8));

                // By value, 30 is not in the table and gives null, while 0 still yields a bill of
                // denomination 0 but has no index.
                Assert.Equal(1000UL, validator.GetBillInfo(1000UL, ValidatorCurrency.UAH).UlDenomination);
                Assert.Null(validator.GetBillInfo(30UL, ValidatorCurrency.UAH));
                Assert.Equal(0UL, validator.GetBillInfo(0UL, ValidatorCurrency.UAH).UlDenomination);
                Assert.Equal(3, validator.GetBillIndex(50UL, ValidatorCurrency.UAH));
                Assert.Equal(-1, validator.GetBillIndex(30UL, ValidatorCurrency.UAH));
                Assert.Equal(-1, validator.GetBillIndex(0UL, ValidatorCurrency.UAH));

                // The descriptions are the enum member names.
                Assert.Equal("InvalidNote", validator.GetRejectCodeDescr(ValidatorRejectCode.InvalidNote));
                Assert.Equal("ExitSensor", validator.GetFailureCodeDescr(ValidatorFailureCode.ExitSensor));
            }
        }
    }
}
