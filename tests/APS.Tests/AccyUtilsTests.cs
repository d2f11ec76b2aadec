/*
 * Runs rs232Device and AccyUtils against StandInAccessory over a SerialPair, with the device on
 * PortA and the accessory on PortB. Replies travel from the accessory through the port's data
 * event to Receiver.ReadUSBData. ReadUSBData reads everything waiting, splits it into frames with
 * Scan and keeps those whose CRC checks. Tests then poll Receiver.WaitFor for the reply opcode.
 * Other tests call the buffer readers, CRC, string helpers and hex file check directly, and run
 * the external-tool helpers against small /bin/sh scripts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using AccessoryStandIn;
using accyUtils;
using rs232;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// rs232Device and AccyUtils as 003 calls them, against the stand-in accessory on a pty pair.
    /// </summary>
    public class AccyUtilsTests
    {
        /// <summary>
        /// The receive side of 003 (Main.ReadUSBData, and the frame scan of Upgrade/Audio
        /// ProcessUSBData): reads the SerialPort that raised the event and keeps each frame whose
        /// CRC checks.
        /// </summary>
        private sealed class Receiver
        {
            /// <summary>
            /// Written by the port's event handler and read by the test thread, so each use here
            /// locks the list itself.
            /// </summary>
            public readonly List<byte[]> Frames = new List<byte[]>();

            public void ReadUSBData(object sender, EventArgs ea)
            {
                // Each read is scanned on its own, and Scan drops a frame that is cut off, so the
                // pause lets a whole reply gather before BytesToRead is taken.
                Thread.Sleep(20);
                SerialPort port = (SerialPort)sender;
                int bytesToRead = port.BytesToRead;
                if (bytesToRead > 0)
                {
                    byte[] data = new byte[bytesToRead];
                    port.Read(data, 0, bytesToRead);
                    List<byte[]> frames = Scan(data);
                    lock (Frames)
                        Frames.AddRange(frames);
                }
            }

            /// <summary>
            /// Polls up to 300 times at 10 ms, about 3 seconds, for the first kept frame whose byte
            /// 8, the first payload byte, equals opcode. The frame stays in the list, so a later
            /// wait for the same opcode finds the old frame unless the list is cleared first.
            /// </summary>
            public byte[] WaitFor(byte opcode)
            {
                for (int i = 0; i < 300; i++)
                {
                    lock (Frames)
                    {
                        byte[] frame = Frames.FirstOrDefault(f => f.Length > 8 && f[8] == opcode);
                        if (frame != null)
                            return frame;
                    }
                    Thread.Sleep(10);
                }
                throw new TimeoutException("no reply 0x" + opcode.ToString("X2"));
            }
        }

        /// <summary>
        /// The scan loop of Upgrade.xaml.cs ProcessUSBData.
        /// </summary>
        private static List<byte[]> Scan(byte[] rxBuffer)
        {
            // A frame is a big-endian 0xF800 marker, packet type, transaction byte, 16-bit
            // transaction ID, 16-bit payload length, the payload and a 16-bit CRC. For example, F8
            // 00 00 00 00 00 00 02 C2 00 plus a CRC is a 12-byte frame with payload C2 00.
            List<byte[]> frames = new List<byte[]>();
            byte byteData = 0, packetType = 0, transactionID = 0;
            UInt16 ACMPId = 0, ACMPTransId = 0, ACMPLength = 0, RxCRC = 0;
            int recvBufferIdx = 0;
            int recvBufferLen = rxBuffer.Length;
            // Caps the loop at ten steps per byte plus ten, so a reader that stops advancing
            // throws instead of spinning forever.
            int guard = 0;
            while (recvBufferLen > 0)
            {
                if (++guard > 10 * rxBuffer.Length + 10)
                    throw new InvalidOperationException("scan does not end");
                // Peek returns 0 when a byte is there and moves neither index nor count, so the
                // lead byte is consumed by the 16-bit read below, not here.
                if (AccyUtils.buffer_peek_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData) == 0)
                {
                    if ((byteData == 0xF8) || (byteData == 0xFB))
                    {
                        AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPId);
                        // A pair other than F8 00 is dropped whole, two bytes at once, and the
                        // scan resumes after it.
                        if (ACMPId != 0xF800)
                            continue;
                        AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref packetType);
                        AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref transactionID);
                        AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPTransId);
                        AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPLength);
                        // The copy holds 8 header bytes, the payload and 2 CRC bytes, so a length
                        // of 2 gives 12 bytes.
                        byte[] recvDataPacket = new byte[10 + ACMPLength];
                        AccyUtils.writeUInt16(recvDataPacket, 0, ACMPId);
                        AccyUtils.writeByte(recvDataPacket, 2, packetType);
                        AccyUtils.writeByte(recvDataPacket, 3, transactionID);
                        AccyUtils.writeUInt16(recvDataPacket, 4, ACMPTransId);
                        AccyUtils.writeUInt16(recvDataPacket, 6, ACMPLength);
                        // If the data ends early, the reads fail and leave byteData as it was; the
                        // truncation test expects such a copy to fail the CRC check below.
                        for (int idx = 0; idx < ACMPLength; idx++)
                        {
                            AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData);
                            AccyUtils.writeByte(recvDataPacket, idx + 8, byteData);
                        }
                        AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref RxCRC);
                        AccyUtils.writeUInt16(recvDataPacket, ACMPLength + 8, RxCRC);
                        // The CRC covers the first ACMPLength + 8 bytes, seeded 0xFFFF; a mismatch
                        // drops the frame without rewinding, so its bytes are not scanned again.
                        if (AccyUtils.CalculateCRC(recvDataPacket, ACMPLength + 8, 0xFFFF) != RxCRC)
                            continue;
                        frames.Add(recvDataPacket);
                        continue;
                    }
                }
                // Bytes that cannot start a frame are consumed one at a time; a failed read at the
                // end sets the remaining count to 0, which ends the loop.
                AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData);
            }
            return frames;
        }

        private static rs232Device Connect(SerialPair pair, Receiver rx)
        {
            rs232Device device = null;
            // 115200 baud, 8 data bits, no parity and one stop bit; the handler is attached only
            // after the port is open.
            Assert.True(AccyUtils.ConnectRS232(ref device, pair.PortA, 115200, 8, Parity.None, StopBits.One));
            device.dataReceivedEvent += new SerialDataReceivedEventHandler(rx.ReadUSBData);
            return device;
        }

        [Fact]
        public void GetDeviceInfo_VersionReplyArrivesThroughDataReceivedEvent()
        {
            using (SerialPair pair = new SerialPair())
            using (StandInAccessory accy = new StandInAccessory(pair.PortB) { Version = "R02.10.07_AB12" })
            {
                Receiver rx = new Receiver();
                rs232Device device = Connect(pair, rx);
                Assert.True(device.isDeviceConnected());

                AccyUtils.GetDeviceInfo(device);

                // Main.xaml.cs ProcessUSBData (0xC2) and deviceInformationWorker_DoWork.
                byte[] packet = rx.WaitFor(0xC2);
                // Byte 9 holds the length of the version text, which starts at byte 10;
                // R02.10.07_AB12 splits at the underscore to R02.10.07, and byte 2, the packet
                // type, must be 0.
                byte[] deviceInfo = new byte[packet[9]];
                Array.Copy(packet, 10, deviceInfo, 0, packet[9]);
                Assert.Equal(0, packet[2]);
                Assert.Equal("R02.10.07", AccyUtils.ByteArrayToString(deviceInfo).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0]);

                AccyUtils.DisconnectRS232(ref device);
                Assert.False(device.isDeviceConnected());
                // A second disconnect of an already closed device must not throw.
                AccyUtils.DisconnectRS232(ref device);
            }
        }

        [Fact]
        public void RequestWithWrongCrc_IsNotAnswered_NextValidOneIs()
        {
            using (SerialPair pair = new SerialPair())
            using (StandInAccessory accy = new StandInAccessory(pair.PortB))
            {
                Receiver rx = new Receiver();
                rs232Device device = Connect(pair, rx);
                // Requests carry nine bytes besides the payload, so one opcode byte needs ten.
                byte[] request = new byte[9 + 1];
                AccyUtils.ConstructACMPRequest(request, 0, 0, 0, new byte[] { 0xC2 });
                // Flipping the low bit of the last byte, part of the CRC, makes the accessory
                // reject the request without replying.
                request[request.Length - 1] ^= 0x01;
                device.writeData(request);

                AccyUtils.GetDeviceInfo(device);

                rx.WaitFor(0xC2);
                // Gives a reply to the bad request time to show up if one were sent; only the
                // reply to GetDeviceInfo may be there.
                Thread.Sleep(100);
                Assert.Single(rx.Frames);
                Assert.Equal(1, accy.RejectedRequests);
                // The accessory counts the bad request but records only the good one.
                Assert.Single(accy.Requests);
                AccyUtils.DisconnectRS232(ref device);
            }
        }

        [Fact]
        public void ModeAccessAndChecksumCommands_ReachTheAccessoryInTheFormsTheCallersRead()
        {
            using (SerialPair pair = new SerialPair())
            using (StandInAccessory accy = new StandInAccessory(pair.PortB) { FirmwareChecksum = new byte[] { 0x12, 0x34, 0xAB, 0xCD } })
            {
                Receiver rx = new Receiver();
                rs232Device device = Connect(pair, rx);

                // Entering test mode answers with opcode 0x81 and switches the accessory's mode.
                AccyUtils.EnterAtmelTestMode(device);
                rx.WaitFor(0x81);
                Assert.Equal("TEST_OEM_MODE", accy.Mode);

                // Audio.xaml.cs EnableAccess builds the Bluetooth form by hand: type 3, 81 03 len "Public".
                byte[] handBuilt = new byte[9 + 9];
                // A request's payload starts at byte 7, which is why the comparison below skips
                // seven bytes and takes the nine payload bytes.
                AccyUtils.ConstructACMPRequest(handBuilt, 0x03, 0x00, 0x00, new byte[] { 0x81, 0x03, 6, (byte)'P', (byte)'u', (byte)'b', (byte)'l', (byte)'i', (byte)'c' });
                // WaitFor returns the first match, and the test-mode reply also has opcode 0x81,
                // so the list is emptied to catch the new reply.
                lock (rx.Frames) rx.Frames.Clear();
                AccyUtils.EnableAccessUSB(device, AccyUtils.TestCommands.Access_Types.ENABLE_ACCYS, "Public");
                byte[] reply = rx.WaitFor(0x81);
                Assert.Equal(handBuilt.Skip(7).Take(9), accy.Requests.Last());
                // EnableAccessUSB must send packet type 3, as the hand-built request does.
                Assert.Equal(0x03, accy.RequestTypes.Last());
                // Audio.xaml.cs ProcessUSBData publishes a frame whose byte 3 is ACK or NACK; callers test byte 2.
                Assert.Equal((byte)AccyUtils.TestCommands.AccsMode.ACK, reply[3]);
                Assert.Equal((byte)AccyUtils.TestCommands.AccsMode.ACK, reply[2]);

                // Upgrade.xaml.cs ProcessUSBData (0x86): count at 14, checksum from 15.
                AccyUtils.GetDeviceFWChecksum(device, "00000100");
                // The accessory's checksum 12 34 AB CD comes back as the text 1234ABCD.
                reply = rx.WaitFor(0x86);
                byte[] deviceInfo = new byte[reply[14]];
                Array.Copy(reply, 15, deviceInfo, 0, reply[14]);
                Assert.Equal("1234ABCD", AccyUtils.ByteArrayToHexString(deviceInfo));
                // The address text 00000100 goes out as four big-endian bytes after opcode 0x86.
                Assert.Equal(new byte[] { 0x86, 0x00, 0x00, 0x01, 0x00 }, accy.Requests.Last());

                // CSR mode answers with opcode 0xC1; no clear is needed because no earlier frame
                // has that opcode.
                AccyUtils.EnterCSRMode(device);
                rx.WaitFor(0xC1);
                Assert.Equal("CSR_OT_MODE", accy.Mode);
                AccyUtils.DisconnectRS232(ref device);
            }
        }

        [Fact]
        public void IdentifyDevice_LightsEachConfiguredLedInTurn()
        {
            using (SerialPair pair = new SerialPair())
            using (StandInAccessory accy = new StandInAccessory(pair.PortB))
            {
                // Main.xaml.cs deviceIdentifyWorker_DoWork: connect, identify with the config's LEDs, disconnect.
                rs232Device device = null;
                Assert.True(AccyUtils.ConnectRS232(ref device, pair.PortA, 115200, 8, Parity.None, StopBits.One));
                // IdentifyDevice switches each named LED on and then off, in list order.
                AccyUtils.IdentifyDevice(ref device, new[] { "RED", "GREEN" });
                AccyUtils.DisconnectRS232(ref device);

                // The device is already closed, so the requests were written before this point;
                // the loop waits up to about a second for the accessory to record all four.
                for (int i = 0; i < 100 && accy.LedRequests.Count < 4; i++)
                    Thread.Sleep(10);
                Assert.Equal(new[] { "RED:1", "RED:0", "GREEN:1", "GREEN:0" }, accy.LedRequests.Select(l => l.Key + ":" + l.Value));
            }
        }

        [Fact]
        public void ConnectRS232_MissingPort_ReturnsFalse_DisconnectOfNullIsHarmless()
        {
            rs232Device device = null;
            // A port that does not exist gives false, yet device is set to an unconnected
            // rs232Device rather than left null, and writing to it throws
            // InvalidOperationException.
            Assert.False(AccyUtils.ConnectRS232(ref device, "/nonexistent/aps-port", 115200, 8, Parity.None, StopBits.One));
            Assert.False(device.isDeviceConnected());
            Assert.Throws<InvalidOperationException>(() => device.writeData(new byte[] { 0 }));
            rs232Device none = null;
            // Disconnecting a null reference must not throw.
            AccyUtils.DisconnectRS232(ref none);
        }

        [Fact]
        public void BufferReaders_EndTheScanAtTheEndOfTheData()
        {
            // Twelve bytes: the F8 00 marker, zero type and IDs, length 2 at bytes 6 and 7,
            // payload C2 00, and the CRC of the first ten bytes at 10 and 11.
            byte[] frame = new byte[10 + 2];
            frame[0] = 0xF8;
            frame[7] = 2;
            frame[8] = 0xC2;
            AccyUtils.writeUInt16(frame, 10, AccyUtils.CalculateCRC(frame, 10, 0xFFFF));
            Assert.Single(Scan(frame));

            // Every truncation, from one byte to eleven, yields no frame.
            for (int cut = 1; cut < frame.Length; cut++)
                Assert.Empty(Scan(frame.Take(cut).ToArray()));
            // Leading junk and a trailing lone F8 lead byte still leave exactly one frame.
            Assert.Single(Scan(new byte[] { 0x00, 0x11 }.Concat(frame).Concat(new byte[] { 0xF8 }).ToArray()));

            int index = 1, remaining = 1;
            byte b = 0x55;
            UInt16 u = 0x1234;
            // Peek with one byte left reads frame[1], 0x00, and moves neither index nor count.
            Assert.Equal(0, AccyUtils.buffer_peek_u8(frame, ref index, ref remaining, ref b));
            Assert.Equal((1, 1, (byte)0x00), (index, remaining, b));
            // A 16-bit read with one byte left fails with a nonzero result, sets the remaining
            // count to 0 and leaves u unchanged; Scan relies on that count to end its loop.
            Assert.NotEqual(0, AccyUtils.buffer_read_u16(frame, ref index, ref remaining, ref u));
            Assert.Equal((0, (UInt16)0x1234), (remaining, u));
        }

        [Fact]
        public void CalculateCRC_ChainsAcrossChunks()
        {
            // The 0x29B1 check below covers only the first nine characters.
            byte[] data = Encoding.ASCII.GetBytes("123456789ABCDEF");
            // Frames are seeded 0xFFFF; upgrade chunks chain the previous result from 0.
            Assert.Equal(0x29B1, AccyUtils.CalculateCRC(data, 9, 0xFFFF));
            // A CRC result can seed the next call: the CRC of the first six bytes from 0, used as
            // the seed over the remaining nine, equals the CRC of all fifteen from 0.
            ushort first = AccyUtils.CalculateCRC(data, 6, 0);
            Assert.Equal(AccyUtils.CalculateCRC(data, data.Length, 0), AccyUtils.CalculateCRC(data.Skip(6).ToArray(), data.Length - 6, first));
        }

        [Fact]
        public void StringHelpers_AsTheCallersUseThem()
        {
            // Null gives an empty string; bytes come out as two uppercase hex digits each with
            // nothing between them, as the 800F00 run shows.
            Assert.Equal(string.Empty, AccyUtils.ByteArrayToHexString(null));
            Assert.Contains("800F00", AccyUtils.ByteArrayToHexString(new byte[] { 0x12, 0x80, 0x0F, 0x00, 0xAB }));
            // Each pair of hex digits becomes one byte.
            Assert.Equal(new byte[] { 0x00, 0x0F, 0xC0 }, AccyUtils.HexStringToByteArray("000F" + string.Format("{0:X2}", (byte)0xC0)));
            Assert.Equal("00:1A:7D:DA:71:13", "001A7DDA7113".MacWithColons());
            // Hex digits pass in either case; the 0x prefix fails because of the x.
            Assert.True(AccyUtils.IsHex("00fF"));
            Assert.False(AccyUtils.IsHex("0x1"));
            Assert.Equal("OK", AccyUtils.ByteArrayToString(Encoding.ASCII.GetBytes("OK"), 0, AccyUtils.Bluetooth.OK.Length));
            byte[] xnl = { 0x00, 0x02, 0xB4, 0x1D, 0xFF };
            // NiblerDecode reverses NiblerEncode for these bytes, including 0x00 and 0xFF, and
            // returns null for the second input rather than throwing.
            Assert.Equal(xnl, AccyUtils.Bluetooth.NiblerDecode(AccyUtils.Bluetooth.NiblerEncode(xnl)));
            Assert.Null(AccyUtils.Bluetooth.NiblerDecode(Encoding.ASCII.GetBytes("0G")));
        }

        [Fact]
        public void HexFileIsValid_AcceptsIntelHex_RefusesBadRecordChecksum()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aps-hex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string good = Path.Combine(dir, "good.hex");
                string bad = Path.Combine(dir, "bad.hex");
                // The two files differ only in the last digit of the first record's checksum.
                File.WriteAllText(good, ":0B0010006164647265737320676170A7\r\n:00000001FF\r\n");
                File.WriteAllText(bad, ":0B0010006164647265737320676170A8\r\n:00000001FF\r\n");
                Assert.True(AccyUtils.HexFileIsValid(good));
                Assert.False(AccyUtils.HexFileIsValid(bad));
                // A missing file gives false rather than an exception.
                Assert.False(AccyUtils.HexFileIsValid(Path.Combine(dir, "missing.hex")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ExternalTools_RunFromTheInstallFolder_FalseWhenMissingFailingOrLate()
        {
            // A missing firmware file gives false.
            Assert.False(AccyUtils.UpgradeAtmel("/nonexistent/fw.hex", "AT90USB1287", 1));

            string dir = Path.Combine(Path.GetTempPath(), "aps-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // UpgradeCSR looks for DFUWizard.exe in the given folder and returns false when it
                // is not there.
                Assert.False(AccyUtils.UpgradeCSR(dir, "fw.dfu", 1));

                string wizard = Path.Combine(dir, "DFUWizard.exe");
                // The script writes its first argument to args.txt in its working folder; reading
                // that file from dir shows the firmware path is passed and the tool runs in that
                // folder.
                WriteScript(wizard, "echo \"$1\" > args.txt");
                Assert.True(AccyUtils.UpgradeCSR(dir, "/x/fw.dfu", 5));
                Assert.Equal("/x/fw.dfu", File.ReadAllText(Path.Combine(dir, "args.txt")).Trim());
                // A nonzero exit code gives false.
                WriteScript(wizard, "exit 1");
                Assert.False(AccyUtils.UpgradeCSR(dir, "/x/fw.dfu", 5));
                // With a limit of 1 and a script that sleeps 3 seconds, UpgradeCSR must give up
                // and return false well before the script would finish.
                WriteScript(wizard, "sleep 3");
                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(AccyUtils.UpgradeCSR(dir, "/x/fw.dfu", 1));
                Assert.True(watch.ElapsedMilliseconds < 2500);

                // pscli.exe gets the output file as its fourth argument. The &028a line lists
                // 0001, 000a and 0042: 0001 maps to English, 000a still finds the 000A key, and
                // 0042 has no entry and is skipped. The &0001 line is not used, so Spanish does
                // not appear.
                WriteScript(Path.Combine(dir, "pscli.exe"), "printf '&0001 = 0003\\n&028a = 0001 000a 0042\\n' > \"$4\"");
                List<string> languages = AccyUtils.GetLanguageInfo(null, dir, 5000, new Dictionary<string, string> {
                    { "0001", "English" }, { "0003", "Spanish" }, { "000A", "Russian" } });
                Assert.Equal(new[] { "English", "Russian" }, languages);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Writes a /bin/sh script under the given name, .exe included, and makes it executable by
        /// its owner so the process launch can run it.
        /// </summary>
        private static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
