using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BootRomStandIn;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;
using RalroMex.SubscriberTools.MainProcessor;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// Blank flashing over UART, through the flashers BlankFlashFactory makes for the platform (the
    /// licence check in FZapProcessor's public calls lies before this), against stand-in boot ROMs.
    /// </summary>
    public class BlankFlashXmodemTests
    {
        /// <summary>
        /// Worked sizes: 100 bytes fill one 128-byte block with 28 padding bytes, and 3000 bytes
        /// take (3000 + 1023) / 1024 = 3 blocks, so 3072 bytes arrive with 72 of padding.
        /// </summary>
        [Theory]
        [InlineData(100, 128)]   // fits one 128-byte SOH block
        [InlineData(3000, 1024)] // 1K STX blocks, the last one padded
        public async Task TPG2200_SendsTheImageByXmodemToTheBootRom(int size, int blockSize)
        {
            // Seeding Random with the size makes each case's payload the same on every run.
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            // A concurrent queue because the progress callback runs on the flasher's worker task
            // while the test thread reads it afterwards.
            var progress = new ConcurrentQueue<uint>();
            using (var pair = new SerialPair())
            using (var rom = new XmodemBootRom(pair.PortB))
            {
                using IBlankFlash flasher = new BlankFlashFactory().CreateBlankFlasher(new Image { Flags = 0x01, Data = data }, pair.PortA,
                    (total, value, now, start) => progress.Enqueue(value), msg => { }, Platform.TPG2200);
                // PerformFlash blocks, so it runs on a pool thread and the test can bound it with
                // a timeout.
                var flash = Task.Run(() => flasher.PerformFlash());
                // WhenAny returns whichever task ends first; if the 15 s delay wins, this fails
                // rather than awaiting a flash that may never end.
                Assert.Same(flash, await Task.WhenAny(flash, Task.Delay(15000)));
                Assert.Equal(Status.FZAPI_BLANK_FLASH_SUCCESSFUL, await flash);
                // The flasher can return before the ROM's side has seen the end of the transfer,
                // so the ROM gets up to 2 s to reach its end state.
                Assert.True(rom.WaitForEnd(2000) && rom.Completed);
                Assert.Equal(0, rom.RefusedBlocks);
                byte[] received = rom.Received;
                // Length rounds up to a whole number of blocks, e.g. 3000 with 1024-byte blocks
                // gives 3072.
                Assert.Equal((size + blockSize - 1) / blockSize * blockSize, received.Length);
                Assert.Equal(data, received.Take(size));
                // Every byte past the payload must be the 0x1A padding byte.
                Assert.All(received.Skip(size), b => Assert.Equal(0x1A, b));
                // The final progress report carries the full image size, not the padded length.
                Assert.Equal((uint)size, progress.Last());
            }
        }
    }

    public class BlankFlashAisTests
    {
        /// <summary>
        /// Writes one 32-bit word in BitConverter's byte order, the machine's own.
        /// </summary>
        private static void Word(MemoryStream ais, uint w) => ais.Write(BitConverter.GetBytes(w), 0, 4);

        /// <summary>
        /// Appends one section-load record: the command word, load address, byte count, the data,
        /// then zero padding so the next word starts on a 4-byte boundary.
        /// </summary>
        private static void SectionLoad(MemoryStream ais, uint address, byte[] data)
        {
            Word(ais, 0x58535901);
            Word(ais, address);
            Word(ais, (uint)data.Length);
            ais.Write(data, 0, data.Length);
            // Pads by (4 - length % 4) % 4: the 6-byte table gets 2 zero bytes, the 3000-byte code
            // none.
            ais.Write(new byte[(4 - data.Length % 4) % 4], 0, (4 - data.Length % 4) % 4);
        }

        /// <summary>
        /// Same image flags and MPC111 platform for every AIS test; progress is dropped and log
        /// lines are gathered so a test can look for a message.
        /// </summary>
        private static IBlankFlash Flasher(byte[] ais, string port, ConcurrentQueue<string> log) =>
            new BlankFlashFactory().CreateBlankFlasher(new Image { Flags = 0x01, Data = ais }, port,
                (total, value, now, start) => { }, msg => log.Enqueue(msg), Platform.MPC111);

        [Fact]
        public async Task MPC111_BootsTheAisImageAndLoadsItsSections()
        {
            // Two sections of different size, one a multiple of 4 and one not, so both padding
            // paths are used.
            byte[] code = new byte[3000], table = { 1, 2, 3, 4, 5, 6 };
            new Random(7).NextBytes(code);
            var ais = new MemoryStream();
            // The leading word of the image; the next test's image lacks it and is refused.
            Word(ais, 0x41504954);
            SectionLoad(ais, 0x80000000, code);
            SectionLoad(ais, 0x80010000, table);
            // The word before the address the ROM later reports as JumpAddress.
            Word(ais, 0x58535906);
            Word(ais, 0x80000100);
            var log = new ConcurrentQueue<string>();
            using (var pair = new SerialPair())
            using (var rom = new AisBootRom(pair.PortB))
            {
                using IBlankFlash flasher = Flasher(ais.ToArray(), pair.PortA, log);
                var flash = Task.Run(() => flasher.PerformFlash());
                Assert.Same(flash, await Task.WhenAny(flash, Task.Delay(20000)));
                Assert.Equal(Status.FZAPI_BLANK_FLASH_SUCCESSFUL, await flash);
                Assert.True(rom.WaitForEnd(2000));
                // Sections are checked in order, so the ROM must receive them in the order they
                // stand in the image.
                List<KeyValuePair<uint, byte[]>> sections = rom.Sections;
                Assert.Equal(new uint[] { 0x80000000, 0x80010000 }, sections.Select(s => s.Key));
                Assert.Equal(code, sections[0].Value);
                Assert.Equal(table, sections[1].Value);
                Assert.Equal(0x80000100u, rom.JumpAddress);
            }
        }

        [Fact]
        public async Task MPC111_ImageWithoutTheAisMagicWordFails()
        {
            // Sixty-four bytes with none of the expected words.
            byte[] notAis = new byte[64];
            var log = new ConcurrentQueue<string>();
            using (var pair = new SerialPair())
            using (var rom = new AisBootRom(pair.PortB))
            {
                using IBlankFlash flasher = Flasher(notAis, pair.PortA, log);
                var flash = Task.Run(() => flasher.PerformFlash());
                Assert.Same(flash, await Task.WhenAny(flash, Task.Delay(20000)));
                // The flasher reports the refusal by throwing, so awaiting the task rethrows
                // FZapExceptionClass, here with code 252.
                var ex = await Assert.ThrowsAsync<FZapExceptionClass>(() => flash);
                Assert.Equal(252, ex.ErrorCode);
                Assert.Contains(log, m => m.Contains("magic"));
                // The image is refused before any section reaches the ROM.
                Assert.Empty(rom.Sections);
            }
        }
    }
}
