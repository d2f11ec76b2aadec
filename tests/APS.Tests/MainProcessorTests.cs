/*
 * Tests FlashRadio writing file-system images over TCP to a StandInRadio: a full write with
 * progress and logging, a transfer the radio fails, and a locked radio that must be unlocked
 * mid-write. It also checks that FZapProcessor's public calls stop at the licence check with 254.
 * Images are a 256-byte path field followed by the file content. Content comes from a fixed seed,
 * so each call returns the same bytes and can serve as the expected file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;
using RalroMex.SubscriberTools.MainProcessor;
using XcmpRadioStandIn;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// MainProcessor: the licence check, and flashing a file-system image over TCP to a stand-in
    /// radio (the part behind the licence check).
    /// </summary>
    public class MainProcessorTests
    {
        private const string PATH = "/fs/app.bin";

        /// <summary>
        /// A file-system image: the 256-byte null-terminated path field, then the file.
        /// </summary>
        private static Image FileSystemImage(byte[] content)
        {
            // The array starts zeroed, so the bytes after the path act as its terminator.
            byte[] data = new byte[256 + content.Length];
            Encoding.ASCII.GetBytes(PATH).CopyTo(data, 0);
            content.CopyTo(data, 256);
            Image image = new Image { IType = XCMP.BOOTFTYPE.FILESYSTEM, ImageName = "fs", ImageVersion = "R01.00.00" };
            image.Data = data;
            return image;
        }

        private static byte[] Content()
        {
            // 4000 bytes: three TCP transfers of 1350, 1350 and 1300 bytes.
            byte[] content = new byte[4000];
            // A fixed seed makes every call return identical bytes, so a second call gives the
            // expected file.
            new Random(7).NextBytes(content);
            return content;
        }

        [Fact]
        public void WriteRadioOverTcpWritesTheFileSystemImageAndReportsProgress()
        {
            using (StandInRadio radio = new StandInRadio())
            using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", radio.Port))
            {
                connection.Open();
                uint total = 0, value = 0;
                List<string> log = new List<string>();
                MemoryStream fileLog = new MemoryStream();
                // One logging service for both images, as FZapProcessor hands it on; each image
                // disposes it when it ends.
                LoggingService logService = new LoggingService(new StreamWriter(fileLog));
                FlashRadio flash = new FlashRadio(connection, log.Add, (t, v, now, start) => { total = t; value = v; }, () => { }, logService);

                // Both images target the same path, so the 4000-byte second image replaces the
                // 10-byte first one.
                flash.WriteRadio(new[] { FileSystemImage(new byte[10]), FileSystemImage(Content()) });

                Assert.Equal(Content(), radio.Files[PATH]);
                Assert.Empty(radio.Errors);
                // Progress ends at the last image's size, not at the sum of both.
                Assert.Equal(4000u, total);
                Assert.Equal(4000u, value);
                Assert.Contains("Flash Successful\r\n", log);
                string logged = Encoding.ASCII.GetString(fileLog.ToArray());
                // Split yields one more piece than the number of matches, so minus one counts the
                // phrase, once per image.
                Assert.Equal(2, logged.Split("Starting File Sytem Write").Length - 1);
            }
        }

        [Fact]
        public void WriteRadioStopsWhenTheRadioAnswersAnError()
        {
            using (StandInRadio radio = new StandInRadio { FailTransferWith = 19 })
            using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", radio.Port))
            {
                connection.Open();
                FlashRadio flash = new FlashRadio(connection, msg => { }, (t, v, now, start) => { }, () => { });

                var ex = Assert.Throws<FZapExceptionClass>(() => flash.WriteRadio(new[] { FileSystemImage(Content()) }));

                Assert.Equal((int)Status.MODEL_COMM, ex.ErrorCode);
                // The failed transfer leaves no file at the path.
                Assert.False(radio.Files.ContainsKey(PATH));
            }
        }

        [Fact]
        public void WriteRadioUnlocksARadioThatAnswersLockedAndSendsAgain()
        {
            using (StandInRadio radio = new StandInRadio { Locked = true })
            using (TcpIpConnection connection = new TcpIpConnection("127.0.0.1", radio.Port))
            {
                connection.Open();
                int unlocks = 0;
                // The first call (before the first image) leaves the radio locked, so the file
                // access is answered "security locked" and the flasher must unlock and resend.
                UnlockRadioDelegate unlock = () =>
                {
                    // The first call is a no-op; only a later call performs the real unlock.
                    if (++unlocks == 1) return;
                    XCMPprocessor xp = new XCMPprocessor();
                    xp.SendXCMPoverTCPConnection(connection, xp.CreateXcmpSecurityReadRadioKeyRequest());
                    // Skips the reply's first three bytes and sends the rest back as the unlock
                    // key.
                    byte[] key = xp.ReadXCMPfromTCPConnection(connection).AsSpan(3).ToArray();
                    xp.SendXCMPoverTCPConnection(connection, xp.CreateXcmpSecurityUnlockRequest(key));
                    xp.XCMPAnalyseMsg(xp.ReadXCMPfromTCPConnection(connection));
                };
                FlashRadio flash = new FlashRadio(connection, msg => { }, (t, v, now, start) => { }, unlock);

                flash.WriteRadio(new[] { FileSystemImage(Content()) });

                // Exactly two calls: the initial one and one more after the locked answer.
                Assert.Equal(2, unlocks);
                Assert.Equal(Content(), radio.Files[PATH]);
            }
        }

        [Fact]
        public void FZapProcessorCallsFailTheLicenceCheckWith254()
        {
            // As the upgrade page creates it: no log or progress functions.
            FZapProcessor processor = new FZapProcessor(Platform.LogicalChannelCOM, "COM1", null, null);

            // Each of the three public calls fails with 254 before touching the COM port.
            Assert.Equal(254, Assert.Throws<FZapExceptionClass>(() => processor.PerformRadioReset()).ErrorCode);
            Assert.Equal(254, Assert.Throws<FZapExceptionClass>(() => processor.FlashRadio(null, new Queue<string>())).ErrorCode);
            Assert.Equal(254, Assert.Throws<FZapExceptionClass>(() => processor.WriteSerialNumOrMacAddress("1234567890", SerialNumberType.RadioSerialNumber)).ErrorCode);
        }
    }
}
