using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalroMex.SubscriberTools.MainProcessor;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// The TFTP server USBBlankFlash_AM335 starts, on 127.0.0.1 port 69, with the test as the device's
    /// TFTP client. (Blank flashing lies behind the licence check of FZapProcessor's public calls.)
    /// </summary>
    public class TFTPServerTests
    {
        private static readonly IPEndPoint Server = new IPEndPoint(IPAddress.Loopback, 69);

        private static byte[] ReadRequest(string file) =>
            new byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes(file + "\0octet\0")).ToArray();

        private static byte[] Ack(int block) => new byte[] { 0, 4, (byte)(block >> 8), (byte)block };

        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs) Thread.Sleep(10);
            return condition();
        }

        /// <summary>
        /// 1024 bytes are whole 512-byte blocks, so the transfer ends with an empty third block. A
        /// client that sends its request twice before the first block arrives still gets one transfer.
        /// </summary>
        [Theory]
        [InlineData(1300, 1)]
        [InlineData(1024, 1)]
        [InlineData(1300, 2)]
        public void ServesItsDataToAReadRequestAndReportsSuccess(int length, int requests)
        {
            byte[] data = new byte[length];
            new Random(1).NextBytes(data);
            var log = new ConcurrentQueue<string>();
            var server = new TFTPServer("127.0.0.1", data, msg => log.Enqueue(msg), null);
            server.StartTFTPServer();
            try
            {
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Client.ReceiveTimeout = 5000;
                    for (int i = 0; i < requests; i++) client.Send(ReadRequest("bootfile.bin"), Server);
                    var received = new MemoryStream();
                    IPEndPoint transferId = null;
                    int block = 1;
                    for (; ; block++)
                    {
                        IPEndPoint from = null;
                        byte[] packet = client.Receive(ref from);
                        transferId ??= from;
                        if (!from.Equals(transferId))
                        {
                            // Another port than the transfer's: answered "unknown transfer ID".
                            client.Send(new byte[] { 0, 5, 0, 5, 0 }, from);
                            block--;
                            continue;
                        }
                        Assert.Equal(new byte[] { 0, 3, (byte)(block >> 8), (byte)block }, packet.Take(4));
                        received.Write(packet, 4, packet.Length - 4);
                        client.Send(Ack(block), from);
                        if (packet.Length < 4 + 512) break;
                    }
                    Assert.Equal(data, received.ToArray());
                    Assert.Equal(3, block);
                }
                Assert.True(WaitFor(() => log.Any(m => m.Contains("transfered successfully")), 5000));
            }
            finally
            {
                server.StopTFTPServer();
            }
            Assert.True(server.GetTFTPResult());
        }

        /// <summary>
        /// Tftpd32 writes its settings file before it starts the external server, which is absent here.
        /// </summary>
        [Fact]
        public void Tftpd32StartNamesTheGivenBootFileInItsSettings()
        {
            string ini = Directory.GetCurrentDirectory() + "\\tftpd32.ini";
            File.WriteAllLines(ini, new[] { "[DHCP]", "BootFile=bootfile.bin" });
            try
            {
                Assert.ThrowsAny<Exception>(() => new Tftpd32("127.0.0.1", "ramdl.bin", null, false).StartTftpd32App());
                Assert.Contains("BootFile=ramdl.bin", File.ReadAllLines(ini));
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void ClientThatStopsAcknowledgingNewBlocksMakesItReportFailure()
        {
            byte[] data = new byte[2000];
            var log = new ConcurrentQueue<string>();
            var server = new TFTPServer("127.0.0.1", data, msg => log.Enqueue(msg), null);
            server.StartTFTPServer();
            try
            {
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Client.ReceiveTimeout = 2000;
                    client.Send(ReadRequest("bootfile.bin"), Server);
                    // Block 1 is acknowledged, then every block sent again only gets block 1's ACK.
                    int sent = 0;
                    try
                    {
                        for (; sent < 10; sent++)
                        {
                            IPEndPoint from = null;
                            client.Receive(ref from);
                            client.Send(Ack(1), from);
                        }
                    }
                    catch (SocketException) { } // the server has given up: nothing more comes
                    Assert.Equal(4, sent);
                }
                Assert.True(WaitFor(() => !server.GetTFTPResult(), 5000));
            }
            finally
            {
                server.StopTFTPServer();
            }
            Assert.False(server.GetTFTPResult());
            Assert.Contains(log, m => m.Contains("TFTP Transfer Failed"));
        }
    }
}
