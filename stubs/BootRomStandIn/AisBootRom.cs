// Stand-in: a boot ROM in UART AIS boot mode (a device that can't be had here). It announces "BOOTME",
// answers the start word, the ping sync (checking the count and each ping) and each opcode it serves
// (0x585359xx answered as 0x525359xx), collects the sections loaded, and answers "   DONE" to Jump and
// Close. Commands before the syncs and opcodes it does not serve get no answer.
using System;
using System.Collections.Generic;
using System.Text;

namespace BootRomStandIn
{
    public sealed class AisBootRom : SerialBootRom
    {
        private const uint XMT_START = 0x58535441, SECTION_LOAD = 0x58535901, JUMP_CLOSE = 0x58535906, PING = 0x5853590B;
        private readonly List<KeyValuePair<uint, byte[]>> sections = new List<KeyValuePair<uint, byte[]>>();

        /// <summary>The sections loaded, as (load address, data), in order.</summary>
        public List<KeyValuePair<uint, byte[]>> Sections { get { lock (sections) return new List<KeyValuePair<uint, byte[]>>(sections); } }
        /// <summary>The entry point of Jump and Close, once the boot is done.</summary>
        public uint? JumpAddress { get; private set; }

        public AisBootRom(string portPath) : base(portPath) { }

        protected override void Run()
        {
            Write(Encoding.ASCII.GetBytes("BOOTME \0"));
            bool started = false, pinged = false;
            uint window = 0;
            while (!Stopping)
            {
                int b = TryReadByte();
                if (b < 0) continue;
                window = (window >> 8) | ((uint)b << 24);
                if (window == XMT_START)
                {
                    started = true;
                    pinged = false;
                    WriteWord(Answer(XMT_START));
                    window = 0;
                    continue;
                }
                if (!started || (window >> 8) != 0x585359) continue;
                uint opcode = window;
                window = 0;
                if (opcode == PING)
                {
                    WriteWord(Answer(opcode));
                    uint count = ReadWord();
                    WriteWord(count);
                    pinged = true;
                    for (uint i = 1; i <= count && pinged; i++)
                    {
                        uint ping = ReadWord();
                        pinged = ping == i; // out of sequence: the handshake is broken, start over
                        if (pinged) WriteWord(ping);
                    }
                    started = pinged;
                }
                else if (pinged && opcode == SECTION_LOAD)
                {
                    WriteWord(Answer(opcode));
                    uint address = ReadWord();
                    int size = (int)ReadWord();
                    byte[] data = ReadExact((size + 3) & ~3);
                    lock (sections) sections.Add(new KeyValuePair<uint, byte[]>(address, data.AsSpan(0, size).ToArray()));
                }
                else if (pinged && opcode == JUMP_CLOSE)
                {
                    WriteWord(Answer(opcode));
                    JumpAddress = ReadWord();
                    Write(Encoding.ASCII.GetBytes("   DONE\0"));
                    return;
                }
            }
        }

        private static uint Answer(uint word) => (word & 0x00FFFFFF) | 0x52000000;

        private uint ReadWord() => BitConverter.ToUInt32(ReadExact(4), 0);

        private void WriteWord(uint word) => Write(BitConverter.GetBytes(word));
    }
}
