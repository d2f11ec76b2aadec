/*
 * Decodes incoming XCMP payloads that arrive as byte queues, runs the device-initialisation
 * handshake, and builds outgoing XCMP messages as byte arrays. xcmp_process_init and
 * xcmp_process_message put the incoming queue into the static ptr_to_xcmp_payload_glb, read the
 * two-byte opcode through xcmp_config's getters, then hand off to per-message rx parsers that keep
 * pulling bytes from that same queue before calling xcmp_config's received_* hooks. The field is
 * set back to null before either entry point returns. The init path moves
 * xnl_device.device.xcmp_state from WAITING_FOR_XCMP_DEVINIT to WAITING_FOR_XCMP_DEVINIT_DONE and
 * then to XCMP_IDLE, and opcode dispatch happens only in XCMP_IDLE. The message classes lay out
 * their fields at fixed offsets with accyUtils and pass the bytes to
 * xnl_msg_data_msg.xnl_tx_data_msg.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace XnlXcmpDevice
{
    /// <summary>
    /// Holds the payload queue shared by every parser, and the two entry points that route a
    /// payload by device state and opcode.
    /// </summary>
    public class xcmp
    {
        /// <summary>
        /// Reply opcodes are the request opcode with bit 15 set; for example 0x0451 | 0x8000 gives
        /// the audio filter reply 0x8451.
        /// </summary>
        public const UInt16 XCMP_MSG_OPCODE_REPLY = 0x8000;
        /// <summary>
        /// Selects the top four opcode bits. A zero result marks a request opcode: 0x0451 &amp;
        /// 0xF000 = 0. A broadcast or reply is non-zero: 0xB451 &amp; 0xF000 = 0xB000.
        /// </summary>
        public const UInt16 XCMP_MSG_REQUEST_OPCODE_MASK = 0xF000;
        /// <summary>
        /// Length of a result-only reply: two opcode bytes plus one result byte.
        /// xcmp_msg_rx_audio_filter_reply compares the payload length against this value to decide
        /// to read the result byte alone.
        /// </summary>
        public const byte UNSUPPORTED_MSG_REPLY_XCMP_PAYLOAD = 3;
        public const byte UNSUPPORTED_MSG_REPLY_RESULT_CODE = 3;
        /// <summary>
        /// An invalid-message reply has the same three-byte length as an unsupported one; only the
        /// result code differs (4 here, 3 above).
        /// </summary>
        public const byte INVALID_MSG_REPLY_XCMP_PAYLOAD = 3;
        public const byte INVALID_MSG_REPLY_RESULT_CODE = 4;

        /// <summary>
        /// Payload queue of the message now being processed. The process functions set it and clear
        /// it to null, and the xcmp_config getters dequeue from it. A payload must therefore be
        /// fully handled before another call replaces it. Assigning the field is not covered by the
        /// lock that the getters take on the queue.
        /// </summary>
        public static Queue<byte> ptr_to_xcmp_payload_glb;

        /// <summary>
        /// Returns FAILURE by default, XCMP_UNSUPPORTED_REQ for an opcode the current state does
        /// not expect, and otherwise the outcome of the init parsers. Only this method moves
        /// xcmp_state through the two waiting states.
        /// </summary>
        public static xcmp_return_value_t xcmp_process_init(Queue<byte> payload_data_ptr, UInt16 payload_length)
        {
            // Starts as FAILURE, so states without a case and exceptions thrown before any
            // assignment both report failure.
            xcmp_return_value_t ret_val = xcmp_return_value_t.XCMP_FAILURE;
            byte init_type;

            // The queue must be published before the opcode is read, because xcmp_get_2bytes reads
            // through this field and not through the parameter.
            ptr_to_xcmp_payload_glb = payload_data_ptr;
            UInt16 xcmp_opcode = 0;
            

            try
            {
                // payload_length counts the two opcode bytes. With fewer than two bytes there is
                // no opcode, so the field is cleared and the method returns at once.
                if (payload_length >= 2)
                {
                    // The opcode is big-endian: the queued bytes 0xB4 then 0x00 give 0xB400.
                    xcmp_opcode = xcmp_config.xcmp_get_2bytes();
                }
                else
                {
                    ptr_to_xcmp_payload_glb = null;
                    return xcmp_return_value_t.XCMP_FAILURE;
                }
                // States other than the two listed, XCMP_IDLE included, reach the default case and
                // leave ret_val at FAILURE without reading further.
                switch (XnlXcmpDevice.xnl_device.device.xcmp_state)
                {
                    case xcmp_states_t.WAITING_FOR_XCMP_DEVINIT:
                        // While waiting for device init only a device-initialisation broadcast is accepted;
                        // anything else is reported as unsupported without advancing the state.
                        if (xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS == xcmp_opcode)
                        {
                            // The length check counts the opcode. A device-init broadcast shorter
                            // than XCMP_DEVINIT_MSG_MIN_SIZE_CHK (5) is rejected without parsing.
                            if (payload_length >= xcmp_msg_dev_init_status.XCMP_DEVINIT_MSG_MIN_SIZE_CHK)
                            {
                                // The parser returns success_failure_t. The cast keeps the numeric
                                // value, so the check below holds only while that value lines up
                                // with xcmp_return_value_t.XCMP_SUCCESS.
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)xcmp_msg_dev_init_status.xcmp_msg_rx_wait_device_init(payload_length);

                                if (ret_val != xcmp_return_value_t.XCMP_SUCCESS)
                                {
                                    break;
                                }
                                // This side's own status broadcast is sent only after the radio's
                                // STATUS broadcast has been parsed and stored. The send logs and
                                // absorbs its own failures, so the state still advances if the
                                // send fails.
                                xcmp_config.xcmp_msg_app_tx_devinitsts_status();
                                XnlXcmpDevice.xnl_device.device.xcmp_state = xcmp_states_t.WAITING_FOR_XCMP_DEVINIT_DONE;
                                break;
                            }
                            // The opcode matched but the broadcast is too short; the state stays
                            // as it is.
                            ret_val = xcmp_return_value_t.XCMP_FAILURE;
                            break;
                        }
                        // Any other opcode is answered as unsupported and the handshake stays in
                        // this state.
                        ret_val = xcmp_return_value_t.XCMP_UNSUPPORTED_REQ;
                        break;

                    case xcmp_states_t.WAITING_FOR_XCMP_DEVINIT_DONE:
                        if (xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS == xcmp_opcode)
                        {
                            if (payload_length >= xcmp_msg_dev_init_status.XCMP_DEVINIT_MSG_MIN_SIZE_CHK)
                            {
                                // Returns the raw init-type byte. It is 0 if an exception occurs
                                // before the byte is read. Only the UPDATE type has its remaining
                                // fields parsed and stored.
                                init_type = xcmp_msg_dev_init_status.xcmp_msg_rx_device_init_done(payload_length);

                                // COMPLETE ends the handshake: the state becomes XCMP_IDLE, which
                                // unlocks opcode dispatch in xcmp_process_message, and the
                                // authentication flag is set. No other code in this file sets
                                // either one.
                                if (init_type == xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_COMPLETE)
                                {
                                    ret_val = xcmp_return_value_t.XCMP_SUCCESS;
                                    XnlXcmpDevice.xnl_device.device.xcmp_state = xcmp_states_t.XCMP_IDLE;
                                    XnlXcmpDevice.xnl_device.device.is_xcmp_authentication_complete = true;
                                }
                                else if (init_type == xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_UPDATE)
                                {
                                    // An UPDATE has already added its descriptor to the device
                                    // list. The state stays in WAITING_FOR_XCMP_DEVINIT_DONE so
                                    // that more updates, or the COMPLETE, can follow.
                                    ret_val = xcmp_return_value_t.XCMP_SUCCESS;
                                }
                                else
                                {
                                    // Any other init type fails without a state change. This
                                    // includes STATUS (0), and 0 is also what the parser returns
                                    // after an exception.
                                    ret_val = xcmp_return_value_t.XCMP_FAILURE;
                                }
                            }
                            else
                            {
                                ret_val = xcmp_return_value_t.XCMP_FAILURE;
                            }
                        }
                        else
                        {
                            ret_val = xcmp_return_value_t.XCMP_UNSUPPORTED_REQ;
                        }
                        break;

                    // No handling for other states; ret_val keeps its initial FAILURE.
                    default:
                        break;

                }
            }
            catch (Exception e)
            {
                // Only the message is logged. ret_val keeps whatever value it held when the
                // exception was thrown.
                XnlXcmpDevice.xnl_device.writeLog(e.Message);
            }

            // Runs after both the normal path and the catch, so the shared field does not keep
            // this queue past the call.
            ptr_to_xcmp_payload_glb = null;

            return ret_val;
        }

        /// <summary>
        /// Handles every payload that arrives after init. Known opcodes go to their parsers only in
        /// XCMP_IDLE. Opcodes that are unknown, or that arrive outside idle, are sorted by the
        /// request mask into UNSUPPORTED_REQ or FAILURE.
        /// </summary>
        public static xcmp_return_value_t xcmp_process_message(Queue<byte> payload_data_ptr, UInt16 payload_length)
        {
            // Stays FAILURE if an exception is thrown before any branch assigns a result.
            xcmp_return_value_t ret_val = xcmp_return_value_t.XCMP_FAILURE;
            UInt16 xcmp_opcode;

            /* Error Checking */
            try
            {
                // Published inside the try here, but each path still clears it before returning,
                // like xcmp_process_init does.
                ptr_to_xcmp_payload_glb = payload_data_ptr;
                xcmp_opcode = 0;

                // The same two-byte minimum as the init path, because the opcode counts toward
                // payload_length.
                if (payload_length >= 2)
                {
                    xcmp_opcode = xcmp_config.xcmp_get_2bytes();
                }
                else
                {
                    ptr_to_xcmp_payload_glb = null;
                    return xcmp_return_value_t.XCMP_FAILURE;
                }

                // Dispatch by opcode is allowed only after the init handshake has set XCMP_IDLE.
                if (XnlXcmpDevice.xcmp_states_t.XCMP_IDLE == XnlXcmpDevice.xnl_device.device.xcmp_state)
                {
                    // Each parser is given the full payload_length, opcode included, and reads the
                    // remaining fields from the shared queue. Its success_failure_t result is cast
                    // to xcmp_return_value_t by numeric value.
                    switch (xcmp_opcode)
                    {
                        case XnlXcmpDevice.xcmp_msg_audio_filter.XCMP_MSG_OPCODE_REPLY_AUDIO_FILTER:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_audio_filter.xcmp_msg_rx_audio_filter_reply(payload_length);
                                break;
                            }
                        case XnlXcmpDevice.xcmp_msg_audio_filter.XCMP_MSG_OPCODE_BROADCAST_AUDIO_FILTER:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_audio_filter.xcmp_msg_rx_audio_filter_broadcast(payload_length);
                                break;
                            }
                        // The only request opcode handled here. The reply is sent from
                        // xcmp_config.received_xcmp_ver_info_req.
                        case XnlXcmpDevice.xcmp_msg_ver_info.XCMP_MSG_OPCODE_REQUEST_VERSION_INFO:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_ver_info.xcmp_msg_rx_version_info_request(payload_length);
                                break;
                            }

                        case XnlXcmpDevice.xcmp_msg_ver_info.XCMP_MSG_OPCODE_REPLY_VERSION_INFO:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_ver_info.xcmp_msg_rx_version_info_reply(payload_length);
                                break;
                            }
                        case XnlXcmpDevice.xcmp_msg_radio_status.XCMP_MSG_OPCODE_REPLY_RADIO_STATUS:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_radio_status.xcmp_msg_rx_radio_status_reply(payload_length);
                                break;
                            }
                        case XnlXcmpDevice.xcmp_msg_vol_cntrl.XCMP_MSG_OPCODE_BROADCAST_VOL_CNTRL:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_vol_cntrl.xcmp_msg_rx_volume_control_broadcast(payload_length);
                                break;
                            }
                        case XnlXcmpDevice.xcmp_msg_vol_cntrl.XCMP_MSG_OPCODE_REPLY_VOL_CNTRL:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_vol_cntrl.xcmp_msg_rx_volume_control_reply(payload_length);
                                break;
                            }

                        case XnlXcmpDevice.xcmp_msg_tone_ctrl.XCMP_MSG_OPCODE_REPLY_TONE_CNTRL:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_tone_ctrl.xcmp_msg_rx_tone_control_reply(payload_length);
                                break;
                            }

                        case XnlXcmpDevice.xcmp_msg_tone_ctrl.XCMP_MSG_OPCODE_BROADCAST_TONE_CNTRL:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_tone_ctrl.xcmp_msg_rx_tone_control_bcast(payload_length);
                                break;
                            }

                        case XnlXcmpDevice.xcmp_msg_pu_input.XCMP_MSG_OPCODE_BROADCAST_PU_INPUT:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_pu_input.xcmp_msg_rx_physical_user_input_bcast(payload_length);
                                break;
                            }

                        case XnlXcmpDevice.xcmp_msg_mic_control.XCMP_MSG_OPCODE_BROADCAST_MIC_CONTROL:
                            {
                                ret_val = (XnlXcmpDevice.xcmp_return_value_t)XnlXcmpDevice.xcmp_msg_mic_control.xcmp_msg_rx_mic_control_broadcast(payload_length);
                                break;
                            }

                        default:
                            {
                                // Unknown request opcodes (top nibble 0) are recorded and answered
                                // as unsupported. Unknown replies or broadcasts, such as an 0x8xxx
                                // or 0xBxxx opcode, just give FAILURE.
                                if ((xcmp.XCMP_MSG_REQUEST_OPCODE_MASK & xcmp_opcode) == 0)
                                {
                                    // Stores the opcode in xcmp_config.unsupported_opcode,
                                    // overwriting the previous one.
                                    xcmp_config.received_xcmp_unsupported_msg(xcmp_opcode);
                                    ret_val = xcmp_return_value_t.XCMP_UNSUPPORTED_REQ;
                                }
                                else
                                    ret_val = xcmp_return_value_t.XCMP_FAILURE;
                                break;
                            }
                    } // switch ends
                } // if ends
                else
                {
                    // Outside XCMP_IDLE even known opcodes are not parsed. For example, an audio
                    // filter reply 0x8451 arriving before init gives FAILURE, while the request
                    // 0x0451 is recorded as unsupported.
                    if ((xcmp.XCMP_MSG_REQUEST_OPCODE_MASK & xcmp_opcode) == 0)
                    {
                        xcmp_config.received_xcmp_unsupported_msg(xcmp_opcode);
                        ret_val = xcmp_return_value_t.XCMP_UNSUPPORTED_REQ;
                    }
                    else
                        ret_val = xcmp_return_value_t.XCMP_FAILURE;
                }

            }
            catch (Exception e)
            {
                // The exception is logged and ret_val is returned as it stood.
                XnlXcmpDevice.xnl_device.writeLog(e.Message);
            }

            // Cleared on every path that reaches here; the short-payload path clears the field
            // before its early return.
            ptr_to_xcmp_payload_glb = null;

            return ret_val;
        }
    }

    /// <summary>
    /// Reads bytes from the shared payload queue, builds this side's init status broadcast, and
    /// provides the received_* hooks that the per-message parsers call with decoded fields.
    /// </summary>
    public class xcmp_config
    {
        public const byte FRSM_SW_VERSION_BUFFER_SIZE = 10;
        public const byte FRSM_SW_VER_XCMP_MES_SIZE = 14;
        public const byte FRSM_HW_NAME_XCMP_MES_SIZE = 9;
        public const byte FRSM_HW_VER_XCMP_MES_SIZE = 7;
        public const byte FRSM_INVALID_VER_REQ_MES_SIZE = 3;
        /// <summary>
        /// Six bytes hold three attribute/value pairs: speaker, mic and control id, as filled in
        /// xcmp_msg_app_tx_devinitsts_status.
        /// </summary>
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_SIZE = 6;

        /// <summary>
        /// The last opcode passed to received_xcmp_unsupported_msg. Each new one overwrites it.
        /// </summary>
        public static ushort unsupported_opcode;
        public static ushort invalid_msg_opcode = 0;
        /// <summary>
        /// The DINC audio filter value plus one, set by both the audio filter reply and the audio
        /// filter broadcast handlers.
        /// </summary>
        static byte profile_msg;
        /// <summary>
        /// Dequeues one byte under a lock on the queue. Dequeue on an empty queue throws
        /// InvalidOperationException, and lock on a null field throws ArgumentNullException. Both
        /// are logged and give 0, so reading past the end of a payload yields zeros that callers
        /// cannot tell apart from real data.
        /// </summary>
        public static byte xcmp_get_1byte()
        {
            try
            {
                lock (xcmp.ptr_to_xcmp_payload_glb)
                {
                    return xcmp.ptr_to_xcmp_payload_glb.Dequeue();
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
                return 0;
            }
        }

        /// <summary>
        /// Combines two bytes big-endian, first byte high. For example, 0x12 then 0x34 gives
        /// 0x1234. When only 0x12 remains, the missing byte reads as 0 and the result is 0x1200.
        /// </summary>
        public static UInt16 xcmp_get_2bytes()
        {
            UInt16 value;

            value = 0;
            try
            {
                // two bytes
                value = xcmp_get_1byte();

                // The shift moves the first byte into the high half before the second byte is ORed
                // into the low half; the order of the two reads fixes the byte order.
                value <<= 8;
                value |= xcmp_get_1byte(); // one byte
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }

            return value;
        }

        /// <summary>
        /// Drops count bytes without decoding them, holding the lock for the whole loop. A count of
        /// zero or less removes nothing. If the queue runs out, the bytes already dequeued stay
        /// removed, and the exception ends the loop and is logged.
        /// </summary>
        public static void xcmp_discard_buffer_bytes(int count)
        {
            try
            {
                lock (xcmp.ptr_to_xcmp_payload_glb)
                {
                    for (int cnt_i = 0; cnt_i < count; cnt_i++)
                    {
                        xcmp.ptr_to_xcmp_payload_glb.Dequeue();
                    }
                }
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }
        
        /// <summary>
        /// Sends this side's answer to the radio's STATUS broadcast: no speaker, no mic and a
        /// volume control id. The result of the send is not checked.
        /// </summary>
        public static void xcmp_msg_app_tx_devinitsts_status()
        {
            try
            {
                // Each even index holds an attribute id and the byte after it holds that
                // attribute's value, the same pairing that device_descriptor_t models.
                byte[] dev_desc_data_status = new byte[XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_SIZE];

                dev_desc_data_status[0] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_SPEAKER;
                dev_desc_data_status[1] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_SPEAKER_NONE;
                dev_desc_data_status[2] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_MIC;
                dev_desc_data_status[3] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_MIC_NONE;
                dev_desc_data_status[4] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_CONTROL_ID;
                dev_desc_data_status[5] = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_VOLUME;

                // Fixed header values are version 1, init type STATUS, device type external mic
                // and no device errors. With six descriptor bytes the sent size becomes 11 + 6 =
                // 17.
                XnlXcmpDevice.xcmp_msg_dev_init_status.xcmp_msg_tx_devinitsts_status (XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_VERSION_NUMBER, XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_STATUS, XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_EXTERNAL_MIC,
                          XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_STATUS_NO_ERRORS, XnlXcmpDevice.xcmp_config.XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_SIZE, dev_desc_data_status);

                }
            catch(Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }
        /// <summary>
        /// Only a result of XCMP_RESULT_OK reaches the function switch, and none of its cases
        /// changes any state.
        /// </summary>
        public static void received_xcmp_volume_ctrl_reply(XnlXcmpDevice.xcmp_msg_volume_ctrl_reply_msg_t vol_ctl_rep, UInt16 payload_length)
        {
            try
            {
                /* Function call is successful */
                if (vol_ctl_rep.result == (byte)XnlXcmpDevice.xcmp_reply_result_t.XCMP_RESULT_OK)
                {
                    switch (vol_ctl_rep.function)
                    {
                        case XnlXcmpDevice.xcmp_msg_vol_cntrl.XCMP_MSG_VOL_CTRL_FUNC_SET_VOLUME:
                            {
                                break;
                            }
                        case XnlXcmpDevice.xcmp_msg_vol_cntrl.XCMP_MSG_VOL_CTRL_FUNC_REPLY_VOLUME:
                            {
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        public static void received_xcmp_volume_ctrl_bcast(xcmp_msg_volume_ctrl_broadcast_msg_t vol_ctl_bcast)
        {
        }

        /// <summary>
        /// OK and each listed error result all end in a plain break, so a tone control reply
        /// changes no state.
        /// </summary>
        public static void received_xcmp_tone_control_reply(xcmp_msg_tone_control_reply_t tone_ctrl_rep)
        {
            try
            {
                switch (tone_ctrl_rep.result)
                {
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_OK:
                        {
                            break;
                        }
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_INVALID_REQUEST:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_BUSY:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_COND_NOT_REQUIRED:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_DATA_NOT_RDY:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_EXT_OUTDEV:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_INV_MODE:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_INV_ZONE:
                    case (byte)xcmp_reply_result_t.XCMP_RESULT_TX_TIMEOUT:
                        {
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        public static void received_xcmp_tone_control_bcast(xcmp_msg_tone_control_broadcast_t tone_ctrl_bcast)
        {
        }

        /// <summary>
        /// Only PUI ids 1 and 4 are matched; any other id leaves the switch at once, with no
        /// effect.
        /// </summary>
        public static void received_xcmp_pui_bcast(xcmp_msg_pui_broadcast_t pui_brdcst_msg)
        {
            try
            {
                switch (pui_brdcst_msg.id)
                {
                    /* OFF state PUI message */
                    case 1:
                        {
                            /* OFF state */
                            if (pui_brdcst_msg.state == 0)
                            {
                            }
                            break;
                        }

                    case 4:
                        {
                            if (pui_brdcst_msg.type == xcmp_msg_pu_input.XCMP_MSG_PUI_TYPE_ABSOLUTE_STATIC_SWITCH)
                            {
                                break;
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Splits the broadcast's mic type byte into a type bitfield and a selector with
        /// xcmp_msg_mic_control helpers, then maps it onto the radio mic type and state. The switch
        /// on the mapped state changes nothing.
        /// </summary>
        public static void received_xcmp_mic_status_broadcast(xcmp_msg_mic_control_broadcast_t mic_ctrl_bcast_msg)
        {
            try
            {
                byte mic_id = 0;
              
                mic_type_t tmp_mic_type = new mic_type_t();
                radio_mic_control_msg_t radio_mic_ctrl_msg = new radio_mic_control_msg_t();
                
                mic_id = mic_ctrl_bcast_msg.mic_cntrl_mic_type;
                tmp_mic_type.mic_type_bitfield = xcmp_msg_mic_control.get_mic_type_bitfield(mic_id);
                tmp_mic_type.multi_mic_selector = xcmp_msg_mic_control.get_mic_selector_bitfield(mic_id);
                // The state byte is cast to the enum without a range check. A value outside the
                // listed states matches no case in the switch below.
                radio_mic_ctrl_msg.radio_mic_state = (radio_mic_state_t)mic_ctrl_bcast_msg.mic_cntrl_mic_state;
                
                // Only MIC_EXTERNAL maps to the external radio type. Internal, option board,
                // invalid and any unlisted bitfield all map to internal.
                switch (tmp_mic_type.mic_type_bitfield)
                {
                    case mic_type_bitfield_t.MIC_EXTERNAL:
                        radio_mic_ctrl_msg.radio_mic_type = (radio_mic_type_t.RADIO_MIC_CTRL_MIC_TYPE_EXTERNAL);
                        break;

                    case mic_type_bitfield_t.MIC_INTERNAL:
                    case mic_type_bitfield_t.MIC_OPTION_BOARD:
                    case mic_type_bitfield_t.MIC_TYPE_INVALID:
                    default:
                        radio_mic_ctrl_msg.radio_mic_type = (radio_mic_type_t.RADIO_MIC_CTRL_MIC_TYPE_INTERNAL);
                        break;
                }

                // The type set above is only ever EXTERNAL or INTERNAL, so this condition holds
                // exactly when the mic is external.
                if (radio_mic_ctrl_msg.radio_mic_type != radio_mic_type_t.RADIO_MIC_CTRL_MIC_TYPE_RESERVED
                    && radio_mic_ctrl_msg.radio_mic_type == radio_mic_type_t.RADIO_MIC_CTRL_MIC_TYPE_EXTERNAL)
                {
                    switch (radio_mic_ctrl_msg.radio_mic_state)
                    {
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_DISABLED:
                            break;
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_ENABLED:
                            break;
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_BLUETOOTH_CONNECTED:
                            break;
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_BLUETOOTH_CONNECTING:
                            break;
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_NOISE_SUPPRESSED:
                            break;
                        case radio_mic_state_t.RADIO_MIC_CTRL_MIC_STATE_ENABLED_SEL:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Updates profile_msg only for an OK reply whose filter type is DINC. A result-only reply
        /// leaves type and value at 0.
        /// </summary>
        public static void received_xcmp_audio_filter_reply(xcmp_msg_audio_filter_reply_t audio_filt_rep)
        {
            /* Function call is successful */
            try
            {
                if (audio_filt_rep.result == (byte)xcmp_reply_result_t.XCMP_RESULT_OK)
                {
                    /* Dinc is on */
                    if (audio_filt_rep.type == xcmp_msg_audio_filter.AUDIO_FILTER_TYPE_DINC)
                    {
                        // The byte cast wraps: a value of 2 stores 3, and a value of 255 stores 0.
                        profile_msg = (byte) (audio_filt_rep.value + 1);
                    }
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Unlike the reply handler, this handler has no result to check; any DINC broadcast
        /// updates profile_msg.
        /// </summary>
        public static void received_xcmp_audio_filter_bcast(xcmp_msg_audio_filter_broadcast_t audio_filt_bcast)
        {
            try
            {
                if (audio_filt_bcast.type == xcmp_msg_audio_filter.AUDIO_FILTER_TYPE_DINC)
                {
                    // Same plus-one mapping as the reply handler, wrapping 255 to 0.
                    profile_msg = (byte)(audio_filt_bcast.value + 1);
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Answers a version request. Software version, hardware name and hardware version get an
        /// OK reply with ten data bytes; any other type gets BAD_FORMAT with no data.
        /// </summary>
        public static void received_xcmp_ver_info_req(xcmp_msg_ver_info_request_t ver_info_req)
        {
            try
            {
                // Newly allocated and not written before sending, so the OK reply carries ten zero
                // bytes.
                byte[] ver_info = new byte[10];

                switch ((XnlXcmpDevice.version_info_type_t)ver_info_req.type)
                {
                    case XnlXcmpDevice.version_info_type_t.XCMP_MSG_OPCODE_VERSION_INFORMATION_SOFTWARE_VERSION:
                    case XnlXcmpDevice.version_info_type_t.HARDWARE_NAME_TYPE:
                    case XnlXcmpDevice.version_info_type_t.HARDWARE_VERSION_TYPE:
                        {

                            // sizeof(byte) * 10 evaluates to 10, the full length of ver_info.
                            xcmp_msg_ver_info.xcmp_msg_tx_version_info_reply((byte)xcmp_reply_result_t.XCMP_RESULT_OK, ver_info, sizeof(byte) * 10);
                            break;

                        }

                    default:
                        {
                            // A null buffer with length 0 sends a reply that carries only the
                            // result code.
                            XnlXcmpDevice.xcmp_msg_ver_info.xcmp_msg_tx_version_info_reply((byte)xcmp_reply_result_t.XCMP_RESULT_BAD_FORMAT, null, 0);
                            break;
                        }
                }
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        public static void received_xcmp_ver_info_reply(xcmp_msg_ver_info_reply_t ver_info_rep, byte payload_size)
        {
            // Branches are tried in order: payload_size at or above the full reply size, then
            // equal to the one-value size, then equal to the empty size. Only the one-value OK
            // reply whose value[0] is 0 has an effect: it sends a software-version request.
            try
            {
                
                /* HAS VALUE*/
                if (payload_size >= (byte)XnlXcmpDevice.xcmp_msg_reply_payload_size_t.XCMP_VERSION_INFORMATION_REPLY_SIZE)
                {
                    /* NO ERROR */
                    if (ver_info_rep.result == (byte)XnlXcmpDevice.xcmp_reply_result_t.XCMP_RESULT_OK)
                    {
                        /* Device Name*/
                        if (ver_info_rep.value[1] == 0x30)
                        {
                        }
                        /* Device Version*/
                        else if (ver_info_rep.value[1] == 0x31)
                        {
                            if (ver_info_rep.value[2] == 0x30)
                            {
                            }
                        }
                    }

                }
                /* Payload has only result */
                else if (payload_size == (byte)XnlXcmpDevice.xcmp_msg_reply_payload_size_t.XCMP_VERSION_INFORMATION_REPLY_VAL_1)
                {
                    /* NO ERROR */
                    if (ver_info_rep.result == (byte)XnlXcmpDevice.xcmp_reply_result_t.XCMP_RESULT_OK)
                    {
                        /* Device Name is only one byte version */
                        if (ver_info_rep.value[0] == 0x00)
                        {
                            // The request's success or failure is compared, but neither outcome
                            // leads to any further action.
                            if (XnlXcmpDevice.xcmp_msg_ver_info.xcmp_msg_tx_version_info_request((byte)XnlXcmpDevice.version_info_type_t.XCMP_MSG_OPCODE_VERSION_INFORMATION_SOFTWARE_VERSION)
                                == XnlXcmpDevice.success_failure_t.SUCCESS)
                            {
                            }
                        }

                    }
                }
                  /* Payload has no result */
                else if (payload_size == (byte)XnlXcmpDevice.xcmp_msg_reply_payload_size_t.XCMP_VERSION_INFORMATION_REPLY_SIZE_0) // NO result
                {
                }
            }
            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
        }

        public static void received_xcmp_radio_status_reply(xcmp_msg_radio_status_reply_t radio_status_rep)
        {
        }

        /// <summary>
        /// Keeps only the most recent opcode; earlier ones are overwritten.
        /// </summary>
        public static void received_xcmp_unsupported_msg(UInt16 opcode)
        {
            unsupported_opcode = opcode;
        }

        /// <summary>
        /// Same single-slot recording as above, for messages judged invalid.
        /// </summary>
        public static void received_invalid_xcmp_msg(UInt16 opcode)
        {
            invalid_msg_opcode = opcode;
        }
    }

    /// <summary>
    /// Audio filter request laid out as four bytes: opcode at offsets 0–1, function at 2, filter
    /// type at 3.
    /// </summary>
    public class xcmp_msg_audio_filter_request_t
    {
        public const byte message_size = 4;
        public UInt16 opcode { get; set; }
        public byte function { get; set; }
        public byte type { get; set; }

        public byte[] ToByteArray()
        {
            // The array size always equals message_size, so the writes at offsets 0 to 3 fill it
            // exactly.
            byte[] message = new byte[message_size];
          
            accyUtils.AccyUtils.writeUInt16(message, 0, opcode);
            accyUtils.AccyUtils.writeByte(message, 2, function);
            accyUtils.AccyUtils.writeByte(message, 3, type);

            return message;
        }
    }

    /// <summary>
    /// Audio filter reply laid out as six bytes: opcode at 0–1, then result, function, type and
    /// value at offsets 2 to 5.
    /// </summary>
    public class xcmp_msg_audio_filter_reply_t
    {
        public const byte message_size = 6;
        public UInt16 opcode { get; set; }
        public byte result { get; set; }
        public byte function { get; set; }
        public byte type { get; set; }
        public byte value { get; set; }

        public byte[] ToByteArray()
        {
            byte[] message = new byte[message_size];
          
            accyUtils.AccyUtils.writeUInt16(message, 0, opcode);
            accyUtils.AccyUtils.writeByte(message, 2, result);
            accyUtils.AccyUtils.writeByte(message, 3, function);
            accyUtils.AccyUtils.writeByte(message, 4, type);
            accyUtils.AccyUtils.writeByte(message, 5, value);

            return message;
        }
    }

    /// <summary>
    /// Audio filter broadcast laid out as four bytes: opcode at 0–1, type at 2, value at 3. It has
    /// no result byte.
    /// </summary>
    public class xcmp_msg_audio_filter_broadcast_t
    {
        public const byte message_size = 4;
        public UInt16 opcode { get; set; }
        public byte type { get; set; }
        public byte value { get; set; }

        public byte[] ToByteArray()
        {
            byte[] message = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(message, 0, opcode);
            accyUtils.AccyUtils.writeByte(message, 2, type);
            accyUtils.AccyUtils.writeByte(message, 3, value);

            return message;
        }
    }

    /// <summary>
    /// Request, reply and broadcast opcodes share the low bits 0x451 and differ in the top nibble,
    /// which xcmp.XCMP_MSG_REQUEST_OPCODE_MASK tests.
    /// </summary>
    public class xcmp_msg_audio_filter
    {
        public const UInt16 XCMP_MSG_OPCODE_REQUEST_AUDIO_FILTER = 0x0451;
        /// <summary>
        /// The request opcode with the reply bit set: 0x0451 | 0x8000 = 0x8451.
        /// </summary>
        public const UInt16 XCMP_MSG_OPCODE_REPLY_AUDIO_FILTER = 0x8451;
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_AUDIO_FILTER = 0xB451;
        public const byte AUDIO_FILTER_BROADCAST_MSG_SIZE = 4;
        /// <summary>
        /// The six bytes include the two opcode bytes that xcmp_process_message has already
        /// dequeued, so four field bytes remain in the queue.
        /// </summary>
        public const byte AUDIO_FILTER_REPLY_MSG_SIZE = 6; // Generic reply is 3 Bytes
        public const byte AUDIO_FILTER_UNSUPPORTED_REPLY_SIZE = 3;

        public const byte AUDIO_FILTER_FUNC_GET = 0x80;
        public const byte AUDIO_FILTER_TYPE_DINC = 0x00;

        /// <summary>
        /// xcmp_payload is the full payload length including the opcode. The method reads the
        /// fields that remain in the shared queue and always passes the filled object on to the
        /// reply handler.
        /// </summary>
        public static success_failure_t xcmp_msg_rx_audio_filter_reply(UInt16 xcmp_payload)
        {
            success_failure_t ret_val = success_failure_t.SUCCESS;
            try
            {
                XnlXcmpDevice.xcmp_msg_audio_filter_reply_t audio_filt_rep = new xcmp_msg_audio_filter_reply_t();

                // A length of 6 or more means result, function, type and value follow the opcode
                // already read; any bytes beyond them are left unread.
                if (xcmp_payload >= xcmp_msg_audio_filter_reply_t.message_size)
                {
                    audio_filt_rep.result = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    audio_filt_rep.function = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    audio_filt_rep.type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    audio_filt_rep.value = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                }
                else if (xcmp_payload == XnlXcmpDevice.xcmp.UNSUPPORTED_MSG_REPLY_XCMP_PAYLOAD)
                {
                    // A three-byte reply (opcode plus result) carries only the result code, so
                    // function, type and value stay 0.
                    audio_filt_rep.result = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                }
                else
                {
                    // Any other length reads nothing and reports FAILURE. The handler below is
                    // still called, with every field at 0.
                    ret_val = success_failure_t.FAILURE;
                }

                // Reached in all three branches, so the handler also sees the zero-filled object
                // from a malformed reply.
                XnlXcmpDevice.xcmp_config.received_xcmp_audio_filter_reply(audio_filt_rep);
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return ret_val;
        }

        /// <summary>
        /// Reads type and value only when the length, opcode included, covers the four-byte
        /// broadcast. A shorter broadcast fails and the handler is not called.
        /// </summary>
        public static success_failure_t xcmp_msg_rx_audio_filter_broadcast(UInt16 xcmp_payload)
        {
            success_failure_t ret_val = success_failure_t.SUCCESS;

            try
            {
                XnlXcmpDevice.xcmp_msg_audio_filter_broadcast_t audio_filt_bcast = new xcmp_msg_audio_filter_broadcast_t();

                if (xcmp_payload >= xcmp_msg_audio_filter_broadcast_t.message_size)
                {
                    audio_filt_bcast.type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    audio_filt_bcast.value = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();

                    XnlXcmpDevice.xcmp_config.received_xcmp_audio_filter_bcast(audio_filt_bcast);
                }
                else
                {
                    ret_val = success_failure_t.FAILURE;
                }

            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return ret_val;
        }

        /// <summary>
        /// Builds the four-byte request and returns the result of xnl_tx_data_msg. It returns
        /// FAILURE if building or sending throws. This is an instance method, unlike the rx
        /// methods.
        /// </summary>
        success_failure_t xcmp_msg_tx_audio_filter_request(UInt16 xnl_devid, byte function, byte filter_type )
        {
            success_failure_t ret_val = success_failure_t.FAILURE;
            try
            {
                XnlXcmpDevice.xcmp_msg_audio_filter_request_t message = new xcmp_msg_audio_filter_request_t();
                byte xcmp_message_size;

                /*Tx message */
                xcmp_message_size = xcmp_msg_audio_filter_request_t.message_size;

                message.opcode = XnlXcmpDevice.xcmp_msg_audio_filter.XCMP_MSG_OPCODE_REQUEST_AUDIO_FILTER;
                message.function = function;
                message.type = filter_type;

                // The request is sent as an XNL_XCMP_MESSAGE data message, with xcmp_message_size
                // (4) as its length.
                ret_val = xnl_msg_data_msg.xnl_tx_data_msg
                  ((byte)XnlXcmpDevice.xnl_setup_opcodes_t.XNL_XCMP_MESSAGE, message.ToByteArray(), xcmp_message_size);
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return ret_val;
        }
    }

    /// <summary>
    /// One attribute id and value pair, laid out in the same order as the pairs in the init status
    /// descriptor bytes.
    /// </summary>
    public struct device_descriptor_t
    {
        public const byte message_size = 2;
        public byte attribute_id {get; set;}
        public byte attribute_value { get; set; }

        public byte[] ToByteArray()
        {
            byte[] message = new byte[message_size];

            accyUtils.AccyUtils.writeByte(message, 0, attribute_id);
            accyUtils.AccyUtils.writeByte(message, 1, attribute_value);

            return message;
        }
    }

    /// <summary>
    /// Init status broadcast of at most 21 bytes: an 11-byte header plus up to 10 descriptor bytes.
    /// </summary>
    public class xcmp_msg_device_init_status_broadcast_t
    {
        public const byte message_size = 21;
        public UInt16 opcode { get; set; }
        public UInt32 version { get; set; }
        public byte init_type { get; set;}
        public byte device_type { get; set; }
        public UInt16 device_status { get; set; }
        public byte device_descriptor_size { get; set; }
        
        /// <summary>
        /// Fixed at ten bytes, so ToByteArray always copies ten descriptor bytes even when fewer
        /// are in use.
        /// </summary>
        public byte[] dev_descriptor_data = new byte[xcmp_msg_dev_init_status.DEVINIT_MSG_DEV_DESCRIPTOR_MAX_DATA];

        /// <summary>
        /// Layout: opcode at 0–1, version at 2–5, init type at 6, device type at 7, status at 8–9,
        /// descriptor size at 10, descriptor from 11. All 21 bytes are always produced; the sender
        /// passes the shorter real length separately.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] message = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(message, 0, opcode);
            accyUtils.AccyUtils.writeUInt32(message, 2, version);
            accyUtils.AccyUtils.writeByte(message, 6, init_type);
            accyUtils.AccyUtils.writeByte(message, 7, device_type);
            accyUtils.AccyUtils.writeUInt16(message, 8, device_status);
            accyUtils.AccyUtils.writeByte(message, 10, device_descriptor_size);

            // 11 + 10 = 21, so the descriptor fills the array exactly to its end.
            dev_descriptor_data.CopyTo(message, 11);
            
            return message;
        }
    }

    /// <summary>
    /// Opcode, field values and size limits for the device-initialisation status broadcast, with
    /// the sender and the two parsers used by xcmp_process_init.
    /// </summary>
    public class xcmp_msg_dev_init_status
    {
        /// <summary>
        /// The top nibble is 0xB, so xcmp.XCMP_MSG_REQUEST_OPCODE_MASK classes this opcode as a
        /// broadcast, not a request.
        /// </summary>
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS = 0xB400;
        public const UInt32 XCMP_MSG_DEVICE_INIT_STATUS_VERSION_NUMBER = 0x01;

        /* Init Type */
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_TYPE_STATUS = 0x00;
        /// <summary>
        /// COMPLETE ends the handshake in xcmp_process_init, while UPDATE keeps it waiting in
        /// WAITING_FOR_XCMP_DEVINIT_DONE.
        /// </summary>
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_TYPE_COMPLETE = 0x01;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_TYPE_UPDATE = 0x02;

        /* Init Device Type */
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_EXTERNAL_MIC = 0x09;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_PC_APPLICATION = 0x0A;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_COLLABORATIVE_DEVICE = 0x0D;
        /*EXTERNAL CONTROL*/
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_EXTERNAL_ACCY = 0x0B;/*TFV_External*/

        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_CONTROL_HEAD = 0x02;/*BIC - Bus-based Control Head or Subscriber Head*/
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_TYPE_VEHICULAR_ADAPTER = 0x06;/*GCAI - General-Purpose Controller Area Network Interface*/
        /* Device Status Other Bit(0-13) is reserved Zero	*/
        public const UInt16 XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_STATUS_NO_ERRORS = 0x0000;
        /// <summary>
        /// Fatal is bit 15 and non-fatal is bit 14 of the two-byte status field.
        /// </summary>
        public const UInt16 XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_STATUS_FATAL_ERROR = 0x8000;
        public const UInt16 XCMP_MSG_DEVICE_INIT_STATUS_DEVICE_STATUS_NON_FATAL_ERROR = 0x4000;
        /* Descriptor Attribute */
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_SPEAKER = 0x03;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_SPEAKER_NONE = 0x00;
        //refer: dvc_spkr_start_address  0x01
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_NO_POWER = 0x02;
        /* Descriptor Value */
        public const byte XCMP_DEVICE_SPKR_WIRELESS_PWR = 0x04;

        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_MIC = 0x10;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_MIC_NONE = 0x00;
        //refer: dvc_mic_start_address  0x01
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_NOISE_SUP = 0x03;

        public const byte XCMP_DEVICE_MIC_WIRELESS = 0x02;

        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_ATTRIB_CONTROL_ID = 0x12;
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_VOLUME = 0x01;

        public const byte XCMP_MSG_DEVICE_INIT_STATUS_DESCRIPTOR_DEVICE_VALUE_KEYPAD_TYPE = 0x09;
        public const byte XCMP_DEVICE_KEYPAD_VALUE = 0x00;

        public const byte XCMP_MSG_DEF_DEVICE_INIT_STATUS_DESCRIPTOR_NUM_OF_PROGRAMMABLE_BUTTON = 0x16;
        public const byte XCMP_DEVICE_NUM_OF_PROGRAMMABLE_BUTTON_SIX = 0x06;

        /// <summary>
        /// Minimum payload length, opcode included, that xcmp_process_init needs before it calls
        /// either init parser.
        /// </summary>
        public const byte XCMP_DEVINIT_MSG_MIN_SIZE_CHK = 5;
        /// <summary>
        /// 11 header bytes: opcode 2, version 4, init type 1, device type 1, status 2 and
        /// descriptor size 1.
        /// </summary>
        public const byte XCMP_MSG_DEVICE_INIT_STATUS_TX_MIN_MSG_SIZE = 0x0B;
        /// <summary>
        /// Size of the descriptor buffer and upper limit for desc_size when sending.
        /// </summary>
        public const byte DEVINIT_MSG_DEV_DESCRIPTOR_MAX_DATA = 10;

        /// <summary>
        /// Fills the broadcast, copies desc_size descriptor bytes into it, and sends it with the
        /// header size plus the descriptor count. It returns FAILURE without sending if the
        /// descriptor is missing or too long.
        /// </summary>
        public static success_failure_t xcmp_msg_tx_devinitsts_status(UInt32 version, byte init_status,
                byte dev_type, UInt16 dev_status, byte desc_size, byte[] attrib_values)
        {

            success_failure_t ret_val = success_failure_t.FAILURE;
            try
            {
                XnlXcmpDevice.xcmp_msg_device_init_status_broadcast_t message = new xcmp_msg_device_init_status_broadcast_t();
                byte xcmp_message_size;
                byte cntr;

                /*Tx message */
                xcmp_message_size = XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TX_MIN_MSG_SIZE;

                message.opcode = (XnlXcmpDevice.xcmp_msg_dev_init_status.XCMP_MSG_OPCODE_BROADCAST_DEVICE_INITIALIZATION_STATUS);
                message.version = version;
                message.init_type = init_status;
                message.device_type = dev_type;
                message.device_status = dev_status;
                message.device_descriptor_size = desc_size;

                // attrib_values may be null only when desc_size is 0; otherwise nothing is sent.
                if ((desc_size != 0) && (attrib_values == null))
                {
                    return XnlXcmpDevice.success_failure_t.FAILURE;
                }
                else
                {
                    // More than ten descriptor bytes would overrun dev_descriptor_data, so such a
                    // size returns FAILURE before anything is sent.
                    if (desc_size <= XnlXcmpDevice.xcmp_msg_dev_init_status.DEVINIT_MSG_DEV_DESCRIPTOR_MAX_DATA)
                    {
                        for (cntr = 0; cntr < desc_size; cntr++)
                        {
                            message.dev_descriptor_data[cntr] = attrib_values[cntr];
                            // The size grows by one for each descriptor byte, so six descriptor
                            // bytes give 11 + 6 = 17.
                            xcmp_message_size++;
                        }
                    }
                    else
                    {
                        return XnlXcmpDevice.success_failure_t.FAILURE;
                    }
                }

                // Sent to the XNL broadcast address with the computed size, although the array
                // from ToByteArray is always 21 bytes long.
                ret_val = xnl_msg_data_msg.xnl_tx_data_msg
                  (xnl_device.XNL_DATA_MSG_BRDCST, message.ToByteArray(), xcmp_message_size);
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }

            return ret_val;
        }

        /// <summary>
        /// Parses the radio's init broadcast while waiting for device init. Only a STATUS init type is
        /// accepted and stored; any other type gives FAILURE.
        /// </summary>
        public static success_failure_t xcmp_msg_rx_wait_device_init(UInt16 xcmp_payload)
        {
            success_failure_t ret_val = success_failure_t.FAILURE;
            byte init_type;
            byte size_cnt;

            // A new record is built on every call and added to the device's list only when the
            // init type is STATUS.
            device_status_info_t status_info = new device_status_info_t();

            try
            {
                // The opcode has already been read by xcmp_process_init. These four bytes sit
                // where the sender's layout puts the four-byte version, and are skipped so that
                // the next byte read is the init type.
                XnlXcmpDevice.xcmp_config.xcmp_discard_buffer_bytes(4);

                init_type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();

                /* No error */
                if (init_type == xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_STATUS)
                {
                    status_info.device_type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    // Device status is read big-endian, so the bytes 0x40 then 0x00 give 0x4000,
                    // the non-fatal error bit.
                    status_info.device_status = XnlXcmpDevice.xcmp_config.xcmp_get_2bytes();
                    status_info.dev_descr_size = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();

                    // Sized from the received size byte: 0 gives an empty array and skips the
                    // loop. Size bytes past the real payload read as zeros.
                    status_info.device_descriptor = new byte[status_info.dev_descr_size];
                    
                    for (size_cnt = 0; size_cnt < status_info.dev_descr_size; size_cnt++)
                    {
                        status_info.device_descriptor[size_cnt] = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    }

                    // Appends without checking for duplicates; each accepted STATUS broadcast adds
                    // one more entry.
                    xnl_device.device.device_status_info.Add(status_info);
                    ret_val = success_failure_t.SUCCESS;
                }
                else
                {
                    ret_val = success_failure_t.FAILURE;
                }
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }

            return ret_val;
        }

        /// <summary>
        /// Returns the init-type byte for xcmp_process_init to decide on. Only UPDATE has its
        /// remaining fields parsed and stored; for other types the rest of the payload is left in
        /// the queue.
        /// </summary>
        public static byte xcmp_msg_rx_device_init_done(UInt16 xcmp_payload)
        {
            // Stays 0 (the STATUS type) if an exception occurs before the byte is read, and the
            // caller treats 0 as failure.
            byte init_type = 0;
            byte size_cntr;
            device_status_info_t status_info = new device_status_info_t();
            
            try
            {
                // Skips the four-byte version field, as in xcmp_msg_rx_wait_device_init.
                XnlXcmpDevice.xcmp_config.xcmp_discard_buffer_bytes(4);

                init_type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();

                if (init_type == xcmp_msg_dev_init_status.XCMP_MSG_DEVICE_INIT_STATUS_TYPE_UPDATE)
                {
                    status_info.device_type = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    status_info.device_status = XnlXcmpDevice.xcmp_config.xcmp_get_2bytes();
                    status_info.dev_descr_size = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();

                    status_info.device_descriptor = new byte[status_info.dev_descr_size];

                    for (size_cntr = 0; size_cntr < status_info.dev_descr_size; size_cntr++)
                    {
                        status_info.device_descriptor[size_cntr] = XnlXcmpDevice.xcmp_config.xcmp_get_1byte();
                    }

                    // Each UPDATE adds one more record to the same list that the STATUS broadcast
                    // filled.
                    xnl_device.device.device_status_info.Add(status_info);

                }
            }

            catch (Exception e)
            {
                XnlXcmpDevice.xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }

            return init_type;
        }
    }

    /// <summary>
    /// Location info broadcast laid out as a 9-byte array: opcode at 0–1, unit id at 2, response
    /// type at 3, payload type at 4, payload from 5.
    /// </summary>
    public class xcmp_msg_loc_info_broadcast_t
    {
        public const byte message_size = 9;
        public UInt16 opcode { get; set; }
        public byte unit_id { get; set; }
        public byte loc_response_type { get; set; }
        public byte payload_type { get; set; }
        public byte[] payload = new byte[xcmp_msg_location_info.LOC_INFO_MAX_DATA];

        public byte[] ToByteArray()
        {
            byte[] message = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(message, 0, opcode);
            accyUtils.AccyUtils.writeByte(message, 2, unit_id);
            accyUtils.AccyUtils.writeByte(message, 3, loc_response_type);
            accyUtils.AccyUtils.writeByte(message, 4, payload_type );
            
            // CopyTo needs the whole payload array to fit in the four bytes after offset 5; a
            // longer array throws ArgumentException.
            payload.CopyTo(message, 5);

            return message;
        }
    }
}
