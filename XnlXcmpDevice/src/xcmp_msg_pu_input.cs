/*
 * Defines the physical user input broadcast, which reports a button or switch state with its
 * allowed range. The send path fills a nine-byte message with the control-head source and a
 * minimum state of 0, then broadcasts it with length 9. The receive path requires at least nine
 * bytes. It reads source, type, two-byte id, state, minimum and maximum in wire order and passes
 * the result to xcmp_config.received_xcmp_pui_bcast. The constants give the opcode, source, type,
 * input id and state values used in these fields.
 */
using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Nine-byte layout: opcode 0 to 1, source 2, type 3, id 4 to 5, state 6, state_min 7 and
    /// state_max 8.
    /// </summary>
    public class xcmp_msg_pui_broadcast_t
    {
        public const byte message_size = 9;

        public UInt16 opcode { get; set; }
        public byte source { get; set; }
        public byte type { get; set; }
        public UInt16 id { get; set; }
        public byte state { get; set; }
        public byte state_min { get; set; }
        public byte state_max { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.source);
            accyUtils.AccyUtils.writeByte(data, 3, this.type);
            // id is a two-byte field, so state starts at offset 6, not 5.
            accyUtils.AccyUtils.writeUInt16(data, 4, this.id);
            accyUtils.AccyUtils.writeByte(data, 6, this.state);
            accyUtils.AccyUtils.writeByte(data, 7, this.state_min);
            accyUtils.AccyUtils.writeByte(data, 8, this.state_max);

            return data;
        }
    }
    public class xcmp_msg_pu_input
    {
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_PU_INPUT = 0xB405;

        public const byte XCMP_MSG_PUI_SOURCE_CONTROL_HEAD = 0x00;
        public const byte XCMP_MSG_PUI_SOURCE_AT_KEYBOARD = 0x01;

        public const byte XCMP_MSG_PUI_TYPE_MOMENTARY_BUTTON = 0x00;
        public const byte XCMP_MSG_PUI_TYPE_EXTERNAL_SWITCH = 0x01;
        public const byte XCMP_MSG_PUI_TYPE_RELATIVE_STATIC_SWITCH = 0x02;
        public const byte XCMP_MSG_PUI_TYPE_ABSOLUTE_STATIC_SWITCH = 0x03;

        public const UInt16 PUI_ID_PTT_BUTTON = 0x0001;
        public const UInt16 PUI_ID_ROTATORY_VOLUME = 0x0002;
        public const UInt16 PUI_ID_ROTARY_CHANNEL = 0x0004;

        public const UInt16 PUI_ID_PORTABLE_SIDE_TOP = 0x0060;
        public const UInt16 PUI_ID_PORTABLE_SIDE_MIDDLE = 0x0061;
        public const UInt16 PUI_ID_PORTABLE_SIDE_BUTTON = 0x0062;

        public const UInt16 PUI_ID_ACCY_NO_DOT = 0x0090;
        public const UInt16 PUI_ID_ACCY_1_DOT = 0x0091;
        public const UInt16 PUI_ID_ACCY_2_DOT = 0x0092;

        public const UInt16 PUI_ID_PORTABLE_ORANGE = 0x0094;
        public const UInt16 PUI_ID_ACCY_ORANGE = 0x0097;

        public const UInt16 PUI_ID_SAI_RX_CAPABILITY = 0x00DA;
        public const UInt16 PUI_ID_SAI_TX_CAPABILITY = 0x00DB;

        public const UInt16 PUI_ID_VOL_UP = 0x0050;
        public const UInt16 PUI_ID_VOL_DOWN = 0x0051;

        /// <summary>
        /// A momentary button's state runs only from 0 to 1, release to press.
        /// </summary>
        public const byte XCMP_MSG_PUI_BUTTON_STATE_MAX = 0x01;
        public const byte XCMP_MSG_PUI_BUTTON_STATE_MIN = 0x00;

        /// <summary>
        /// An absolute static switch can span the full byte, from 0 to 0xFF.
        /// </summary>
        public const byte XCMP_MSG_PUI_ABS_STATIC_SWITCH_STATE_MIN = 0x00;
        public const byte XCMP_MSG_PUI_ABS_STATIC_SWITCH_STATE_MAX = 0xFF;

        public const byte XCMP_MSG_PUI_STATE_MOMENTARY_BUTTON_RELEASE = 0x00;
        public const byte XCMP_MSG_PUI_STATE_MOMENTARY_BUTTON_PRESS = 0x01;

        /// <summary>
        /// Capable is 0 and not capable is 1, so a zero state reports the feature as capable.
        /// </summary>
        public const byte SAI_FEATURE_CAPABLE = 0x00;
        public const byte SAI_FEATURE_NOT_CAPABLE = 0x01;

        /// <summary>
        /// Equals xcmp_msg_pui_broadcast_t.message_size, so the whole serialized array is counted
        /// in the sent length.
        /// </summary>
        public const byte XCMP_MSG_PUI_BCAST_SIZE = 9;


        success_failure_t xcmp_msg_tx_physical_user_input_broadcast(UInt16 puInputID, button_types_t type, byte puInputState, byte state_max)
        {
            success_failure_t send_status = success_failure_t.FAILURE;

            try
            {
                xcmp_msg_pui_broadcast_t xcmp_msg_pui_broadcast = new xcmp_msg_pui_broadcast_t();
                byte length = XCMP_MSG_PUI_BCAST_SIZE;
                xcmp_msg_pui_broadcast.opcode = XCMP_MSG_OPCODE_BROADCAST_PU_INPUT;
                // The source is always the control head, whatever the caller passes.
                xcmp_msg_pui_broadcast.source = XCMP_MSG_PUI_SOURCE_CONTROL_HEAD;
                xcmp_msg_pui_broadcast.type = (byte)type;
                xcmp_msg_pui_broadcast.id = puInputID;
                xcmp_msg_pui_broadcast.state = puInputState;
                // The minimum is fixed at 0, which is the minimum for both buttons and absolute
                // switches. The caller sets the maximum, for example 0x01 for a button or 0xFF for
                // an absolute switch.
                xcmp_msg_pui_broadcast.state_min = XCMP_MSG_PUI_BUTTON_STATE_MIN;
                xcmp_msg_pui_broadcast.state_max = state_max;

                // The length is always 9, because every field is present in this broadcast.
                send_status = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_BRDCST, xcmp_msg_pui_broadcast.ToByteArray(), length);
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return send_status;
        }

        public static success_failure_t xcmp_msg_rx_physical_user_input_bcast(UInt16 xcmp_payload)
        {
            success_failure_t pu_input_bcast_resp = success_failure_t.SUCCESS;
            xcmp_msg_pui_broadcast_t pui_bcast = new xcmp_msg_pui_broadcast_t();
            try
            {
                // The limit of 9 includes the two opcode bytes, which are not read here.
                if(xcmp_payload >= XCMP_MSG_PUI_BCAST_SIZE)
                {
                    pui_bcast.source = xcmp_config.xcmp_get_1byte();
                    pui_bcast.type = xcmp_config.xcmp_get_1byte();
                    // The id is read as two bytes, matching offsets 4 to 5.
                    pui_bcast.id = xcmp_config.xcmp_get_2bytes();
                    pui_bcast.state = xcmp_config.xcmp_get_1byte();
                    pui_bcast.state_min = xcmp_config.xcmp_get_1byte();
                    pui_bcast.state_max = xcmp_config.xcmp_get_1byte();

                    // The handler receives a message object whose opcode property is left at 0.
                    xcmp_config.received_xcmp_pui_bcast(pui_bcast);
                }
                else
                {
                    // A short message reads nothing and does not call the handler.
                    pu_input_bcast_resp = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                // The exception is logged, and the status set before it is returned.
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return pu_input_bcast_resp;
        }
    }
}
