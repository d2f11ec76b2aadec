namespace RalroMex.SubscriberTools.Library
{
    public static class CRC
    {
        /// <summary>
        /// CRC-32 shifted most significant bit first (polynomial 0x04C11DB7, start 0xFFFFFFFF,
        /// result bit-inverted) over all but the last 4 bytes, which hold the stored CRC.
        /// </summary>
        public static uint CalculateCRC32_BitInverted_BigEndian_UInt32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < data.Length - 4; i++)
            {
                crc ^= (uint)data[i] << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return ~crc;
        }
    }
}
