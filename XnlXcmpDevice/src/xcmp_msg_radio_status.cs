/*
 * Sends a radio status request carrying a condition byte and parses the matching reply. In the
 * reply, the condition and status fields are optional. The request is serialized as opcode plus
 * condition and sent as an XNL request. The reply parser reads the result, then reads condition
 * and status only when the reported length covers them. Fields that are not present are left at 0,
 * and the object goes to xcmp_config.received_xcmp_radio_status_reply.
 */
using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Three bytes: opcode at 0 to 1, condition at 2.
    /// </summary>
    public class xcmp_msg_radio_status_request_t
    {
        public const byte message_size = 3;

        public ushort opcode { get; set; }
        public byte condition { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.condition);

            return data;
        }
    }
    /// <summary>
    /// Five bytes: opcode 0 to 1, result 2, condition 3 and status 4.
    /// </summary>
    public class xcmp_msg_radio_status_reply_t
    {
        public const byte message_size = 5;

        public ushort opcode { get; set; }
        public byte result { get; set; }
        public byte condition { get; set; }
        public byte status { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.result);
            accyUtils.AccyUtils.writeByte(data, 3, this.condition);
            accyUtils.AccyUtils.writeByte(data, 4, this.status);

            return data;
        }
    }
    public class xcmp_msg_radio_status
    {
        /// <summary>
        /// Not public, so only this class uses the request opcode directly.
        /// </summary>
        const ushort XCMP_MSG_OPCODE_REQUEST_RADIO_STATUS = 0x000E;
        public const ushort XCMP_MSG_OPCODE_REPLY_RADIO_STATUS = 0x800E;

        // The minimum length of the Radio Status Reply message (i.e., the Condition and Status fields are noT present).
        const byte MIN_RADIO_STATUS_REPLY_LENGTH = 3;

        // Radio Status Reply message (i.e., the Condition field is present but the Status field is not present).
        const byte RADIO_STATUS_REPLY_WITH_CONDITION = 4;

        /// <summary>
        /// The status field is present only from a length of 5.
        /// </summary>
        const byte RADIO_STATUS_WITH_OPTIONAL_FIELD_MIN_LENGTH = 5;

        public static success_failure_t xcmp_msg_radio_status_request(byte condition)
        {
            success_failure_t p25RadioStatusReqM = success_failure_t.FAILURE;
            try
            {
                xcmp_msg_radio_status_request_t p25_radio_status_request = new xcmp_msg_radio_status_request_t();
                // Reuses the reply minimum of 3, which equals the request's message_size, so the
                // whole request is counted in the length.
                byte length = MIN_RADIO_STATUS_REPLY_LENGTH;

                p25_radio_status_request.opcode = XCMP_MSG_OPCODE_REQUEST_RADIO_STATUS;
                p25_radio_status_request.condition = condition;

                p25RadioStatusReqM = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_REQUEST, p25_radio_status_request.ToByteArray(), length);
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return p25RadioStatusReqM;
        }

        public static success_failure_t xcmp_msg_rx_radio_status_reply(ushort xcmp_payload)
        {
            success_failure_t p25RadioStatusResM = success_failure_t.SUCCESS;
            xcmp_msg_radio_status_reply_t p25_radio_status_reply = new xcmp_msg_radio_status_reply_t();
            try
            {
                // Each further field is read only when the length covers it. For example, a length
                // of 4 reads result and condition and leaves status at 0; a length of 3 reads
                // result alone.
                if (xcmp_payload >= MIN_RADIO_STATUS_REPLY_LENGTH)
                {
                    p25_radio_status_reply.result = xcmp_config.xcmp_get_1byte();
                    if (xcmp_payload >= RADIO_STATUS_REPLY_WITH_CONDITION)
                    {
                        p25_radio_status_reply.condition = xcmp_config.xcmp_get_1byte();
                        if (xcmp_payload >= RADIO_STATUS_WITH_OPTIONAL_FIELD_MIN_LENGTH)
                        {
                            p25_radio_status_reply.status = xcmp_config.xcmp_get_1byte();
                        }
                    }
                    // The handler is called even when optional fields are missing. A status of 0
                    // therefore cannot be told apart from an absent status.
                    xcmp_config.received_xcmp_radio_status_reply(p25_radio_status_reply);
                }
                else
                {
                    // Lengths below 3 read nothing and do not call the handler.
                    p25RadioStatusResM = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                // The exception is logged, and the status already set is returned.
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return p25RadioStatusResM;
        }
    }
}
