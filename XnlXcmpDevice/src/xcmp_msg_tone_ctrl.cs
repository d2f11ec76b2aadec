/*
 * Handles tone control messages: building and sending a tone request, and parsing tone replies and
 * broadcasts. Requests and broadcasts share one layout: opcode, tone control, two-byte tone id and
 * volume control in six bytes, followed by eight tone-spec bytes. Sending reports length 6, or 14
 * when spec bytes for a specific tone are copied. The reply parser needs seven bytes and reads
 * result, tone id and duration. The broadcast parser reads the six-byte header; for a START
 * control it also requires fourteen bytes and reads the eight spec bytes before calling the
 * handler.
 */
using System;

namespace XnlXcmpDevice
{
    public class xcmp_msg_tone_control_request_t
    {
        /// <summary>
        /// 14 = 6 header bytes + SPECIFIC_TONE_ARRAY_LENGTH (8) spec bytes.
        /// </summary>
        public const byte message_size = 14;

        /// <summary>
        /// Spec bytes that are never set stay 0, but they are still serialized.
        /// </summary>
        public byte[] tone_specs = new byte[xcmp_msg_tone_ctrl.SPECIFIC_TONE_ARRAY_LENGTH];

        public ushort opcode { get; set; }
        public byte tone_ctrl { get; set; }
        public ushort tone_id { get; set; }
        public byte tone_vol_ctrl { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.tone_ctrl);
            // tone_id takes offsets 3 to 4, so tone_vol_ctrl sits at 5.
            accyUtils.AccyUtils.writeUInt16(data, 3, this.tone_id);
            accyUtils.AccyUtils.writeByte(data, 5, this.tone_vol_ctrl);

            // CopyTo places the spec bytes at offsets 6 to 13. The array must be exactly eight
            // bytes long to fit in the 14-byte buffer.
            this.tone_specs.CopyTo(data, 6);

            return data;
        }
    }
    /// <summary>
    /// Seven bytes: opcode 0 to 1, result 2, tone identifier 3 to 4 and duration 5 to 6.
    /// </summary>
    public class xcmp_msg_tone_control_reply_t
    {
        public const byte message_size = 7;

        public ushort opcode { get; set; }
        public byte result { get; set; }
        public ushort tone_identifier { get; set; }
        public ushort duration { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.result);
            accyUtils.AccyUtils.writeUInt16(data, 3, this.tone_identifier);
            accyUtils.AccyUtils.writeUInt16(data, 5, this.duration);

            return data;
        }
    }
    /// <summary>
    /// Same byte layout as the request; only the opcode value set by the sender differs.
    /// </summary>
    public class xcmp_msg_tone_control_broadcast_t
    {
        public const byte message_size = 14;

        public byte[] tone_specs = new byte[xcmp_msg_tone_ctrl.SPECIFIC_TONE_ARRAY_LENGTH];

        public ushort opcode { get; set; }
        public byte tone_ctrl { get; set; }
        public ushort tone_id { get; set; }
        public byte tone_vol_ctrl { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.tone_ctrl);
            accyUtils.AccyUtils.writeUInt16(data, 3, this.tone_id);
            accyUtils.AccyUtils.writeByte(data, 5, this.tone_vol_ctrl);

            this.tone_specs.CopyTo(data, 6);

            return data;
        }
    }
    public class xcmp_msg_tone_ctrl
    {
        public const UInt16 XCMP_MSG_OPCODE_REQUEST_TONE_CNTRL = 0x0409;
        public const UInt16 XCMP_MSG_OPCODE_REPLY_TONE_CNTRL = 0x8409;
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_TONE_CNTRL = 0xB409;

        /// <summary>
        /// 7 = opcode 2 + result 1 + tone identifier 2 + duration 2.
        /// </summary>
        public const byte XCMP_MSG_TONE_CTRL_REPLY_EXPECTED_MSG_SIZE = 7;

        /// <summary>
        /// Six header bytes, which is enough for any control other than START.
        /// </summary>
        public const byte XCMP_MSG_TONE_CTRL_BCAST_MIN_MSG_SIZE = 6;

        // size always equals to min msg size for both request and broadcast.
        public const byte XCMP_MSG_TONE_REQUEST_SIZE = 6;

        public const byte SPECIFIC_TONE_ARRAY_LENGTH = 8;

        /// <summary>
        /// Length a START broadcast needs before its spec bytes are read.
        /// </summary>
        public const byte XCMP_MSG_TONE_CTRL_BCAST_FULL_MSG_SIZE = 14;

        // Play/Resume all tones
        public const UInt16 ALL_TONES = 0xFFFF;
        // One tone id
        public const UInt16 SPECIFIC_TONE = 0x0000;

        // Volume set tone
        public const UInt16 VOL_SET_TONE_ID = 39;

        // Portable Volume set tone
        public const UInt16 PORTABLE_VOL_SET_TONE_ID = 53;

        // Tone volume control
        public const byte XCMP_MSG_TONE_CURRENT_VOL_CTRL = 0x00;    // Fixed volume
        public const byte XCMP_MSG_TONE_VOICE_VOL_CTRL = 0x01;      // Volume consistent with current voice
        public const byte XCMP_MSG_TONE_MAX_VOL_CTRL = 0x02;       // Not used

        // Tone control
        public const byte XCMP_MSG_TONE_CTRL_STOP = 0x00;    // Stop transmitting of played tone.
        public const byte XCMP_MSG_TONE_CTRL_START = 0x01;      // Play Tone Request
        public const byte XCMP_MSG_TONE_CTRL_DISABLE = 0x02;      // Disable Tone Requests
        public const byte XCMP_MSG_TONE_CTRL_ENABLE = 0x03;      // Enable tone requests

        // Tone reply result
        public const byte XCMP_MSG_TONE_CTRL_SUCCESS = 0x00;    // Success
        public const byte XCMP_MSG_TONE_CTRL_FAILURE = 0x01;      // Failure 


        /// <summary>
        /// Not public or static, so it is called only from an instance of this class.
        /// </summary>
        success_failure_t xcmp_msg_tx_tone_cntlr_request(byte toneControl, UInt16 tone_id, byte tone_vol_ctrl, byte[] tone_spec )
        {
            success_failure_t m_state_status = success_failure_t.FAILURE;

            try
            {
                xcmp_msg_tone_control_request_t tone_control = new xcmp_msg_tone_control_request_t();
                // Example: tone_id 39 sends with length 6, while tone_id 0 with a non-null spec
                // sends with length 14. The serialized array is 14 bytes in both cases.
                byte length = XCMP_MSG_TONE_REQUEST_SIZE;
                
                tone_control.opcode = XCMP_MSG_OPCODE_REQUEST_TONE_CNTRL;
                tone_control.tone_ctrl = toneControl;
                tone_control.tone_id = tone_id;
                tone_control.tone_vol_ctrl = tone_vol_ctrl;
                // Spec bytes are copied only when both conditions hold. A null spec or a nonzero
                // id sends only the header length.
                if(tone_id == SPECIFIC_TONE && tone_spec != null)
                {
                    for(byte i=0; i < SPECIFIC_TONE_ARRAY_LENGTH; ++i)
                    {
                       // tone_spec must hold at least eight bytes; a shorter array throws, is
                       // logged, and returns FAILURE.
                       tone_control.tone_specs[i]  = tone_spec[i];
                       ++length;
                    }
                }
                // Sent as an XNL request. m_state_status stays FAILURE only if an exception occurs
                // before this call returns.
                m_state_status = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_REQUEST, tone_control.ToByteArray(), length);
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return m_state_status;
        }

        public static success_failure_t xcmp_msg_rx_tone_control_reply(ushort xcmp_payload)
        {
            success_failure_t toneControlResp = success_failure_t.SUCCESS;
            xcmp_msg_tone_control_reply_t tone_control_reply = new xcmp_msg_tone_control_reply_t();
            try
            {
                // The limit of 7 counts the opcode bytes that were consumed before this method.
                if (xcmp_payload >= XCMP_MSG_TONE_CTRL_REPLY_EXPECTED_MSG_SIZE)
                {
                    // Read order follows the reply layout: one byte of result, then two bytes each
                    // for tone id and duration.
                    tone_control_reply.result = xcmp_config.xcmp_get_1byte();
                    tone_control_reply.tone_identifier = xcmp_config.xcmp_get_2bytes();
                    tone_control_reply.duration = xcmp_config.xcmp_get_2bytes();

                    // The handler receives a message object whose opcode property is left at 0.
                    xcmp_config.received_xcmp_tone_control_reply(tone_control_reply);
                }
                else
                {
                    // A short reply reads nothing and does not call the handler.
                    toneControlResp = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return toneControlResp;
        }

        public static success_failure_t xcmp_msg_rx_tone_control_bcast(ushort xcmp_payload)
        {
            success_failure_t toneControlBcast = success_failure_t.SUCCESS;
            xcmp_msg_tone_control_broadcast_t tone_control_broadcast = new xcmp_msg_tone_control_broadcast_t();
            try
            {
                // Lengths below 6 read nothing and report FAILURE.
                if (xcmp_payload >= XCMP_MSG_TONE_CTRL_BCAST_MIN_MSG_SIZE)
                {
                    tone_control_broadcast.tone_ctrl = xcmp_config.xcmp_get_1byte();
                    tone_control_broadcast.tone_id = xcmp_config.xcmp_get_2bytes();
                    tone_control_broadcast.tone_vol_ctrl = xcmp_config.xcmp_get_1byte();

                    // Only START carries spec bytes; other controls are complete at 6 bytes.
                    if(tone_control_broadcast.tone_ctrl == XCMP_MSG_TONE_CTRL_START)
                    {
                        if (xcmp_payload >= XCMP_MSG_TONE_CTRL_BCAST_FULL_MSG_SIZE)
                        {
                            // The eight reads fill tone_specs in wire order, from offset 6 to 13.
                            for(byte i=0; i<SPECIFIC_TONE_ARRAY_LENGTH; ++i)
                            {
                                tone_control_broadcast.tone_specs[i] = xcmp_config.xcmp_get_1byte();
                            }
                        }
                        else
                        {
                            // A START shorter than 14 bytes gives FAILURE after the four header
                            // fields are already read, and the handler is skipped.
                            toneControlBcast = success_failure_t.FAILURE;
                        }
                    }
                    // The handler runs only while the status is still SUCCESS, so a truncated
                    // START never reaches it.
                    if(toneControlBcast == success_failure_t.SUCCESS)
                    {
                        xcmp_config.received_xcmp_tone_control_bcast(tone_control_broadcast);
                    }
                }
                else
                {
                    toneControlBcast = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                // The exception is logged, and the status set so far is returned.
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            
            return toneControlBcast;
        }

    }

}
