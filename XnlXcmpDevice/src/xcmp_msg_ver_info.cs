/*
 * Builds and parses version info requests and replies. An incoming request of at least three bytes
 * has its type read and passed to xcmp_config.received_xcmp_ver_info_req; a shorter one is
 * reported through xcmp_config.received_invalid_xcmp_msg. The reply sender copies at most 13 text
 * bytes, then appends a space and a NUL, and reports length 3 plus the bytes written. The reply
 * parser reads the result and at most 15 value bytes, and passes the stored count to the handler.
 * The request sender sends opcode plus type with length 3.
 */
using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Three bytes: opcode 0 to 1, type 2.
    /// </summary>
    public class xcmp_msg_ver_info_request_t
    {
        public const byte message_size = 3;

        public UInt16 opcode { get; set; }
        public byte type { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.type);

            return data;
        }
    }
    /// <summary>
    /// Eighteen bytes: opcode 0 to 1, result 2 and VER_INFO_MAX_DATA (15) value bytes from 3 to 17.
    /// </summary>
    public class xcmp_msg_ver_info_reply_t
    {
        public const byte message_size = 18;

        public byte[] value = new byte[xcmp_msg_ver_info.VER_INFO_MAX_DATA];

        public UInt16 opcode { get; set; }
        public byte result { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.result);

            // CopyTo needs value to stay exactly 15 bytes, so that 3 + 15 fits message_size.
            this.value.CopyTo(data, 3);

            return data;
        }
    }
    public class xcmp_msg_ver_info
    {
        public const UInt16 XCMP_MSG_OPCODE_REQUEST_VERSION_INFO = 0x000F;

        public const UInt16 XCMP_MSG_OPCODE_REPLY_VERSION_INFO = 0x800F;

        public const byte VERSION_HOST_FW = 0x00;               // Host FW Version
        const byte VERSION_DEVICE_TYPE = 0x6a;              // For the IKP controlheads, the Device Type is PMI (106)

        const byte XCMP_MSG_VERSION_INFO_TERMINTOR_SIZE = 0x02;         // Addition of SPACE & NUL

        // SPACE to be inserted in between version info as per XCMP version info implementation
        const byte XCMP_MSG_VERSION_INFO_REPLY_SPACE = 0x20;

        // NULL char to be inserted at end of version info as per XCMP version info implementation
        const byte XCMP_MSG_VERSION_INFO_REPLY_NUL = 0x00;

        // The minimum length of the Version Info Request message 
        const byte MIN_VER_INFO_MSG_SIZE = 3;

        /// <summary>
        /// Room for 15 value bytes. The reply sender keeps two of them for the space and NUL,
        /// leaving 13 for text.
        /// </summary>
        public const byte VER_INFO_MAX_DATA = 15;

        public static success_failure_t xcmp_msg_rx_version_info_request(ushort xcmp_payload)
        {
            success_failure_t m_state_status = success_failure_t.SUCCESS;
            xcmp_msg_ver_info_request_t xcmp_msg_ver_info_request = new xcmp_msg_ver_info_request_t();
            try
            {
                if (xcmp_payload >= MIN_VER_INFO_MSG_SIZE)
                {
                    // The single type byte follows the two opcode bytes that the limit of 3
                    // counts.
                    xcmp_msg_ver_info_request.type = xcmp_config.xcmp_get_1byte();
                    xcmp_config.received_xcmp_ver_info_req(xcmp_msg_ver_info_request);
                }
                else
                {
                    // A short request goes to the invalid-message path instead of the handler.
                    // This method's own status stays SUCCESS.
                    xcmp_config.received_invalid_xcmp_msg(XCMP_MSG_OPCODE_REQUEST_VERSION_INFO);
                }
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return m_state_status;
        }

        public static success_failure_t xcmp_msg_tx_version_info_reply(byte result, byte[] value, byte size)
        {
            success_failure_t m_state_status = success_failure_t.FAILURE;

            try 
            {
                xcmp_msg_ver_info_reply_t xcmp_msg_ver_info_reply = new xcmp_msg_ver_info_reply_t();
                // Starts at opcode + result = 3 and grows by one per byte placed in value.
                byte length = MIN_VER_INFO_MSG_SIZE;
                
                xcmp_msg_ver_info_reply.opcode = XCMP_MSG_OPCODE_REPLY_VERSION_INFO;
                xcmp_msg_ver_info_reply.result = result;
                if (value != null)
                {
                    // Example: size 5 copies 5 bytes and reaches length 8; size 20 copies only 13
                    // bytes and reaches length 16.
                    if(size <= (VER_INFO_MAX_DATA - XCMP_MSG_VERSION_INFO_TERMINTOR_SIZE))
                    {
                       for(int i=0; i < size; ++i)
                       {
                            // value must hold at least size bytes; a shorter array throws, is
                            // logged, and returns FAILURE.
                            xcmp_msg_ver_info_reply.value[i] = value[i];
                            ++length;
                       }
                    }
                    else
                    {
                        for (int i = 0; i < (VER_INFO_MAX_DATA - XCMP_MSG_VERSION_INFO_TERMINTOR_SIZE); ++i)
                        {
                            xcmp_msg_ver_info_reply.value[i] = value[i];
                            ++length;
                        }
                    }
                    // length - 3 is the count of value bytes written so far, so the space and NUL
                    // land right after the text. For example, size 5 puts the space at value[5]
                    // and the NUL at value[6], ending at length 10; a capped copy ends at
                    // value[14] with length 18.
                    xcmp_msg_ver_info_reply.value[length++ - MIN_VER_INFO_MSG_SIZE] = XCMP_MSG_VERSION_INFO_REPLY_SPACE;
                    xcmp_msg_ver_info_reply.value[length++ - MIN_VER_INFO_MSG_SIZE] = XCMP_MSG_VERSION_INFO_REPLY_NUL;
                }

                // A null value sends only opcode and result, with length 3 and no terminator.
                m_state_status = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_REPLY, xcmp_msg_ver_info_reply.ToByteArray(), length);
            }
            catch(Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return m_state_status;
        }

        public static success_failure_t xcmp_msg_rx_version_info_reply(ushort xcmp_payload)
        {
            success_failure_t verInfoRepM = success_failure_t.SUCCESS;
            xcmp_msg_ver_info_reply_t xcmp_msg_ver_info_reply = new xcmp_msg_ver_info_reply_t();
            byte length = 0;
            try
            {
                if (xcmp_payload >= MIN_VER_INFO_MSG_SIZE)
                {
                    xcmp_msg_ver_info_reply.result = xcmp_config.xcmp_get_1byte();
                    // Value bytes exist only when the length exceeds the three-byte header.
                    if(xcmp_payload > MIN_VER_INFO_MSG_SIZE)
                    {
                        // Reads length - 3 bytes. For example, length 10 stores 7 bytes; length 25
                        // stops at 15 and leaves the rest unread.
                        for(length = 0; length < (xcmp_payload - MIN_VER_INFO_MSG_SIZE); ++length)
                        {
                            // The break keeps the index within the 15-byte value array.
                            if(length >= (VER_INFO_MAX_DATA))
                            {
                                break;
                            }
                            xcmp_msg_ver_info_reply.value[length] = xcmp_config.xcmp_get_1byte();
                        }
                    }
                    // length passes the number of value bytes stored, which is 0 when the reply
                    // had only a result.
                    xcmp_config.received_xcmp_ver_info_reply(xcmp_msg_ver_info_reply, length);
                }
                else
                {
                    // A short reply reads nothing and does not call the handler.
                    verInfoRepM = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return verInfoRepM;
        }

        public static success_failure_t xcmp_msg_tx_version_info_request(byte type)
        {
            success_failure_t m_state_status = success_failure_t.FAILURE;
            
            try
            {
                xcmp_msg_ver_info_request_t xcmp_msg_ver_info_request = new xcmp_msg_ver_info_request_t();
                // Three bytes, covering opcode and type, so the whole request is counted.
                byte length = MIN_VER_INFO_MSG_SIZE;
                
                xcmp_msg_ver_info_request.opcode = XCMP_MSG_OPCODE_REQUEST_VERSION_INFO;
                xcmp_msg_ver_info_request.type = type;

                m_state_status = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_REQUEST, xcmp_msg_ver_info_request.ToByteArray(), length);

            }
            catch(Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return m_state_status;
        }
    }
}
