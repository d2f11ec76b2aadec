using System;
using System.Collections.Generic;
using System.Text;

namespace accyUtils
{
    public static partial class AccyUtils
    {
        /// <summary>
        /// The AT preamble and XCMP helpers of a Bluetooth link to a radio.
        /// </summary>
        public static class Bluetooth
        {
            public enum States
            {
                START,
                CKPD,
                VER,
                XCMP_OK,
                NIBL_OK,
                XCMP_AUTH,
                COMM
            }

            public static readonly byte[] AT_CKPD = Encoding.ASCII.GetBytes("AT+CKPD=200\r");
            public static readonly byte[] AT_CGMM = Encoding.ASCII.GetBytes("AT+CGMM\r");
            public static readonly byte[] AT_XCMP_0 = Encoding.ASCII.GetBytes("AT+XCMP=0\r");
            public static readonly byte[] AT_NIBBLER_0 = Encoding.ASCII.GetBytes("AT+NIBBLER=0\r");
            public static readonly byte[] OK = Encoding.ASCII.GetBytes("\r\nOK\r\n");

            /// <summary>
            /// XCMP version-info types (request 000F tt) asked of an accessory, with their labels.
            /// </summary>
            public static readonly Dictionary<byte, string> VerInfoAccyDict = new Dictionary<byte, string>()
            {
                { 0xC0, "Product" },
                { 0x00, "SW Version" },
                { 0xC1, "HW Version" }
            };

            /// <summary>
            /// XCMP version-info types asked of the radio.
            /// </summary>
            public static readonly Dictionary<byte, string> VerInfoRadioDict = new Dictionary<byte, string>()
            {
                { 0x00, "SW Version" }
            };

            /// <summary>
            /// XCMP radio-status conditions (request 000E cc) asked of the radio.
            /// </summary>
            public static readonly Dictionary<byte, string> RadioStatusRadioDict = new Dictionary<byte, string>()
            {
                { 0x0D, "Battery Capacity" }
            };

            /// <summary>
            /// Known product-name prefixes and the names shown for them. The program's files name
            /// none, so an accessory's own name text is shown.
            /// </summary>
            public static readonly Dictionary<string, string> ProductNamesDict = new Dictionary<string, string>();

            /// <summary>
            /// Nibbler framing: each byte is sent as its two nibbles, as upper-case hex digits.
            /// </summary>
            public static byte[] NiblerEncode(byte[] data)
            {
                return Encoding.ASCII.GetBytes(Convert.ToHexString(data));
            }

            /// <summary>
            /// Inverse of NiblerEncode; null when data is not whole pairs of hex digits.
            /// </summary>
            public static byte[] NiblerDecode(byte[] data)
            {
                if (data == null || data.Length % 2 != 0)
                    return null;
                string text = Encoding.ASCII.GetString(data);
                if (!IsHex(text) && text.Length > 0)
                    return null;
                return Convert.FromHexString(text);
            }
        }
    }
}
