// Stand-in for a serial cable between the PC and a device: Debian's socat joins two pseudo-terminals.
// The program side is a link named like the COM port (COM3) in the given folder, so a program
// running in that folder opens "COM3"; a device stand-in opens DevicePath, the other end.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs.Devices
{
    public sealed class VirtualSerialCable : IDisposable
    {
        private readonly Process _socat;
        private readonly string _programSide;

        public string DevicePath { get; }

        public VirtualSerialCable(string folder, string portName)
        {
            _programSide = Path.Combine(folder, portName);
            DevicePath = Path.Combine(folder, "device-" + portName);
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={_programSide} pty,raw,echo=0,link={DevicePath}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(_programSide) && File.Exists(DevicePath)); i++)
            {
                Thread.Sleep(50);
            }
            if (!File.Exists(_programSide) || !File.Exists(DevicePath))
            {
                Dispose();
                throw new IOException($"socat made no cable for {portName}");
            }
        }

        /// <summary>
        /// Pulls the cable: socat ends and both links go.</summary>
        public void Dispose()
        {
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
            File.Delete(_programSide);
            File.Delete(DevicePath);
        }
    }
}
