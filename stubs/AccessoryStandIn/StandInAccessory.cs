// Stand-in for an accessory on USB serial, which can't be had: it answers ACMP requests on a serial
// port (the device end of a pseudo-terminal pair). A request is F8 00 type id ver len16 payload
// CRC16 (CRC-16/CCITT, polynomial 0x1021, seeded 0xFFFF, over all bytes before it); a reply is
// F8 00 status id 00 ver len16 payload CRC16, status 0 (ACK), 0x0A (NACK) or an error code (3 unknown
// command, 4 bad parameters, 5 no such codeplug item).
// Requests whose CRC is wrong are counted and not answered. It serves its public state: Version,
// Codeplug (five-byte records: index, u32 value), Log, FirmwareChecksum, Model/ChannelKnob,
// AudioProfile; it records the 0xEF memory writes and keeps the firmware sent to it through the
// 0xFD upgrade transfer.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace AccessoryStandIn
{
    public sealed class StandInAccessory : IDisposable
    {
        public string Version = "R01.00.00_0000";
        public byte[] Codeplug = new byte[0];
        public byte[] Log = new byte[0];
        public byte[] FirmwareChecksum = new byte[0];
        public byte Model;
        public byte ChannelKnob;
        /// <summary>0 to 6, or 0xFF for the custom profile (then a set is refused with NACK).</summary>
        public byte AudioProfile;
        /// <summary>Image written by the 0xFD transfer, by address.</summary>
        public byte[] Firmware = new byte[0];
        public bool FirmwareComplete;

        /// <summary>Payloads of the valid requests, in arrival order.</summary>
        public readonly List<byte[]> Requests = new List<byte[]>();
        /// <summary>Type byte of each valid request.</summary>
        public readonly List<byte> RequestTypes = new List<byte>();
        public int RejectedRequests;
        /// <summary>Last mode entered: "TEST_OEM_MODE", "ATMEL_DFU", "DSP_DFU" or "CSR_OT_MODE".</summary>
        public string Mode;
        /// <summary>Password (text) of each 0x81 access request, with its access type.</summary>
        public readonly List<KeyValuePair<byte, string>> AccessRequests = new List<KeyValuePair<byte, string>>();
        /// <summary>Group id and data of each 0xEF memory write.</summary>
        public readonly List<KeyValuePair<ushort, byte[]>> MemoryWrites = new List<KeyValuePair<ushort, byte[]>>();
        /// <summary>LED name and state of each identify request.</summary>
        public readonly List<KeyValuePair<string, byte>> LedRequests = new List<KeyValuePair<string, byte>>();

        private readonly SerialPort port;
        private readonly Thread worker;
        private volatile bool running = true;
        private readonly List<byte> input = new List<byte>();
        private uint transferAddress;
        private int rawExpected;
        private readonly List<byte> chunk = new List<byte>();
        private ushort transferCrc;

        public StandInAccessory(string portPath)
        {
            // No read timeout: a serial read that times out here can drop bytes already received.
            // Closing the port ends the blocking read.
            port = new SerialPort(portPath, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            worker = new Thread(Serve) { IsBackground = true };
            worker.Start();
        }

        public void Dispose()
        {
            running = false;
            port.Close();
            worker.Join(1000);
        }

        private void Serve()
        {
            byte[] buffer = new byte[4096];
            while (running)
            {
                int read;
                try
                {
                    read = port.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (this)
                    {
                        for (int i = 0; i < read; i++)
                            input.Add(buffer[i]);
                        Parse();
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Parse()
        {
            while (true)
            {
                if (rawExpected > 0)
                {
                    int n = Math.Min(rawExpected, input.Count);
                    chunk.AddRange(input.GetRange(0, n));
                    input.RemoveRange(0, n);
                    rawExpected -= n;
                    if (rawExpected > 0)
                        return;
                }
                while (input.Count > 0 && input[0] != 0xF8)
                    input.RemoveAt(0);
                if (input.Count < 7)
                    return;
                if (input[1] != 0x00)
                {
                    input.RemoveAt(0);
                    continue;
                }
                int length = (input[5] << 8) | input[6];
                if (input.Count < 9 + length)
                    return;
                byte[] frame = input.GetRange(0, 9 + length).ToArray();
                ushort crc = Crc(frame, 7 + length, 0xFFFF);
                if (crc != ((frame[7 + length] << 8) | frame[8 + length]))
                {
                    RejectedRequests++;
                    input.RemoveRange(0, 2);
                    continue;
                }
                input.RemoveRange(0, frame.Length);
                byte[] payload = new byte[length];
                Array.Copy(frame, 7, payload, 0, length);
                Requests.Add(payload);
                RequestTypes.Add(frame[2]);
                try
                {
                    Answer(frame[3], frame[4], payload);
                }
                catch (ArgumentException)
                {
                    Reply(0x04, frame[3], frame[4], payload.Length > 0 ? new byte[] { payload[0] } : new byte[0]);
                }
                catch (IndexOutOfRangeException)
                {
                    Reply(0x04, frame[3], frame[4], payload.Length > 0 ? new byte[] { payload[0] } : new byte[0]);
                }
            }
        }

        private void Answer(byte id, byte ver, byte[] p)
        {
            switch (p[0])
            {
                case 0x81: // test commands: 81 command length text [state]
                    string text = Encoding.ASCII.GetString(p, 3, Math.Min(p[2], p.Length - 3));
                    if (p[1] == 0x01)
                        Mode = text;
                    else if (p[1] == 0x04)
                        LedRequests.Add(new KeyValuePair<string, byte>(text, p[p.Length - 1]));
                    else
                        AccessRequests.Add(new KeyValuePair<byte, string>(p[1], text));
                    Reply(0, id, ver, new byte[] { 0x81, 0x00 });
                    break;
                case 0xC1: // modes: C1 01 Atmel DFU, C1 02 DSP DFU, C1 03 length "CSR_OT_MODE"
                    Mode = p[1] == 0x01 ? "ATMEL_DFU" : p[1] == 0x02 ? "DSP_DFU" : Encoding.ASCII.GetString(p, 3, p.Length - 3);
                    Reply(0, id, ver, new byte[] { 0xC1, 0x00 });
                    break;
                case 0xC2: // device info: C2 length text
                    byte[] version = Encoding.ASCII.GetBytes(Version);
                    Reply(0, id, ver, Concat(new byte[] { 0xC2, (byte)version.Length }, version));
                    break;
                case 0x86: // firmware checksum: 86 status addr32 count bytes (addr32 from the request)
                    byte[] addr = new byte[4];
                    Array.Copy(p, 1, addr, 0, Math.Min(4, p.Length - 1));
                    Reply(0, id, ver, Concat(Concat(new byte[] { 0x86, 0x00 }, addr), Concat(new byte[] { (byte)FirmwareChecksum.Length }, FirmwareChecksum)));
                    break;
                case 0x84: // codeplug read: all records (ver 0) or 84 index16 -> 84 index16 len16 value
                    if (ver == 0)
                        Reply(0, id, ver, Concat(new byte[] { 0x84 }, Codeplug));
                    else
                    {
                        int at = FindRecord(p[2]);
                        if (at < 0)
                            Reply(0x05, id, ver, new byte[] { 0x84 });
                        else
                            Reply(0, id, ver, Concat(new byte[] { 0x84, p[1], p[2], 0x00, 0x04 }, Slice(Codeplug, at + 1, 4)));
                    }
                    break;
                case 0x85: // codeplug write: 85 records (ver 0) or 85 index16 len16 value
                    if (ver == 0)
                    {
                        for (int i = 1; i + 5 <= p.Length; i += 5)
                            Store(p[i], Slice(p, i + 1, 4));
                    }
                    else if (p.Length >= 9)
                        Store(p[2], Slice(p, p.Length - 4, 4));
                    Reply(0, id, ver, new byte[] { 0x85 });
                    break;
                case 0x87: // log: 87 offset16 count16 -> 87 bytes
                    int offset = Math.Min((p[1] << 8) | p[2], Log.Length);
                    int count = Math.Min((p[3] << 8) | p[4], Log.Length - offset);
                    Reply(0, id, ver, Concat(new byte[] { 0x87 }, Slice(Log, offset, count)));
                    break;
                case 0x0F: // radio model: 0F model knob
                    Reply(0, id, ver, new byte[] { 0x0F, Model, ChannelKnob });
                    break;
                case 0xFB: // audio profile: FB 00 get, FB 01 n set
                    if (p[1] == 0x01 && AudioProfile == 0xFF)
                        Reply(0x0A, id, ver, new byte[] { 0xFB, 0x01, AudioProfile });
                    else
                    {
                        if (p[1] == 0x01)
                            AudioProfile = p[2];
                        Reply(0, id, ver, new byte[] { 0xFB, p[1], AudioProfile });
                    }
                    break;
                case 0xEF: // memory write: EF group16 len16 data -> EF group16 len16
                    MemoryWrites.Add(new KeyValuePair<ushort, byte[]>((ushort)((p[1] << 8) | p[2]), Slice(p, 5, p.Length - 5)));
                    Reply(0, id, ver, Slice(p, 0, 5));
                    break;
                case 0xFD: // upgrade: FD 03 addr32 len16, then len raw bytes, FD 04 crc16, FD 02 end
                    if (p[1] == 0x03)
                    {
                        transferAddress = (uint)((p[2] << 24) | (p[3] << 16) | (p[4] << 8) | p[5]);
                        // A transfer begins with its header at address 0; its checksum starts afresh.
                        if (transferAddress == 0)
                            transferCrc = 0;
                        rawExpected = (p[6] << 8) | p[7];
                        chunk.Clear();
                        Reply(0, id, ver, new byte[] { 0xFD, 0x00 });
                    }
                    else if (p[1] == 0x04)
                    {
                        byte[] data = chunk.ToArray();
                        ushort crc = Crc(data, data.Length, transferCrc);
                        if (crc != ((p[2] << 8) | p[3]))
                        {
                            Reply(0, id, ver, new byte[] { 0xFD, 0x01 });
                            break;
                        }
                        transferCrc = crc;
                        if (Firmware.Length < transferAddress + data.Length)
                            Array.Resize(ref Firmware, (int)transferAddress + data.Length);
                        Array.Copy(data, 0, Firmware, transferAddress, data.Length);
                        Reply(0, id, ver, new byte[] { 0xFD, 0x06 });
                    }
                    else if (p[1] == 0x02)
                    {
                        FirmwareComplete = true;
                        Reply(0, id, ver, new byte[] { 0xFD, 0x00 });
                    }
                    break;
                default:
                    Reply(0x03, id, ver, new byte[] { p[0] });
                    break;
            }
        }

        private int FindRecord(byte index)
        {
            for (int i = 0; i + 5 <= Codeplug.Length; i += 5)
            {
                if (Codeplug[i] == index)
                    return i;
            }
            return -1;
        }

        private void Store(byte index, byte[] value)
        {
            int at = FindRecord(index);
            if (at < 0)
            {
                at = Codeplug.Length;
                Array.Resize(ref Codeplug, at + 5);
                Codeplug[at] = index;
            }
            Array.Copy(value, 0, Codeplug, at + 1, 4);
        }

        private void Reply(byte status, byte id, byte ver, byte[] payload)
        {
            byte[] frame = new byte[10 + payload.Length];
            frame[0] = 0xF8;
            frame[2] = status;
            frame[3] = id;
            frame[5] = ver;
            frame[6] = (byte)(payload.Length >> 8);
            frame[7] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 8, payload.Length);
            ushort crc = Crc(frame, 8 + payload.Length, 0xFFFF);
            frame[8 + payload.Length] = (byte)(crc >> 8);
            frame[9 + payload.Length] = (byte)crc;
            port.Write(frame, 0, frame.Length);
        }

        private static ushort Crc(byte[] data, int len, ushort crc)
        {
            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Array.Copy(a, c, a.Length);
            Array.Copy(b, 0, c, a.Length, b.Length);
            return c;
        }

        private static byte[] Slice(byte[] a, int offset, int count)
        {
            byte[] s = new byte[count];
            Array.Copy(a, offset, s, 0, count);
            return s;
        }
    }
}
