using System.Linq;
using System.IO.Ports;
using System.Threading;
using Garvifen.Terminal.Devices.Validators.CashValidator.ITL;
using Interfaces.CashValidator;
using NVValidatorTest.Utils;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NVValidatorTest.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenWithNoDeviceOnTheLinkThrowsNotFoundAndFreesThePort()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            using (var link = new SerialLink())
            {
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
                    validator.Close();
                }
            }
        }

        [Fact]
        public void SerialPortManagerReservesEachPortOnceAndListsOnlyFreeOrFixedPorts()
        {
            const string port = "/dev/nv-test-port";
            try
            {
                Assert.False(SerialPortManager.ReservePort(null));
                Assert.True(SerialPortManager.ReservePort(port));
                Assert.False(SerialPortManager.ReservePort(port));
                Assert.False(SerialPortManager.IsPortAvailable(port));
                Assert.True(SerialPortManager.IsPortAvailable(null));

                var systemPort = SerialPort.GetPortNames().FirstOrDefault();
                if (systemPort != null && SerialPortManager.ReservePort(systemPort))
                {
                    Assert.DoesNotContain(systemPort, SerialPortManager.AvaliablePorts);
                    SerialPortManager.ReleasePort(systemPort);
                    Assert.Contains(systemPort, SerialPortManager.AvaliablePorts);
                }

                SerialPortManager.FixedComPort = port;
                Assert.Equal(new[] {port}, SerialPortManager.AvaliablePorts);
                SerialPortManager.FixedComPort = "NullPort";
                Assert.DoesNotContain(port, SerialPortManager.AvaliablePorts);

                Assert.True(SerialPortManager.ReleasePort(port));
                Assert.False(SerialPortManager.ReleasePort(port));
                Assert.True(SerialPortManager.IsPortAvailable(port));
            }
            finally
            {
                SerialPortManager.FixedComPort = null;
                SerialPortManager.ReleasePort(port);
            }
        }
    }
}
