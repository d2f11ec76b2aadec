// Stand-in: the serial side shared by the stand-in boot ROMs (a device that can't be had here).
// It opens the device end of a pseudo-terminal pair and runs the ROM's receive loop on a thread.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace BootRomStandIn
{
    public abstract class SerialBootRom : IDisposable
    {
        protected readonly SerialPort Port;
        private readonly Thread thread;
        private readonly ManualResetEvent ended = new ManualResetEvent(false);
        protected volatile bool Stopping;

        protected SerialBootRom(string portPath)
        {
            Port = new SerialPort(portPath, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
            Port.Open();
            // A transfer broken off (a read timing out mid-command, the port closing) ends the ROM's loop.
            thread = new Thread(() => { try { Run(); } catch (Exception) { } finally { ended.Set(); } }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>The ROM's work; returns when the boot is over.</summary>
        protected abstract void Run();

        /// <summary>True once the ROM has finished (or given up) within the timeout.</summary>
        public bool WaitForEnd(int timeoutMs) => ended.WaitOne(timeoutMs);

        /// <summary>Reads exactly count bytes, waiting up to timeoutMs in all.</summary>
        protected byte[] ReadExact(int count, int timeoutMs = 2000)
        {
            byte[] buf = new byte[count];
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            for (int got = 0; got < count;)
            {
                try { got += Port.Read(buf, got, count - got); }
                catch (TimeoutException) { if (Stopping || DateTime.Now > end) throw; }
            }
            return buf;
        }

        /// <summary>One byte, or -1 after the port's short read timeout.</summary>
        protected int TryReadByte()
        {
            try { return Port.ReadByte(); }
            catch (TimeoutException) { return -1; }
        }

        protected void Write(byte[] data) => Port.Write(data, 0, data.Length);

        public void Dispose()
        {
            Stopping = true;
            ended.WaitOne(3000);
            try { Port.Close(); } catch (IOException) { }
        }
    }
}
