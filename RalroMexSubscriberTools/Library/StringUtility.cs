using System;

namespace RalroMex.SubscriberTools.Library
{
    public static class StringUtility
    {
        /// <summary>
        /// Two upper-case hex digits per byte, no separators. A length of 0 takes every byte from
        /// offset to the end of the array.
        /// </summary>
        public static string ConvertByteArrayToHexString(byte[] data, int offset, int length)
        {
            if (length == 0)
            {
                length = data.Length - offset;
            }
            return Convert.ToHexString(data, offset, length);
        }

        /// <summary>
        /// Reads pairs of hex digits (either case) into bytes.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string hex)
        {
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }
    }
}
