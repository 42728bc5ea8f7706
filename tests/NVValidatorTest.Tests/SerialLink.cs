using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NVValidatorTest.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair in a fresh temp folder: Host is the validator's end, Device
    /// the other. Dispose ends socat and removes the folder.
    /// </summary>
    public sealed class SerialLink : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvlink-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        public SerialLink()
        {
            Directory.CreateDirectory(folder);
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,rawer,link={Host} pty,rawer,link={Device}") {UseShellExecute = false});
            var deadline = DateTime.Now.AddSeconds(10);
            while (!(File.Exists(Host) && File.Exists(Device)))
            {
                if (DateTime.Now > deadline || socat.HasExited)
                {
                    Dispose();
                    throw new InvalidOperationException("socat did not make the link");
                }
                Thread.Sleep(20);
            }
        }

        public string Host => Path.Combine(folder, "host");

        public string Device => Path.Combine(folder, "device");

        /// <summary>
        /// Pulls the cable: socat ends, and its links no longer open.
        /// </summary>
        public void Cut()
        {
            socat.Kill();
            socat.WaitForExit();
        }

        public void Dispose()
        {
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
            socat.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
