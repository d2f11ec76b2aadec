using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;
using XcmpRadioStandIn;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// FZapIICommonLibrary: BBF files, XCMP over TCP and SBEP over serial against a stand-in radio.
    /// </summary>
    public class FZapLibraryTests
    {
        /// <summary>
        /// Random is seeded with the size, so two calls with the same size give the same bytes; the
        /// round-trip test relies on this to rebuild the expected data.
        /// </summary>
        private static Image MakeImage(ushort type, ushort flags, uint loadAddr, int size, ushort aue = 0)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            Image image = new Image { AUE = aue, IType = type, Flags = flags, LoadAddr = loadAddr, MemSpacePartition = 2, ImageName = "img" + type, ImageVersion = "R01.02.03" };
            image.Data = data;
            return image;
        }

        /// <summary>
        /// The change function receives the whole file and returns what is written back before
        /// reading, so one helper serves both the plain round trip and the corruption test.
        /// </summary>
        private static Image[] WriteAndRead(Func<byte[], byte[]> change)
        {
            string file = Path.GetTempFileName();
            try
            {
                // Three images of different type, flags, load address and AUE, written in this
                // order.
                new BBFProcessor().WriteBBF(new[] { MakeImage(3, 0, 0, 300), MakeImage(1, 0x08, 0x1000, 64), MakeImage(2, 0, 0, 1000, 2) }, file);
                File.WriteAllBytes(file, change(File.ReadAllBytes(file)));
                return new BBFProcessor().ReadBBF(file);
            }
            finally
            {
                // Runs even when ReadBBF throws, so the temp file never outlives the test.
                File.Delete(file);
            }
        }

        [Fact]
        public void WriteBBFThenReadBBFGivesTheImagesBack()
        {
            Image[] read = WriteAndRead(bytes => bytes);

            Assert.Equal(3, read.Length);
            Assert.Equal(MakeImage(3, 0, 0, 300).Data, read[0].Data);
            Assert.Equal(MakeImage(1, 0x08, 0x1000, 64).Data, read[1].Data);
            // AUE 2: 1000 bytes in 4-byte units, a length that is not a multiple of 16.
            Assert.Equal(MakeImage(2, 0, 0, 1000, 2).Data, read[2].Data);
            // Images come back in the order they were written.
            Assert.Equal(new ushort[] { 3, 1 }, new[] { read[0].IType, read[1].IType });
            Assert.Equal(0x1000u, read[1].LoadAddr);
            // Flags 0x08 on the second image reads back as EraseReqd.
            Assert.True(read[1].EraseReqd);
            Assert.Equal("img3", read[0].ImageName);
        }

        [Fact]
        public void ReadBBFRefusesAFileWithAChangedByteByItsCRC()
        {
            // Byte 600 lies in the first image's data, which nothing but the CRC covers.
            var ex = Assert.Throws<BBFProcessorException>(() => WriteAndRead(bytes => { bytes[600] ^= 0x01; return bytes; }));
            // Both message and detail are checked, so a change to either text breaks this test.
            Assert.Equal("Invalid BBF CRC", ex.Message);
            Assert.Equal("BBF Parsing Failed", ex.DetailInfoforException);
        }

        [Fact]
        public void XcmpVersionRequestOverTcpGetsTheRadioVersion()
        {
            using (StandInRadio radio = new StandInRadio { Version = "R02.05.01" })
            using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", radio.Port))
            {
                connection.Open();
                XCMPprocessor xp = new XCMPprocessor();
                xp.SendXCMPoverTCPConnection(connection, xp.CreateXcmpRadioVersionInfoRequest());
                byte[] reply = xp.ReadXCMPfromTCPConnection(connection);

                Assert.True(xp.XCMPAnalyseMsg(reply));
                Assert.Equal("R02.05.01", xp.ExtractVersionInfofromXCMP(reply));
                Assert.Equal(new byte[] { 0x00, 0x0F, 0x30 }, radio.Received[0]);
            }
        }

        [Fact]
        public void XcmpReplyWithAnErrorCodeRaisesItsStatus()
        {
            using (StandInRadio radio = new StandInRadio { Locked = true })
            using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", radio.Port))
            {
                connection.Open();
                XCMPprocessor xp = new XCMPprocessor();

                // A locked radio answers 6: the status the image flasher unlocks on.
                xp.SendXCMPoverTCPConnection(connection, xp.CreateXcmpRadioResetRequest());
                var locked = Assert.Throws<FZapExceptionClass>(() => xp.XCMPAnalyseMsg(xp.ReadXCMPfromTCPConnection(connection)));
                Assert.Equal((int)Status.SECURITY_LOCKED, locked.ErrorCode);

                // An unlock with a key the radio never gave fails with 1.
                xp.SendXCMPoverTCPConnection(connection, xp.CreateXcmpSecurityUnlockRequest(new byte[32]));
                var failed = Assert.Throws<FZapExceptionClass>(() => xp.XCMPAnalyseMsg(xp.ReadXCMPfromTCPConnection(connection)));
                Assert.Equal((int)Status.ERROR, failed.ErrorCode);
                // The reset sent while locked was refused, so the radio never reset.
                Assert.Equal(0, radio.Resets);
            }
        }

        [Fact]
        public void XcmpReadOverTcpFailsWhenTheRadioClosesTheLinkDuringAReply()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    connection.Open();
                    // The radio announces 5 bytes, sends 1 and closes the link.
                    using (TcpClient radio = listener.AcceptTcpClient())
                    {
                        // The first two bytes announce a 5-byte message, but the using block
                        // closes the socket after one more byte.
                        radio.GetStream().Write(new byte[] { 0x00, 0x05, 0x80 }, 0, 3);
                    }
                    // Run on a task so a read that never returns is cut off by the 5 s wait
                    // instead of hanging the test.
                    Task<byte[]> read = Task.Run(() => new XCMPprocessor().ReadXCMPfromTCPConnection(connection));
                    // Task.Wait wraps the read's exception in an AggregateException; the real
                    // cause is its inner exception.
                    var ex = Assert.Throws<AggregateException>(() => read.Wait(5000));
                    Assert.IsType<IOException>(ex.InnerException);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SbepExchangesAnXcmpRequestAndReplyOverSerial()
        {
            // PortA and PortB are the two linked ends; the radio answers on PortB and the
            // connection talks on PortA.
            using (SerialPair pair = new SerialPair())
            using (StandInRadio radio = new StandInRadio(pair.PortB) { Version = "R03.00.07" })
            using (SerialConnection connection = new SerialConnection(pair.PortA, 115200))
            {
                connection.Open();
                connection.ReadTimeOut = 3000;
                XCMPprocessor xp = new XCMPprocessor();
                byte[] reply = new SBEPProcessor(connection, 65525, null).SendReceiveDataOnSerialConnection(xp.CreateXcmpRadioVersionInfoRequest());

                Assert.Equal("R03.00.07", xp.ExtractVersionInfofromXCMP(reply));
                Assert.Empty(radio.Errors);
            }
        }
    }
}
