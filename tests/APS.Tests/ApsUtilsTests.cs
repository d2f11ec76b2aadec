/*
 * Checks BytesBuilder, a growable byte buffer that writes and reads integers in either byte order
 * and parses hex or decimal text. It also checks that CustomExceptionHandler hands each
 * exception's error ID to an ILogApplicationError. IsLittleEndian sets the order for Add and Set
 * calls and for reads without an order argument. The handler test swaps in RecordingLog through
 * reflection to see the IDs and to show that a throwing log is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using apsUtils;
using ssEVENTLOGLib;
using Xunit;

namespace APS.Tests
{
    public class ApsUtilsTests
    {
        [Fact]
        public void BytesBuilderWritesBytesHexTextAndEachWidthInTheChosenOrder()
        {
            BytesBuilder b = new BytesBuilder();
            b.Add(new byte[] { 0xF8, 0x00 });
            // Odd-length hex gets a leading zero, so 1A2 becomes 01 A2, and with the last flag set
            // the bytes are reversed to A2 01; with the hex flag off, 12 is read as decimal and
            // becomes the single byte 12.
            b.Add("1A2", true, false);
            b.Add("1A2", true, true);
            b.Add("12", false, false);
            // IsLittleEndian starts true, so 0x1234 is written 34 12.
            b.Add((short)0x1234);
            b.Add(0x11223344);
            b.Add(0x0102030405060708L);
            b.IsLittleEndian = false;
            b.Add((ushort)0xFF00);
            b.Add(0x11223344u);
            b.Add(0x0102030405060708UL);
            Assert.Equal(new byte[] {
                0xF8, 0x00, 0x01, 0xA2, 0xA2, 0x01, 12,
                0x34, 0x12, 0x44, 0x33, 0x22, 0x11, 8, 7, 6, 5, 4, 3, 2, 1,
                0xFF, 0x00, 0x11, 0x22, 0x33, 0x44, 1, 2, 3, 4, 5, 6, 7, 8 }, b.GetBytes());
        }

        [Fact]
        public void BytesBuilderReadsAndSetsEachWidthWithoutSpreadingTheSignBit()
        {
            BytesBuilder b = new BytesBuilder();
            b.Add(new byte[] { 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF });
            // A false order argument reads big-endian, so 00 00 00 00 FF FF FF FF gives 4294967295
            // with no sign extension; without it, the little-endian default puts the FF bytes on
            // top.
            Assert.Equal(4294967295L, b.GetInt64(0, false));
            Assert.Equal(unchecked((long)0xFFFFFFFF00000000UL), b.GetInt64(0));
            Assert.Equal((ushort)65535, b.GetUInt16(4));
            Assert.Equal(unchecked((uint)-1), b.GetUInt32(4, false));
            // Bytes 3 and 4 are 00 FF: read big-endian they are 0x00FF, and little-endian they are
            // FF 00, which is -256 as a short.
            Assert.Equal((short)0x00FF, b.GetInt16(3, false));
            Assert.Equal((short)-256, b.GetInt16(3));

            b.IsLittleEndian = false;
            b.SetInt32(0, 0x01020304);
            b.SetInt16(4, 0x0506);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xFF, 0xFF }, b.GetBytes());
            Assert.Equal(0x01020304, b.GetInt32(0));
            Assert.Equal(0x0102030405060000L | 0xFFFF, b.GetInt64(0));
            // A true argument reads little-endian even though IsLittleEndian is now false.
            Assert.Equal(0x04030201, b.GetInt32(0, true));
            Assert.Equal(new byte[] { 3, 4, 5 }, b.GetBytes(2, 3));
        }

        [Fact]
        public void BytesBuilderIgnoresRangesThatDoNotFitAndRefusesTextThatIsNotHex()
        {
            BytesBuilder b = new BytesBuilder();
            // A range that runs past the source adds nothing, and neither does null text.
            b.Add(new byte[] { 1, 2, 3 }, 2, 2);
            b.Add(null, false, false);
            Assert.Equal(0, b.Length);

            b.Add(new byte[] { 1, 2, 3 }, 1, 2);
            // Reads and range writes that do not fit give null or are ignored, but SetByte past
            // the end throws.
            Assert.Null(b.GetBytes(1, 2));
            b.SetBytes(new byte[] { 9, 9 }, 0, 2, 1);
            Assert.Equal(new byte[] { 2, 3 }, b.GetBytes());
            Assert.Throws<ArgumentOutOfRangeException>(() => b.SetByte(2, 0));

            Assert.Throws<FormatException>(() => b.Add("12G4", true, false));
            // The bytes parsed before the bad digit stay in the buffer.
            Assert.Equal(new byte[] { 2, 3, 0x12 }, b.GetBytes());
            Assert.Throws<FormatException>(() => b.Add("1A", false, false));
        }

        /// <summary>
        /// Records each error ID and then throws, as a log that cannot be written would.
        /// </summary>
        private class RecordingLog : ILogApplicationError
        {
            public readonly List<uint> Logged = new List<uint>();
            public void LogApplicationError(uint errorId, Exception ex)
            {
                Logged.Add(errorId);
                throw new InvalidOperationException("log unavailable");
            }
            public void Dispose() { }
        }

        [Fact]
        public void ProcessErrorMsgLogsTheErrorIdAndSwallowsALogThatIsUnavailable()
        {
            // The event log stand-in throws here (no Windows event log): nothing reaches the caller.
            using (CustomExceptionHandler real = new CustomExceptionHandler())
            {
                real.ProcessErrorMsg(new Exception("boom"));
            }

            RecordingLog log = new RecordingLog();
            CustomExceptionHandler handler = new CustomExceptionHandler("APS", "APS");
            // Puts the recording log in place of the handler's private field, so renaming
            // logApplicationError breaks this test.
            typeof(CustomExceptionHandler).GetField("logApplicationError", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(handler, log);
            handler.ProcessErrorMsg(new CCustomException(0x42, "apsUtils", "custom"));
            handler.ProcessErrorMsg(new Exception("plain"));
            // The custom exception's own ID is logged, and a plain exception is logged as
            // HRESULT.UNKNOWN; both calls returned although the log threw.
            Assert.Equal(new uint[] { 0x42, (uint)HRESULT.UNKNOWN }, log.Logged);
        }
    }
}
