using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace NVValidatorTest.Utils
{

    /// <summary>
    /// Менеджер работы с COM-портами.
    /// Резервирует порты, возвращает их список, состояние.
    /// </summary>
    public static class SerialPortManager
    {

        /// <summary>
        /// List of reserved ports.
        /// </summary>
        private static readonly List<string> ReservedPorts = new List<string>();

        /// <summary>
        /// A lock object for threads
        /// </summary>
        private static readonly object Locker = new object();

        /// <summary>
        /// Should fixed port be used.
        /// For example -1 or NullPort
        /// </summary>
        public static string FixedComPort { get; set; }

        /// <summary>
        /// List of available ports.
        /// It's a PortList register withour ReservedPorts items.
        /// </summary>
        public static string[] AvaliablePorts
        {
            get
            {
                // The OS port list is read while the lock is held, so ReservePort and ReleasePort
                // wait until GetPortNames returns.
                lock (Locker)
                {
                    // A FixedComPort other than null, empty, "-1" or "NullPort" is returned alone,
                    // even if it is reserved. Otherwise Except drops duplicate names and the sort
                    // is by string, so "COM10" comes before "COM2".
                    return

                        FixedComPort != "-1" && FixedComPort != "NullPort" && !String.IsNullOrEmpty(FixedComPort)
                        ? new[] { FixedComPort }
                        : PortList.Except(ReservedPorts).OrderBy(o => o).ToArray();
                }
            }
        }

        /// <summary>
        /// Is virtual ports security enabled?
        /// </summary>
        public static bool VirtualPortsSecurityEnabled
        {
            get
            {
                // Always false, so PortList always uses AllPorts and the WMI lookup in
                // PhysicalPorts is never reached through it.
                return false;
            }
        }

        /// <summary>
        /// List of all physical or all COM-ports, depending on virtual port security setting.
        /// </summary>
        public static IEnumerable<string> PortList
        {
            get => VirtualPortsSecurityEnabled ? PhysicalPorts : AllPorts;
        }

        /// <summary>
        /// Call of System.IO.Ports.SerialPort.GetPortNames()
        /// </summary>
        /// <value>
        /// System.IO.Ports.SerialPort.GetPortNames().
        /// </value>
        public static IEnumerable<string> AllPorts
        {
            get => ComPortInfo.GetComPortsInfoUnsafe();
        }

        /// <summary>
        /// Get physical ports
        /// System.IO.Ports.SerialPort.GetPortNames() returns also virtual ports, which is not always good
        /// </summary>
        public static IEnumerable<string> PhysicalPorts
        {
            get => ComPortInfo.GetComPortsInfoSafe();
        } 

        /// <summary>
        /// Reserves a COM-port
        /// </summary>
        /// <param name="portName">The port to be reserved</param>
        /// <returns>True if success, false if failed.</returns>
        public static bool ReservePort(string portName)
        {
            lock (Locker)
            {
                Debug.WriteLine("Port reserve: " + portName);
                // Names compare case-sensitively, so "com1" and "COM1" are separate reservations.
                // The same name is never stored twice.
                if (portName == null || ReservedPorts.Contains(portName))
                    return false;

                ReservedPorts.Add(portName);
                return true;
            }
        }

        /// <summary>
        /// Is reserve of port able?
        /// </summary>
        /// <param name="portName">Port, that is questioned.</param>
        /// <returns>True if it can be reserved and false if it cannot.</returns>
        public static bool IsPortAvailable(string portName)
        {
            lock(Locker)
            {
                // Checks reservations only. It does not check that the port exists or that it
                // matches FixedComPort.
                return portName != null && !ReservedPorts.Contains(portName);
            }
        }
         
        /// <summary>
        /// Removes the port from the reserve.
        /// </summary>
        /// <param name="portName">Port, that should be released.</param>
        /// <returns>True if success and False if failed.</returns>
        public static bool ReleasePort(string portName)
        {
            lock (Locker)
            {
                Debug.WriteLine("Port release: " + portName);
                if (portName == null || !ReservedPorts.Contains(portName))
                    return false;

                // One Remove is enough, because ReservePort never stores a name twice.
                ReservedPorts.Remove(portName);
                return true;
            }
        }
    }
}
