using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace NVValidatorTest.Utils
{
    public class ComPortInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Безопасный способ узнать доступные порты
        /// Без использования порта, порт не будет заблокирован
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetComPortsInfoSafe()
        {
            var ports = new List<ComPortInfo>();
            // Only devices that Windows reports as working (ConfigManagerErrorCode 0) and whose
            // DeviceID mentions PCI or ACPI are kept.
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0"))
            {
                ports.AddRange(from prop in searcher.Get().Cast<ManagementObject>()
                    where prop?["Caption"] != null &&
                          (prop["DeviceID"].ToString().ToUpper().Contains("PCI") ||
                           prop["DeviceID"].ToString().ToUpper().Contains("ACPI"))
                    select prop["Caption"].ToString()
                    into caption
                    where caption.Contains("(COM")
                    select new ComPortInfo
                    {
                        // Takes the text from the last "(COM" and drops the brackets. For example,
                        // "Communications Port (COM3)" becomes "COM3".
                        Name = caption.Substring(caption.LastIndexOf("(COM", System.StringComparison.Ordinal)).Replace("(", string.Empty).Replace(")", string.Empty),
                        Description = caption.ToUpper()
                    });
            }

            // Description is already uppercase, so lowering it makes the match case-insensitive.
            // Every virtual port is removed.
            ports.RemoveAll(o => o.Description.ToLower().Contains("virtual"));

            // Select is lazy, but it runs over the finished list, so WMI is not queried again on
            // enumeration.
            return ports.Select(port => port.Name);
        }

        /// <summary>
        /// Небезопасный способ узнать доступные порты
        /// Использует System.IO.Ports.SerialPort.GetPortNames()
        /// После использования, порт будет заблокирован, даже если его закрыть
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetComPortsInfoUnsafe()
        {
            return SerialPort.GetPortNames();
        }
    }
}
