// Stand-in: the serial side shared by the stand-in boot ROMs (a device that can't be had here).
// It opens the device end of a pseudo-terminal pair and runs the ROM's receive loop on a thread.
using System;
using System.Collections.Concurrent;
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
        private readonly BlockingCollection<byte> incoming = new BlockingCollection<byte>();

        protected SerialBootRom(string portPath)
        {
            Port = new SerialPort(portPath, 115200, Parity.None, 8, StopBits.One);
            Port.Open();
            new Thread(ReadPort) { IsBackground = true }.Start();
            // A transfer broken off (a read timing out mid-command, the port closing) ends the ROM's loop.
            thread = new Thread(() => { try { Run(); } catch (Exception) { } finally { ended.Set(); } }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>The ROM's work; returns when the boot is over.</summary>
        protected abstract void Run();

        /// <summary>True once the ROM has finished (or given up) within the timeout.</summary>
        public bool WaitForEnd(int timeoutMs) => ended.WaitOne(timeoutMs);

        /// <summary>
        /// Reads the port with no timeout, so that no byte is lost (a serial read that times out here
        /// can drop bytes already received); closing the port ends it.
        /// </summary>
        private void ReadPort()
        {
            byte[] buf = new byte[4096];
            try
            {
                while (true)
                {
                    int read = Port.Read(buf, 0, buf.Length);
                    for (int i = 0; i < read; i++) incoming.Add(buf[i]);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Reads exactly count bytes, waiting up to timeoutMs in all.</summary>
        protected byte[] ReadExact(int count, int timeoutMs = 2000)
        {
            byte[] buf = new byte[count];
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            for (int got = 0; got < count;)
            {
                if (incoming.TryTake(out buf[got], 100)) got++;
                else if (Stopping || DateTime.Now > end) throw new TimeoutException();
            }
            return buf;
        }

        /// <summary>One byte, or -1 when none comes within 100 ms.</summary>
        protected int TryReadByte() => incoming.TryTake(out byte b, 100) ? b : -1;

        protected void Write(byte[] data) => Port.Write(data, 0, data.Length);

        public void Dispose()
        {
            Stopping = true;
            ended.WaitOne(3000);
            try { Port.Close(); } catch (IOException) { }
        }
    }
}
