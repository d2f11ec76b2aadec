// Stand-in for a radio, which can't be had: it serves XCMP on 127.0.0.1 over TCP (each message
// behind a 2-byte big-endian length) or over a serial port in SBEP frames (0xA5, 2-byte length,
// message, checksum making the sum of length, message and checksum 0xFF). It checks every
// request it receives, keeps the files written to it, and computes each reply (the request
// opcode with 0x8000 set, then a result byte: 0 ok, 1 fail, 3 unknown opcode, 4 bad parameter,
// 6 security locked).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace XcmpRadioStandIn
{
    public sealed class StandInRadio : IDisposable
    {
        private const int VERSION = 0x000F, RESET = 0x000D, SERIAL_NUMBER = 0x0011, FILE_ACCESS = 0x010A,
            TRANSFER_DATA = 0x010B, READ_KEY = 0x0300, UNLOCK = 0x0301;
        private const byte OK = 0, FAIL = 1, UNKNOWN = 3, BAD_PARAM = 4, LOCKED = 6, TRANSFER_OK = 22;

        private readonly TcpListener listener;
        private readonly SerialPort serial;
        private readonly Thread worker;
        private volatile bool stopping;
        private byte[] key;
        private string pendingPath;
        private MemoryStream pendingFile;
        private int pendingSize, nextSequence;

        /// <summary>Version text answered to a version request.</summary>
        public string Version { get; set; } = "R01.02.03";
        /// <summary>While locked, only version, key read and unlock are served; the rest gets 6.</summary>
        public bool Locked { get; set; }
        /// <summary>When not 0, every data transfer is answered with this result code.</summary>
        public byte FailTransferWith { get; set; }
        /// <summary>Files completely written: path to contents.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        /// <summary>Serial numbers and MAC addresses written, keyed by address type.</summary>
        public Dictionary<byte, byte[]> SerialNumbers { get; } = new Dictionary<byte, byte[]>();
        public int Resets { get; private set; }
        /// <summary>Every XCMP request received, in order.</summary>
        public List<byte[]> Received { get; } = new List<byte[]>();
        /// <summary>What was wrong with the requests refused.</summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>A radio reached over TCP on 127.0.0.1:Port.</summary>
        public StandInRadio()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            worker = new Thread(ServeTcp) { IsBackground = true };
            worker.Start();
        }

        /// <summary>A radio on the device side of a serial link.</summary>
        public StandInRadio(string serialPortPath)
        {
            // No read timeout: a serial read that times out here can drop bytes already received.
            // Closing the port ends the blocking read.
            serial = new SerialPort(serialPortPath, 115200);
            serial.Open();
            worker = new Thread(ServeSerial) { IsBackground = true };
            worker.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void ServeTcp()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    {
                        byte[] lengthBytes = new byte[2];
                        while (ReadAll(stream, lengthBytes))
                        {
                            byte[] request = new byte[(lengthBytes[0] << 8) | lengthBytes[1]];
                            if (!ReadAll(stream, request)) break;
                            byte[] reply = Answer(request);
                            byte[] frame = new byte[reply.Length + 2];
                            frame[0] = (byte)(reply.Length >> 8);
                            frame[1] = (byte)reply.Length;
                            reply.CopyTo(frame, 2);
                            stream.Write(frame, 0, frame.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // The client went away; wait for the next one.
                }
            }
        }

        private static bool ReadAll(Stream stream, byte[] buffer)
        {
            for (int done = 0; done < buffer.Length; )
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read == 0) return false;
                done += read;
            }
            return true;
        }

        private void ServeSerial()
        {
            while (!stopping)
            {
                try
                {
                    if (serial.ReadByte() != 0xA5) continue;
                    byte[] length = SerialRead(2);
                    int size = (length[0] << 8) | length[1];
                    byte[] body = SerialRead(size + 1);
                    int sum = length[0] + length[1];
                    foreach (byte b in body) sum += b;
                    if ((sum & 0xFF) != 0xFF)
                    {
                        lock (this) Errors.Add("SBEP checksum error");
                        continue;
                    }
                    byte[] reply = Answer(body.AsSpan(0, size).ToArray());
                    byte[] frame = new byte[reply.Length + 4];
                    frame[0] = 0xA5;
                    frame[1] = (byte)(reply.Length >> 8);
                    frame[2] = (byte)reply.Length;
                    reply.CopyTo(frame, 3);
                    int check = frame[1] + frame[2];
                    foreach (byte b in reply) check += b;
                    frame[frame.Length - 1] = (byte)(0xFF - (check & 0xFF));
                    serial.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private byte[] SerialRead(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                done += serial.Read(buffer, done, count - done);
            }
            return buffer;
        }

        /// <summary>
        /// Checks one XCMP request and computes its reply.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            lock (this)
            {
                Received.Add(request);
                if (request.Length < 2)
                {
                    return Refuse(0, BAD_PARAM, "request shorter than an opcode");
                }
                int opcode = (request[0] << 8) | request[1];
                if (Locked && opcode != VERSION && opcode != READ_KEY && opcode != UNLOCK)
                {
                    return Reply(opcode, LOCKED);
                }
                switch (opcode)
                {
                    case VERSION:
                        if (request.Length != 3) return Refuse(opcode, BAD_PARAM, "version request of " + request.Length + " bytes");
                        return Reply(opcode, OK, Encoding.ASCII.GetBytes(Version + "\0"));
                    case RESET:
                        if (request.Length != 2) return Refuse(opcode, BAD_PARAM, "reset request with a payload");
                        Resets++;
                        return Reply(opcode, OK);
                    case READ_KEY:
                        key = RandomNumberGenerator.GetBytes(32);
                        return Reply(opcode, OK, key);
                    case UNLOCK:
                        if (key == null || request.Length != 34 || !request.AsSpan(2).SequenceEqual(key))
                        {
                            return Refuse(opcode, FAIL, "unlock with a key other than the one read");
                        }
                        Locked = false;
                        return Reply(opcode, OK);
                    case SERIAL_NUMBER:
                        return WriteSerialNumber(request);
                    case FILE_ACCESS:
                        return FileAccess(request);
                    case TRANSFER_DATA:
                        return TransferData(request);
                    default:
                        return Refuse(opcode, UNKNOWN, "unknown opcode 0x" + opcode.ToString("X4"));
                }
            }
        }

        private byte[] WriteSerialNumber(byte[] request)
        {
            // Type 0x01: 10 ASCII characters and a null; 0x0B/0x0D: a 6-byte MAC address.
            if (request.Length < 3) return Refuse(SERIAL_NUMBER, BAD_PARAM, "serial number request without a type");
            byte type = request[2];
            int expected = type == 0x01 ? 11 : (type == 0x0B || type == 0x0D) ? 6 : -1;
            if (request.Length - 3 != expected || (type == 0x01 && request[13] != 0))
            {
                return Refuse(SERIAL_NUMBER, BAD_PARAM, "bad serial number or address of type " + type);
            }
            SerialNumbers[type] = request.AsSpan(3).ToArray();
            return Reply(SERIAL_NUMBER, OK);
        }

        /// <summary>
        /// File access: operation (1 write-create, 2 delete, 5 directory create), 0xFFFF, three
        /// zeros, partition, 4-byte size (0xFFFFFFFF if none), four zeros, 2-byte path length, then
        /// the null-terminated path.
        /// </summary>
        private byte[] FileAccess(byte[] request)
        {
            if (request.Length < 20) return Refuse(FILE_ACCESS, BAD_PARAM, "file access request too short");
            int pathLength = (request[17] << 8) | request[18];
            if (pathLength != request.Length - 19 || request[request.Length - 1] != 0)
            {
                return Refuse(FILE_ACCESS, BAD_PARAM, "path length field does not match a null-terminated path");
            }
            string path = Encoding.UTF8.GetString(request, 19, pathLength - 1);
            int size = (request[9] << 24) | (request[10] << 16) | (request[11] << 8) | request[12];
            switch (request[2])
            {
                case 1:
                    if (size <= 0) return Refuse(FILE_ACCESS, BAD_PARAM, "write-create without a size");
                    pendingPath = path;
                    pendingSize = size;
                    pendingFile = new MemoryStream();
                    nextSequence = 0;
                    return Reply(FILE_ACCESS, OK);
                case 2:
                    return Reply(FILE_ACCESS, Files.Remove(path) ? OK : (byte)21);
                case 5:
                    return Reply(FILE_ACCESS, OK);
                default:
                    return Refuse(FILE_ACCESS, BAD_PARAM, "file access operation " + request[2]);
            }
        }

        /// <summary>
        /// Data transfer: data type 3, 2-byte sequence number counting from 0, 2-byte length, data.
        /// </summary>
        private byte[] TransferData(byte[] request)
        {
            if (FailTransferWith != 0) return Reply(TRANSFER_DATA, FailTransferWith);
            if (request.Length < 7 || request[2] != 3) return Refuse(TRANSFER_DATA, BAD_PARAM, "transfer header or data type");
            int sequence = (request[3] << 8) | request[4];
            int length = (request[5] << 8) | request[6];
            if (pendingFile == null) return Refuse(TRANSFER_DATA, FAIL, "transfer without a file opened");
            if (sequence != nextSequence) return Refuse(TRANSFER_DATA, BAD_PARAM, "sequence " + sequence + ", expected " + nextSequence);
            if (length != request.Length - 7) return Refuse(TRANSFER_DATA, BAD_PARAM, "length field " + length + " for " + (request.Length - 7) + " bytes");
            if (pendingFile.Length + length > pendingSize) return Refuse(TRANSFER_DATA, BAD_PARAM, "more data than the file size");
            pendingFile.Write(request, 7, length);
            nextSequence++;
            if (pendingFile.Length == pendingSize)
            {
                Files[pendingPath] = pendingFile.ToArray();
                pendingFile = null;
            }
            return Reply(TRANSFER_DATA, TRANSFER_OK);
        }

        private byte[] Refuse(int opcode, byte code, string why)
        {
            Errors.Add(why);
            return Reply(opcode, code);
        }

        private static byte[] Reply(int opcode, byte code, byte[] payload = null)
        {
            payload = payload ?? new byte[0];
            byte[] reply = new byte[3 + payload.Length];
            reply[0] = (byte)((opcode >> 8) | 0x80);
            reply[1] = (byte)opcode;
            reply[2] = code;
            payload.CopyTo(reply, 3);
            return reply;
        }

        public void Dispose()
        {
            stopping = true;
            if (listener != null) listener.Stop();
            if (serial != null) serial.Close();
            worker.Join(2000);
        }
    }
}
