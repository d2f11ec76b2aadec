using System;
using System.Diagnostics;
using System.Text;
using RalroMex.SubscriberTools.FZapIICommonLibrary;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Boots a target over UART from an AIS (Application Image Script) image, through the read and write
    /// delegates it is given. The image is a stream of little-endian words: the magic word, then commands,
    /// each an opcode (0x585359xx) followed by its arguments. The host first syncs with the boot ROM on the
    /// start word and a ping, then sends every command: the opcode, which the ROM answers with 0x525359xx,
    /// then the arguments and section data. Jump and Close ends the boot and the ROM answers "DONE".
    /// </summary>
    class AIS_Parser : IAISParse
    {
        #region "Constants"

        private const uint MAGIC_WORD = 0x41504954;
        private const uint XMT_START_WORD = 0x58535441;
        private const uint OP_SECTION_LOAD = 0x58535901;
        private const uint OP_REQUEST_CRC = 0x58535902;
        private const uint OP_ENABLE_CRC = 0x58535903;
        private const uint OP_DISABLE_CRC = 0x58535904;
        private const uint OP_JUMP = 0x58535905;
        private const uint OP_JUMP_CLOSE = 0x58535906;
        private const uint OP_SET = 0x58535907;
        private const uint OP_START_OVER = 0x58535908;
        private const uint OP_SECTION_FILL = 0x5853590A;
        private const uint OP_PING = 0x5853590B;
        private const uint OP_FUNCTION_EXEC = 0x5853590D;
        private const uint OP_SEQ_READ_ENABLE = 0x58535963;

        /// <summary>Host mode for UART, the one interface this host drives.</summary>
        private const int UART_MODE = 2;
        private const uint PING_COUNT = 10;
        private const int SYNC_RETRIES = 10;
        private const int CRC_RETRIES = 3;
        private const int DATA_CHUNK = 1024;
        private const int READ_TIMEOUT = 1000; // ms
        private const int WRITE_TIMEOUT = 5000; // ms

        #endregion

        #region "Fields and Properties"

        private int m_mode;
        private LogFxnDelegate m_log;
        private ReadFxnDelegate m_read;
        private WriteFxnDelegate m_write;
        private ProgressBarUpdate m_progress;
        private Stopwatch m_watch = new Stopwatch();
        private uint m_total;

        /// <summary>
        /// Milliseconds to wait before sending each opcode, so the ROM has finished the previous command.
        /// </summary>
        public int opcodeDelay = 0;

        /// <summary>
        /// Wait for the ROM's "BOOTME" before syncing.
        /// </summary>
        public bool waitBOOTME = true;

        public bool Abort { get; set; }

        #endregion

        #region "Constructors"

        public AIS_Parser(int mode, LogFxnDelegate logger, ReadFxnDelegate readFxn, WriteFxnDelegate writeFxn, ProgressBarUpdate progress)
        {
            m_mode = mode;
            m_log = logger;
            m_read = readFxn;
            m_write = writeFxn;
            m_progress = progress;
        }

        #endregion

        /// <summary>
        /// Sends the AIS image to the boot ROM. Returns 1 when the ROM has taken it all and answered DONE,
        /// -1 on a bad image, a lost sync, a CRC that keeps failing, or an abort.
        /// </summary>
        public int boot(byte[] AIS_Contents)
        {
            try
            {
                if (m_mode != UART_MODE)
                    throw new InvalidOperationException("AIS host mode " + m_mode + " is not supported");
                if (AIS_Contents.Length < 8 || ReadAisWord(AIS_Contents, 0) != MAGIC_WORD)
                    throw new InvalidOperationException("Not an AIS image (no magic word)");

                m_total = (uint)AIS_Contents.Length;
                m_watch.Restart();

                if (waitBOOTME)
                {
                    m_log("(AIS) Waiting for BOOTME...");
                    WaitForText("BOOTME", SYNC_RETRIES * READ_TIMEOUT);
                }

                m_log("(AIS) Start word sync...");
                StartWordSync();
                m_log("(AIS) Ping opcode sync...");
                OpcodeSync(OP_PING);
                PingEcho(PING_COUNT);

                int pos = 4;
                int crcFailures = 0;
                while (true)
                {
                    if (pos + 4 > AIS_Contents.Length)
                        throw new InvalidOperationException("AIS image ends without Jump and Close");

                    uint opcode = ReadAisWord(AIS_Contents, pos);
                    pos += 4;
                    int args;
                    switch (opcode)
                    {
                        case OP_SECTION_LOAD:
                            {
                                uint addr = ReadAisWord(AIS_Contents, pos);
                                int size = (int)ReadAisWord(AIS_Contents, pos + 4);
                                int padded = (size + 3) & ~3;
                                m_log("(AIS) Section Load: 0x" + addr.ToString("X8") + ", " + size + " bytes");
                                OpcodeSync(opcode);
                                Send(AIS_Contents, pos, 8);
                                pos += 8;
                                for (int sent = 0; sent < padded; sent += DATA_CHUNK)
                                {
                                    CheckAbort();
                                    Send(AIS_Contents, pos + sent, Math.Min(DATA_CHUNK, padded - sent));
                                    ReportProgress((uint)(pos + sent));
                                }
                                pos += padded;
                                continue;
                            }
                        case OP_REQUEST_CRC:
                            {
                                OpcodeSync(opcode);
                                uint crc = ReadWord();
                                int seek = (int)ReadAisWord(AIS_Contents, pos + 4);
                                pos += 8;
                                if (crc != ReadAisWord(AIS_Contents, pos - 8))
                                {
                                    if (++crcFailures > CRC_RETRIES)
                                        throw new InvalidOperationException("CRC failed " + crcFailures + " times");
                                    m_log("(AIS) CRC mismatch, resending");
                                    pos += seek;
                                }
                                continue;
                            }
                        case OP_JUMP_CLOSE:
                            m_log("(AIS) Jump and Close: 0x" + ReadAisWord(AIS_Contents, pos).ToString("X8"));
                            OpcodeSync(opcode);
                            Send(AIS_Contents, pos, 4);
                            WaitForText("DONE", READ_TIMEOUT * 5);
                            ReportProgress(m_total);
                            m_log("(AIS) Boot complete");
                            return 1;
                        case OP_PING:
                            OpcodeSync(opcode);
                            PingEcho(ReadAisWord(AIS_Contents, pos));
                            pos += 4;
                            continue;
                        case OP_ENABLE_CRC:
                        case OP_DISABLE_CRC:
                        case OP_START_OVER:
                        case OP_SEQ_READ_ENABLE:
                            args = 0;
                            break;
                        case OP_JUMP:
                            args = 1;
                            break;
                        case OP_SET:
                        case OP_SECTION_FILL:
                            args = 4;
                            break;
                        case OP_FUNCTION_EXEC:
                            args = 1 + (int)(ReadAisWord(AIS_Contents, pos) >> 16);
                            break;
                        default:
                            throw new InvalidOperationException("Unknown AIS opcode 0x" + opcode.ToString("X8") + " at " + (pos - 4));
                    }
                    m_log("(AIS) Opcode 0x" + opcode.ToString("X8"));
                    OpcodeSync(opcode);
                    Send(AIS_Contents, pos, args * 4);
                    pos += args * 4;
                    ReportProgress((uint)pos);
                }
            }
            catch (Exception ex)
            {
                m_log("(AIS) Boot failed: " + ex.Message);
                return -1;
            }
        }

        #region "Protocol"

        /// <summary>
        /// Sends the start word until the ROM answers with it in its receive form (0x52 in the top byte).
        /// </summary>
        private void StartWordSync()
        {
            for (int i = 0; i < SYNC_RETRIES; i++)
            {
                CheckAbort();
                SendWord(XMT_START_WORD);
                if (WaitForWord(Answer(XMT_START_WORD)))
                    return;
            }
            throw new InvalidOperationException("No start word from the boot ROM");
        }

        /// <summary>
        /// After the ping opcode: the count and then 1..count, each of which the ROM echoes.
        /// </summary>
        private void PingEcho(uint count)
        {
            SendWord(count);
            if (ReadWord() != count)
                throw new InvalidOperationException("Ping count not echoed");
            for (uint i = 1; i <= count; i++)
            {
                SendWord(i);
                if (ReadWord() != i)
                    throw new InvalidOperationException("Ping " + i + " not echoed");
            }
        }

        /// <summary>
        /// Sends an opcode until the ROM answers it, waiting opcodeDelay before each attempt.
        /// </summary>
        private void OpcodeSync(uint opcode)
        {
            for (int i = 0; i < SYNC_RETRIES; i++)
            {
                CheckAbort();
                if (opcodeDelay > 0)
                    System.Threading.Thread.Sleep(opcodeDelay);
                SendWord(opcode);
                if (WaitForWord(Answer(opcode)))
                    return;
            }
            throw new InvalidOperationException("Boot ROM did not answer opcode 0x" + opcode.ToString("X8"));
        }

        private static uint Answer(uint xmtWord)
        {
            return (xmtWord & 0x00FFFFFF) | 0x52000000;
        }

        #endregion

        #region "Transport"

        private static uint ReadAisWord(byte[] contents, int pos)
        {
            return BitConverter.ToUInt32(contents, pos);
        }

        private void CheckAbort()
        {
            if (Abort)
                throw new OperationCanceledException("Aborted");
        }

        private void Send(byte[] data, int index, int count)
        {
            if (count > 0)
                m_write(data, index, count, WRITE_TIMEOUT);
        }

        private void SendWord(uint word)
        {
            Send(BitConverter.GetBytes(word), 0, 4);
        }

        /// <summary>
        /// Reads one byte; the read delegate throws when none comes within the timeout.
        /// </summary>
        private byte ReadByte(int timeout)
        {
            byte[] b = new byte[1];
            m_read(b, 0, 1, timeout);
            return b[0];
        }

        private uint ReadWord()
        {
            uint word = 0;
            for (int i = 0; i < 4; i++)
                word |= (uint)ReadByte(READ_TIMEOUT) << (8 * i);
            return word;
        }

        /// <summary>
        /// Reads bytes until the last four make the expected word (anything before it is skipped).
        /// False when the line stays quiet for the read timeout.
        /// </summary>
        private bool WaitForWord(uint expected)
        {
            uint window = 0;
            try
            {
                while (true)
                {
                    window = (window >> 8) | ((uint)ReadByte(READ_TIMEOUT) << 24);
                    if (window == expected)
                        return true;
                    CheckAbort();
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        private void WaitForText(string text, int timeout)
        {
            StringBuilder received = new StringBuilder();
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!received.ToString().Contains(text))
            {
                CheckAbort();
                if (DateTime.Now > end)
                    throw new TimeoutException("No " + text + " from the boot ROM");
                received.Append((char)ReadByte(timeout));
            }
        }

        private void ReportProgress(uint value)
        {
            m_progress(m_total, value, m_watch.ElapsedMilliseconds, 0);
        }

        #endregion
    }
}
