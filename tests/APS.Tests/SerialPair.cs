using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace APS.Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: what is written to one end is read on the other.
    /// The program's side opens PortA; a device stand-in opens PortB.
    /// </summary>
    public sealed class SerialPair : IDisposable
    {
        private readonly Process socat;
        public string PortA { get; }
        public string PortB { get; }

        public SerialPair()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aps-pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            PortA = Path.Combine(dir, "a");
            PortB = Path.Combine(dir, "b");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"-d pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={PortB}") {
                UseShellExecute = false, RedirectStandardError = true
            });
            for (int i = 0; i < 100 && !(File.Exists(PortA) && File.Exists(PortB)); i++) Thread.Sleep(50);
            if (!File.Exists(PortA) || !File.Exists(PortB)) throw new InvalidOperationException("socat made no pty pair");
        }

        public void Dispose()
        {
            try { if (!socat.HasExited) socat.Kill(); } catch (Exception) { }
            socat.Dispose();
        }
    }
}
