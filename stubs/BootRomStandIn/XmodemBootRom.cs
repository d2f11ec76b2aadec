// Stand-in: a boot ROM that receives its boot image by XMODEM / XMODEM-1K in CRC mode (a device that
// can't be had here). It calls for the transfer with 'C', checks each block's number, complement and
// CRC-16, acknowledges good blocks and refuses bad ones, and keeps the data it accepted.
using System.IO;

namespace BootRomStandIn
{
    public sealed class XmodemBootRom : SerialBootRom
    {
        private const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, C = 0x43;
        private readonly MemoryStream received = new MemoryStream();

        /// <summary>The data of the accepted blocks in order, the last block's padding included.</summary>
        public byte[] Received { get { lock (received) return received.ToArray(); } }
        /// <summary>Blocks refused for a wrong number, complement or CRC.</summary>
        public int RefusedBlocks { get; private set; }
        /// <summary>True once the end of transmission was acknowledged.</summary>
        public bool Completed { get; private set; }

        public XmodemBootRom(string portPath) : base(portPath) { }

        protected override void Run()
        {
            byte expected = 1;
            bool started = false;
            while (!Stopping)
            {
                int b = TryReadByte();
                if (b < 0)
                {
                    // Quiet line: keep calling for a CRC-mode transfer until the first block comes.
                    if (!started) Write(new[] { C });
                    continue;
                }
                if (b == EOT && started)
                {
                    Write(new[] { ACK });
                    Completed = true;
                    return;
                }
                int size = b == SOH ? 128 : b == STX ? 1024 : 0;
                if (size == 0) continue;
                started = true;
                byte[] rest = ReadExact(size + 4); // number, complement, data, CRC high, CRC low
                bool good = (byte)(rest[0] + rest[1]) == 0xFF && Crc16(rest, 2, size) == (ushort)(rest[size + 2] << 8 | rest[size + 3]);
                if (good && rest[0] == expected)
                {
                    lock (received) received.Write(rest, 2, size);
                    expected++;
                    Write(new[] { ACK });
                }
                else if (good && rest[0] == (byte)(expected - 1))
                {
                    Write(new[] { ACK }); // the last block again: its ACK was lost
                }
                else
                {
                    RefusedBlocks++;
                    Write(new[] { NAK });
                }
            }
        }

        /// <summary>CRC-16/XMODEM: polynomial 0x1021, start 0, most significant bit first.</summary>
        private static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
