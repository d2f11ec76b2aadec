// Stand-in for a radio's Bluetooth serial port, reached through the InTheHand stand-in as a TCP
// stream to 127.0.0.1:Port. It takes one link at a time, records every byte it receives, sends
// what it is given and can drop the link as a radio going away does.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BluetoothRadioStandIn
{
    public class StandInRadio : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<byte> received = new List<byte>();
        private TcpClient link;

        public StandInRadio()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public byte[] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (received)
                    {
                        link = client;
                        Monitor.PulseAll(received);
                    }
                    byte[] buffer = new byte[1024];
                    int len;
                    try
                    {
                        while ((len = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (received)
                            {
                                received.AddRange(new ArraySegment<byte>(buffer, 0, len));
                                Monitor.PulseAll(received);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    client.Dispose();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Waits until a link is up and at least count bytes have been received.
        /// </summary>
        public bool WaitFor(int count, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (received)
            {
                while (link == null || received.Count < count)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(received, left))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void Send(byte[] data)
        {
            TcpClient current;
            lock (received) current = link;
            current.GetStream().Write(data, 0, data.Length);
        }

        public void CloseLink()
        {
            TcpClient current;
            lock (received)
            {
                current = link;
                link = null;
            }
            if (current != null)
            {
                current.Client.Shutdown(SocketShutdown.Both);
                current.Dispose();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            CloseLink();
        }
    }
}
