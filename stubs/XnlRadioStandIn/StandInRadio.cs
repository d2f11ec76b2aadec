// Stand-in for a radio, the XNL master at the far end of the XnlXcmpDevice link, which can't be had here.
// It plays the radio's side of the XNL handshake (master status broadcast, system map, authentication key, connection with
// a check of the encrypted key) and of the XCMP device init, and answers version requests (0x000F) from its
// Versions; other XCMP requests get the unsupported reply. It moves frames the way the Audio tab does
// (Audio.xaml.cs:425-448): frames go in through xnl_xcmp_data_parser, and the device's frames are taken from
// xnl_device.device.hw_tx_buffer under its lock, which is then cleared.
using System;
using System.Collections.Generic;
using System.Text;
using XnlXcmpDevice;

namespace XnlRadioStandIn
{
    public class StandInRadio
    {
        public ushort MasterAddress = 0x0006;
        public ushort TemporaryAddress = 0x0E01;
        public ushort AssignedAddress = 0x0E02;
        public byte TransactionIdBase = 0x05;
        /// <summary>The radio's XCMP device type in its device-init status.</summary>
        public byte DeviceType = 0x01;
        /// <summary>Four 16-bit key words handed out in the authentication key reply.</summary>
        public byte[] AuthKey = new byte[8];
        /// <summary>Version text per requested version type.</summary>
        public Dictionary<byte, string> Versions = new Dictionary<byte, string> { { 0x00, "R01.02.03" } };

        /// <summary>The connection request carried the key encrypted as expected and got status 01.</summary>
        public bool Connected;
        /// <summary>The radio has sent its device-init complete.</summary>
        public bool DeviceInitComplete;
        /// <summary>Every frame the device sent to the radio, in order.</summary>
        public readonly List<byte[]> Received = new List<byte[]>();

        private byte txFlag;
        private byte txCounter;

        public StandInRadio()
        {
            new Random().NextBytes(AuthKey);
        }

        /// <summary>The broadcast the radio sends when the link comes up or the device queries the master.</summary>
        public byte[] MasterStatusBroadcast()
        {
            // Seven bytes the device does not read: the XNL protocol version, then zeros.
            byte[] payload = new byte[7];
            payload[3] = xnl_device.XNL_PROTOCOL_VERSION_NUMBER;
            return Frame(xnl_device.XNL_MASTER_STATUS_BRDCAST_OPCODE_0002, xnl_device.XNL_PROTO_XNL_CTRL, 0,
                         xnl_device.XNL_BROADCAST_ADDRESS, MasterAddress, 0, payload);
        }

        /// <summary>The system map the radio broadcasts when a device connects: per entry logical id, XNL address, level.</summary>
        public byte[] SystemMapBroadcast(int entries)
        {
            byte[] payload = new byte[2 + 5 * entries];
            Put16(payload, 0, (ushort)entries);
            for (int i = 0; i < entries; i++)
            {
                Put16(payload, 2 + 5 * i, (ushort)(i + 1));
                Put16(payload, 4 + 5 * i, (ushort)(AssignedAddress + i));
            }
            return Frame(xnl_device.XNL_DEVICE_SYSMAP_BRDCAST_OPCODE_0009, xnl_device.XNL_PROTO_XNL_CTRL, 0,
                         xnl_device.XNL_BROADCAST_ADDRESS, MasterAddress, 0, payload);
        }

        /// <summary>
        /// Hands the given frames to the device's parser, then, round by round, the device's queued frames to the
        /// radio and the radio's answers to the parser, until the device has nothing more to send.
        /// </summary>
        public void Pump(xnl_device device, params byte[][] toDevice)
        {
            List<byte[]> pending = new List<byte[]>(toDevice);
            for (int round = 0; round < 100; round++)
            {
                foreach (byte[] frame in pending)
                {
                    device.xnl_xcmp_data_parser(frame, (ushort)frame.Length);
                }
                pending.Clear();
                List<byte[]> sent = TakeSent();
                if (sent.Count == 0)
                {
                    return;
                }
                foreach (byte[] frame in sent)
                {
                    pending.AddRange(Answer(frame));
                }
            }
        }

        /// <summary>Takes the frames the device queued and clears its queue, as Audio does before sending them.</summary>
        public static List<byte[]> TakeSent()
        {
            List<byte[]> sent = new List<byte[]>();
            lock (xnl_device.device.hw_tx_buffer)
            {
                foreach (Queue<byte> message in xnl_device.device.hw_tx_buffer)
                {
                    sent.Add(message.ToArray());
                }
                xnl_device.device.hw_tx_buffer.Clear();
            }
            return sent;
        }

        /// <summary>Takes one frame from the device and returns the frames the radio sends in answer.</summary>
        public List<byte[]> Answer(byte[] frame)
        {
            List<byte[]> answers = new List<byte[]>();
            Received.Add(frame);
            if (frame.Length < 12 || frame.Length != 12 + Get16(frame, 10))
            {
                return answers;
            }
            ushort opcode = Get16(frame, 0);
            ushort dst = Get16(frame, 4);
            ushort src = Get16(frame, 6);
            ushort transactionId = Get16(frame, 8);

            switch (opcode)
            {
                case xnl_device.XNL_DEVICE_MASTER_QUERY_OPCODE_0003:
                    answers.Add(MasterStatusBroadcast());
                    break;

                case xnl_device.XNL_DEVICE_AUTH_KEY_REQUEST_OPCODE_0004:
                    if (dst == MasterAddress)
                    {
                        Connected = false;
                        DeviceInitComplete = false;
                        byte[] keyReply = new byte[10];
                        Put16(keyReply, 0, TemporaryAddress);
                        Array.Copy(AuthKey, 0, keyReply, 2, 8);
                        answers.Add(Frame(xnl_device.XNL_DEVICE_AUTH_KEY_REPLY_OPCODE_0005, xnl_device.XNL_PROTO_XNL_CTRL, 0,
                                          xnl_device.XNL_BROADCAST_ADDRESS, MasterAddress, 0, keyReply));
                    }
                    break;

                case xnl_device.XNL_DEVICE_CONN_REQUEST_OPCODE_0006:
                    if (dst == MasterAddress && src == TemporaryAddress && frame.Length == 12 + 12)
                    {
                        // Payload: preferred address (2), device type, authentication level, encrypted key (8).
                        byte[] expected = EncryptKey(AuthKey);
                        Connected = true;
                        for (int i = 0; i < 8; i++)
                        {
                            Connected &= frame[16 + i] == expected[i];
                        }
                        // Status, transaction id base, assigned address, logical address (device type, 0), key.
                        byte[] connReply = new byte[14];
                        connReply[0] = Connected ? xnl_device.XNL_CONN_SUCCESS : xnl_device.XNL_CONN_FAILURE;
                        connReply[1] = TransactionIdBase;
                        Put16(connReply, 2, AssignedAddress);
                        connReply[4] = frame[14];
                        Array.Copy(frame, 16, connReply, 6, 8);
                        answers.Add(Frame(xnl_device.XNL_DEVICE_CONN_REPLY_OPCODE_0007, xnl_device.XNL_PROTO_XNL_CTRL,
                                          xnl_device.XNL_FLAGS_ACK_NOT_REQUIRED, TemporaryAddress, MasterAddress, 0, connReply));
                        if (Connected)
                        {
                            answers.Add(DataMessage(NextTransactionId(), DeviceInitStatus(xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_STATUS)));
                        }
                    }
                    break;

                case xnl_device.XNL_DATA_MSG_OPCODE_000B:
                    if (Connected && dst == MasterAddress && src == AssignedAddress && frame.Length >= 14)
                    {
                        byte[] reply = AnswerXcmp(frame);
                        if (reply != null)
                        {
                            answers.Add(DataMessage(Get16(frame, 12) == xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS
                                                    ? NextTransactionId() : transactionId, reply));
                        }
                    }
                    break;
            }
            return answers;
        }

        private byte[] AnswerXcmp(byte[] frame)
        {
            ushort xcmpOpcode = Get16(frame, 12);
            if (xcmpOpcode == xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS)
            {
                // The device's own status (init type at payload offset 6) is answered with init complete.
                if (frame.Length >= 12 + 7 && frame[18] == xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_STATUS)
                {
                    DeviceInitComplete = true;
                    return DeviceInitStatus(xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_COMPLETE);
                }
                return null;
            }
            if ((xcmpOpcode & xcmp.XCMP_MSG_REQUEST_OPCODE_MASK) != 0)
            {
                return null;
            }
            byte[] reply;
            string version;
            if (xcmpOpcode == xcmp_msg_ver_info.XCMP_MSG_OPCODE_REQUEST_VERSION_INFO && frame.Length >= 15
                && Versions.TryGetValue(frame[14], out version))
            {
                byte[] text = Encoding.ASCII.GetBytes(version);
                reply = new byte[3 + text.Length];
                reply[2] = (byte)xcmp_reply_result_t.XCMP_RESULT_OK;
                text.CopyTo(reply, 3);
            }
            else
            {
                reply = new byte[3];
                reply[2] = xcmpOpcode == xcmp_msg_ver_info.XCMP_MSG_OPCODE_REQUEST_VERSION_INFO
                           ? (byte)xcmp_reply_result_t.XCMP_RESULT_BAD_FORMAT : xcmp.UNSUPPORTED_MSG_REPLY_RESULT_CODE;
            }
            Put16(reply, 0, (ushort)(xcmpOpcode | xcmp.XCMP_MSG_OPCODE_REPLY));
            return reply;
        }

        /// <summary>0xB400: version 1, init type, the radio's device type, status 0, no descriptors.</summary>
        private byte[] DeviceInitStatus(byte initType)
        {
            byte[] payload = new byte[11];
            Put16(payload, 0, xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS);
            payload[5] = (byte)xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_VERSION_NUMBER;
            payload[6] = initType;
            payload[7] = DeviceType;
            return payload;
        }

        private ushort NextTransactionId()
        {
            return (ushort)(TransactionIdBase << 8 | txCounter++);
        }

        /// <summary>An XNL data message to the device; each carries the next flag (0..7), as a new message must.</summary>
        private byte[] DataMessage(ushort transactionId, byte[] xcmpPayload)
        {
            byte flags = txFlag;
            txFlag = (byte)((txFlag + 1) % (xnl_device.XNL_MAX_FLAG_COUNT + 1));
            return Frame(xnl_device.XNL_DATA_MSG_OPCODE_000B, xnl_device.XNL_PROTO_XCMP, flags, AssignedAddress,
                         MasterAddress, transactionId, xcmpPayload);
        }

        /// <summary>The key encrypted as the device must encrypt it: 32 rounds over two 32-bit words.</summary>
        private static byte[] EncryptKey(byte[] key)
        {
            uint val0 = (uint)(key[0] << 24 | key[1] << 16 | key[2] << 8 | key[3]);
            uint val1 = (uint)(key[4] << 24 | key[5] << 16 | key[6] << 8 | key[7]);
            uint sum = 0;
            for (int round = 0; round < 32; round++)
            {
                sum += 0x790AB771;
                val0 += ((val1 << 4) + 0x5A96301D) ^ (val1 + sum) ^ ((val1 >> 5) + 0x0CF2AA55);
                val1 += ((val0 << 4) + 0xBF936CC6) ^ (val0 + sum) ^ ((val0 >> 5) + 0xBD5ECD5B);
            }
            return new byte[] { (byte)(val0 >> 24), (byte)(val0 >> 16), (byte)(val0 >> 8), (byte)val0,
                                (byte)(val1 >> 24), (byte)(val1 >> 16), (byte)(val1 >> 8), (byte)val1 };
        }

        private static byte[] Frame(ushort opcode, byte protocol, byte flags, ushort dst, ushort src, ushort transactionId, byte[] payload)
        {
            byte[] frame = new byte[12 + payload.Length];
            Put16(frame, 0, opcode);
            frame[2] = protocol;
            frame[3] = flags;
            Put16(frame, 4, dst);
            Put16(frame, 6, src);
            Put16(frame, 8, transactionId);
            Put16(frame, 10, (ushort)payload.Length);
            payload.CopyTo(frame, 12);
            return frame;
        }

        private static ushort Get16(byte[] data, int offset)
        {
            return (ushort)(data[offset] << 8 | data[offset + 1]);
        }

        private static void Put16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }
    }
}
