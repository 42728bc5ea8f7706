/*
 * Checks how the driver opens and closes its serial port over a socat link, with or without an
 * emulated NV200 device at the far end, and how SerialPortManager reserves, releases and lists
 * port names. Each test builds its own Rig or SerialLink and disposes it, so ports and socat
 * processes do not outlive a test. SerialPortManager is static, so tests that set FixedComPort or
 * reserve a port undo it in a finally block. The assembly attribute below runs tests one at a
 * time, which keeps that shared state and the poll threads from overlapping.
 */
using System.Linq;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Garvifen.Terminal.Devices.Validators.CashValidator.ITL;
using Interfaces.CashValidator;
using NVValidatorTest.Utils;
using NVValidatorTest.Validator;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NVValidatorTest.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenSetsTheDeviceUpAndCloseReleasesThePort()
        {
            // Rig(false) skips Rig.Open, so the Open below is the first one and its effects on the
            // device can be asserted directly.
            using (var rig = new Rig(false))
            {
                var validator = rig.Validator;
                rig.Open();
                Assert.True(validator.IsOpen);
                Assert.Equal("ITL SMART Payout, Firmware: 04.12", validator.PartNumber);
                // The driver reports the device's numeric serial number as a string.
                Assert.Equal(rig.Device.SerialNumber.ToString(), validator.SerialNumber);
                Assert.True(rig.Device.DisplayLit);
                Assert.Equal(0x00FF00, rig.Device.BezelColour);
                // While open, the host end is reserved, so the manager reports it unavailable;
                // Close must release it again.
                Assert.False(SerialPortManager.IsPortAvailable(rig.Link.Host));

                validator.Close();
                Assert.False(validator.IsOpen);
                Assert.True(SerialPortManager.IsPortAvailable(rig.Link.Host));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CloseOrOpenStopsThePollThreadAfterAReconnectLeftThePortClosed(bool reopen)
        {
            using (var rig = new Rig())
            {
                // The poll thread is private to BaseValidator, so reflection reads it before the
                // link is cut, and its state can still be checked afterwards.
                var poller = (Thread) typeof(BaseValidator).GetField("m_PollThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.Validator);
                // Cut kills socat so the port ends vanish; WaitUntil then polls until the driver
                // itself notices and reports closed.
                rig.Link.Cut();
                rig.WaitUntil(() => !rig.Validator.IsOpen);
                // With the link gone, Open cannot reach a device and throws; either path must
                // still end the old poll thread.
                if (reopen) Assert.Throws<ValidatorException>(() => rig.Validator.Open());
                else rig.Validator.Close();
                Assert.False(poller.IsAlive);
            }
        }

        [Fact]
        public void OpenSearchesTheAvailablePortsWhenNoneIsNamed()
        {
            using (var rig = new Rig(false))
            {
                try
                {
                    // FixedComPort makes the host end the only port the search sees, and PortName
                    // "-1" makes Open search instead of using a named port; afterwards PortName
                    // holds the port found.
                    SerialPortManager.FixedComPort = rig.Link.Host;
                    rig.Validator.PortName = "-1";
                    rig.Validator.Open();
                    Assert.True(rig.Validator.IsOpen);
                    Assert.Equal(rig.Link.Host, rig.Validator.PortName);
                    Assert.Equal(rig.Device.SerialNumber.ToString(), rig.Validator.SerialNumber);
                }
                finally
                {
                    // Restores the static setting so later tests see the normal port list.
                    SerialPortManager.FixedComPort = null;
                }
            }
        }

        [Fact]
        public void OpenWithNoDeviceOnTheLinkThrowsNotFoundAndFreesThePort()
        {
            // Matches Rig's constructor, which also builds the driver with no synchronization
            // context.
            SynchronizationContext.SetSynchronizationContext(null);
            using (var link = new SerialLink())
            {
                // No NV200Device is attached, so nothing answers on the far end of the link.
                ICashValidator validator = new NVValidator((message, newln) => { }) {PortName = link.Host};
                try
                {
                    var error = Assert.Throws<ValidatorException>(() => validator.Open());
                    Assert.Equal(ValidatorStatusCode.STATUS_NOT_FOUND, error.ValidatorStatusCode);
                    Assert.False(validator.IsOpen);
                    Assert.True(SerialPortManager.IsPortAvailable(link.Host));
                }
                finally
                {
                    // Closes the driver even if an assertion above fails.
                    validator.Close();
                }
            }
        }

        [Fact]
        public void SerialPortManagerReservesEachPortOnceAndListsOnlyFreeOrFixedPorts()
        {
            // A made-up name, so the test does not depend on the machine's ports; ReservePort
            // still accepts it.
            const string port = "/dev/nv-test-port";
            try
            {
                Assert.False(SerialPortManager.ReservePort(null));
                Assert.True(SerialPortManager.ReservePort(port));
                Assert.False(SerialPortManager.ReservePort(port));
                Assert.False(SerialPortManager.IsPortAvailable(port));
                Assert.False(SerialPortManager.IsPortAvailable(null));

                // Runs only when the machine has a serial port that is not already reserved.
                var systemPort = SerialPort.GetPortNames().FirstOrDefault();
                if (systemPort != null && SerialPortManager.ReservePort(systemPort))
                {
                    Assert.DoesNotContain(systemPort, SerialPortManager.AvaliablePorts);
                    SerialPortManager.ReleasePort(systemPort);
                    Assert.Contains(systemPort, SerialPortManager.AvaliablePorts);
                }

                // A fixed port replaces the whole list, even while it is reserved: the list is
                // exactly that one name.
                SerialPortManager.FixedComPort = port;
                Assert.Equal(new[] {port}, SerialPortManager.AvaliablePorts);
                // Changing the fixed name drops the old one from the list.
                SerialPortManager.FixedComPort = "NullPort";
                Assert.DoesNotContain(port, SerialPortManager.AvaliablePorts);

                // Release reports whether the name was reserved, so a second release returns
                // false.
                Assert.True(SerialPortManager.ReleasePort(port));
                Assert.False(SerialPortManager.ReleasePort(port));
                Assert.True(SerialPortManager.IsPortAvailable(port));
            }
            finally
            {
                // Restores the static state even when an assertion fails.
                SerialPortManager.FixedComPort = null;
                SerialPortManager.ReleasePort(port);
            }
        }
    }
}
