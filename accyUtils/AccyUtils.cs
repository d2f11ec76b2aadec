using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using rs232;

namespace accyUtils
{
    /// <summary>
    /// Byte helpers, the accessory command protocol (ACMP) over a serial device, and the Bluetooth
    /// AT/Nibbler helpers. Multi-byte values are big-endian.
    /// ACMP request: F8 00 | type | id | ver | u16 length | payload | CRC16 (9 + payload bytes).
    /// ACMP reply:   F8 00 | status | id | u16 | u16 length | payload | CRC16 (10 + payload bytes).
    /// The CRC covers everything before it and is seeded 0xFFFF.
    /// </summary>
    public static partial class AccyUtils
    {
        private const ushort ACMP_ID = 0xF800;
        private const byte ACMP_TEST_COMMAND = 0x81;    // reply 0x81
        private const byte ACMP_MODE_COMMAND = 0xC1;    // reply 0xC1
        private const byte ACMP_DEVICE_INFO = 0xC2;     // reply 0xC2 length text
        private const byte ACMP_FW_CHECKSUM = 0x86;     // reply 0x86 status addr32 count bytes
        private const byte ACMP_TYPE_TEST = 0x03;       // request type of the 0x81 test commands

        private const byte TEST_MODE = 0x01;            // 0x81 sub-commands next to Access_Types
        private const byte TEST_LED = 0x04;
        private const byte MODE_ATMEL_DFU = 0x01;       // 0xC1 modes
        private const byte MODE_DSP_DFU = 0x02;
        private const byte MODE_CSR = 0x03;

        public enum ConnectionType
        {
            USB,
            BLUETOOTH,
            TYPE_RS232 = USB
        }

        /// <summary>
        /// Mode byte of the 0xB41D wrapper that carries an ACMP request through a radio.
        /// </summary>
        public enum Mode : byte
        {
            MODE_ACCY_RW = 0x01
        }

        public static class TestCommands
        {
            /// <summary>
            /// Reply status: ACK is the success status 0; NACK is 0x0A, the one code no reply
            /// parser counts as an error.
            /// </summary>
            public enum AccsMode : byte
            {
                ACK = 0x00,
                NACK = 0x0A
            }

            /// <summary>
            /// Second byte of the 0x81 access request: 81 type length password.
            /// </summary>
            public enum Access_Types : byte
            {
                USB = 0x02,
                ENABLE_ACCYS = 0x03
            }
        }

        public class AccessoryInfo
        {
            public ushort xnl_address;
            public Dictionary<string, string> info = new Dictionary<string, string>();
        }

        public class RadioInfo
        {
            public Dictionary<string, string> info = new Dictionary<string, string>();
        }

        /// <summary>
        /// apsUtils.BytesBuilder with Clear.
        /// </summary>
        public class BytesBuilder
        {
            private apsUtils.BytesBuilder builder = new apsUtils.BytesBuilder();

            public void Add(byte[] data)
            {
                builder.Add(data);
            }

            public byte[] GetBytes()
            {
                return builder.GetBytes();
            }

            public void Clear()
            {
                builder = new apsUtils.BytesBuilder();
            }
        }

        #region Byte helpers

        /// <summary>
        /// The big-endian writers are accycp.Codeplug's: they ignore an offset out of range.
        /// </summary>
        private static readonly accycp.Codeplug codeplugBytes = new accycp.Codeplug();

        public static void writeByte(byte[] byteArr, int offset, byte value)
        {
            codeplugBytes.writeByte(byteArr, offset, value);
        }

        public static void writeUInt16(byte[] byteArr, int offset, UInt16 value)
        {
            codeplugBytes.writeUInt16(byteArr, offset, value);
        }

        public static void writeUInt32(byte[] byteArr, int offset, UInt32 value)
        {
            codeplugBytes.writeUInt32(byteArr, offset, value);
        }

        public static void copyByteArr(byte[] dst, int dstOffset, byte[] src, int srcOffset, int length)
        {
            Array.Copy(src, srcOffset, dst, dstOffset, length);
        }

        /// <summary>
        /// The buffer readers return 0 and move index/remaining on success. When fewer bytes remain
        /// than asked for, they return -1, leave value alone and set remaining to 0, which ends the
        /// callers' scan loops.
        /// </summary>
        public static int buffer_peek_u8(byte[] buffer, ref int index, ref int remaining, ref byte value)
        {
            if (remaining < 1 || index + 1 > buffer.Length)
            {
                remaining = 0;
                return -1;
            }
            value = buffer[index];
            return 0;
        }

        public static int buffer_read_u8(byte[] buffer, ref int index, ref int remaining, ref byte value)
        {
            if (buffer_peek_u8(buffer, ref index, ref remaining, ref value) != 0)
                return -1;
            index++;
            remaining--;
            return 0;
        }

        public static int buffer_read_u16(byte[] buffer, ref int index, ref int remaining, ref UInt16 value)
        {
            if (remaining < 2 || index + 2 > buffer.Length)
            {
                remaining = 0;
                return -1;
            }
            value = (UInt16)((buffer[index] << 8) | buffer[index + 1]);
            index += 2;
            remaining -= 2;
            return 0;
        }

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, MSB first) over the first len bytes, starting from seed.
        /// Chainable: the CRC of a + b equals the CRC of b seeded with the CRC of a.
        /// </summary>
        public static ushort CalculateCRC(byte[] data, int len, ushort seed)
        {
            ushort crc = seed;
            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc = (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Fills dst (9 + payload.Length bytes) with F8 00 type id ver length payload CRC.
        /// </summary>
        public static void ConstructACMPRequest(byte[] dst, byte type, byte id, byte ver, byte[] payload)
        {
            writeUInt16(dst, 0, ACMP_ID);
            writeByte(dst, 2, type);
            writeByte(dst, 3, id);
            writeByte(dst, 4, ver);
            writeUInt16(dst, 5, (UInt16)payload.Length);
            copyByteArr(dst, 7, payload, 0, payload.Length);
            writeUInt16(dst, 7 + payload.Length, CalculateCRC(dst, 7 + payload.Length, 0xFFFF));
        }

        #endregion

        #region Strings

        public static string ByteArrayToString(byte[] byteArr)
        {
            return Encoding.ASCII.GetString(byteArr);
        }

        /// <summary>
        /// ASCII text of len bytes from offset, cut at the end of the array.
        /// </summary>
        public static string ByteArrayToString(byte[] byteArr, int offset, int len)
        {
            return Encoding.ASCII.GetString(byteArr, offset, Math.Max(0, Math.Min(len, byteArr.Length - offset)));
        }

        /// <summary>
        /// Upper-case hex without separators; null gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] byteArr)
        {
            if (byteArr == null)
                return string.Empty;
            return Convert.ToHexString(byteArr);
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public static byte[] StrToByteArray(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        public static bool IsHex(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            foreach (char c in str)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// "001122AABBCC" gives "00:11:22:AA:BB:CC".
        /// </summary>
        public static string MacWithColons(this string mac)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < mac.Length; i += 2)
            {
                if (i > 0)
                    sb.Append(':');
                sb.Append(mac, i, Math.Min(2, mac.Length - i));
            }
            return sb.ToString();
        }

        #endregion

        #region Serial device

        /// <summary>
        /// Opens port on device, creating the device when it is null. False when the port can't be
        /// opened.
        /// </summary>
        public static bool ConnectRS232(ref rs232Device device, string port, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            try
            {
                if (device == null)
                    device = new rs232Device((SerialDataReceivedEventHandler)null);
                device.deviceConfig.PortName = port;
                device.open(baudRate, dataBits, parity, stopBits);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the device's port; the device itself is kept. A null device is ignored.
        /// </summary>
        public static void DisconnectRS232(ref rs232Device device)
        {
            if (device != null)
                device.close();
        }

        private static void SendACMPRequest(rs232Device device, byte type, byte[] payload)
        {
            byte[] request = new byte[9 + payload.Length];
            ConstructACMPRequest(request, type, 0, 0, payload);
            device.writeData(request);
        }

        /// <summary>
        /// Request carrying a text: opcode command length text (0x81 test commands, 0xC1 CSR mode).
        /// </summary>
        private static void SendTextCommand(rs232Device device, byte type, byte opcode, byte command, string text)
        {
            byte[] payload = new byte[3 + text.Length];
            writeByte(payload, 0, opcode);
            writeByte(payload, 1, command);
            writeByte(payload, 2, (byte)text.Length);
            copyByteArr(payload, 3, StrToByteArray(text), 0, text.Length);
            SendACMPRequest(device, type, payload);
        }

        /// <summary>
        /// Sends "TEST_OEM_MODE"; the device answers 0x81.
        /// </summary>
        public static void EnterAtmelTestMode(rs232Device device)
        {
            SendTextCommand(device, ACMP_TYPE_TEST, ACMP_TEST_COMMAND, TEST_MODE, "TEST_OEM_MODE");
        }

        public static void EnableAccessUSB(rs232Device device, TestCommands.Access_Types type, string password)
        {
            SendTextCommand(device, ACMP_TYPE_TEST, ACMP_TEST_COMMAND, (byte)type, password);
        }

        public static void EnterAtmelDFUMode(rs232Device device)
        {
            SendACMPRequest(device, 0, new byte[] { ACMP_MODE_COMMAND, MODE_ATMEL_DFU });
        }

        public static void EnterDspDFUMode(rs232Device device)
        {
            SendACMPRequest(device, 0, new byte[] { ACMP_MODE_COMMAND, MODE_DSP_DFU });
        }

        /// <summary>
        /// Sends "CSR_OT_MODE" (C1 03 length text); the device answers 0xC1.
        /// </summary>
        public static void EnterCSRMode(rs232Device device)
        {
            SendTextCommand(device, 0, ACMP_MODE_COMMAND, MODE_CSR, "CSR_OT_MODE");
        }

        /// <summary>
        /// Asks for the version text; the reply payload is C2 length text.
        /// </summary>
        public static void GetDeviceInfo(rs232Device device)
        {
            SendACMPRequest(device, 0, new byte[] { ACMP_DEVICE_INFO });
        }

        /// <summary>
        /// csCommand (the product's config column 18) is the hex text of the bytes that follow
        /// 0x86 in the request. The reply payload is 86 status addr32 count checksum.
        /// </summary>
        public static void GetDeviceFWChecksum(rs232Device device, string csCommand)
        {
            byte[] args = IsHex(csCommand) ? HexStringToByteArray(csCommand) : new byte[0];
            byte[] payload = new byte[1 + args.Length];
            writeByte(payload, 0, ACMP_FW_CHECKSUM);
            copyByteArr(payload, 1, args, 0, args.Length);
            SendACMPRequest(device, 0, payload);
        }

        /// <summary>
        /// acmpReq is a complete ACMP codeplug write request; the device answers 0x85.
        /// </summary>
        public static void WriteAtmelCodeplug(rs232Device device, byte[] acmpReq)
        {
            device.writeData(acmpReq);
        }

        /// <summary>
        /// Lights each LED named in leds for half a second, one after the other
        /// (81 04 length name state).
        /// </summary>
        public static void IdentifyDevice(ref rs232Device device, string[] leds)
        {
            foreach (string led in leds)
            {
                foreach (byte state in new byte[] { 1, 0 })
                {
                    byte[] payload = new byte[4 + led.Length];
                    writeByte(payload, 0, ACMP_TEST_COMMAND);
                    writeByte(payload, 1, TEST_LED);
                    writeByte(payload, 2, (byte)led.Length);
                    copyByteArr(payload, 3, StrToByteArray(led), 0, led.Length);
                    writeByte(payload, 3 + led.Length, state);
                    SendACMPRequest(device, ACMP_TYPE_TEST, payload);
                    Thread.Sleep(500);
                }
            }
        }

        #endregion
    }
}
