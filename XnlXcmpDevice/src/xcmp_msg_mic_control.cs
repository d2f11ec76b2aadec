/*
 * Defines the mic control wire layouts and parses an incoming mic control broadcast. The receive
 * method checks the reported payload length, then reads mic type, signal type, mic state and gain
 * factor one byte each through xcmp_config, in that order. Only a long enough message reaches
 * xcmp_config.received_xcmp_mic_status_broadcast; a short one or an exception yields FAILURE. Two
 * static helpers split a mic type byte into its low-nibble and high-nibble fields.
 */
using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Pairs the two types that get_mic_type_bitfield and get_mic_selector_bitfield return for one
    /// mic type byte.
    /// </summary>
    public class mic_type_t
    {
        public mic_type_bitfield_t mic_type_bitfield;
        public multi_mic_selector_t multi_mic_selector;
    }
    public class xcmp_msg_mic_control_broadcast_t
    {
        /// <summary>
        /// Six bytes: opcode at 0 and 1, then mic type, signal type, mic state and gain factor at
        /// offsets 2 to 5.
        /// </summary>
        public const byte message_size = 6;

        public UInt16 opcode { get; set; }
        public byte mic_cntrl_mic_type { get; set; }
        public sig_type_t mic_cntrl_sig_type { get; set; }
        public mic_state_t mic_cntrl_mic_state { get; set; }
        public byte mic_cntrl_gain_factor { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            // writeUInt16 fills two bytes at offsets 0 and 1, in the byte order AccyUtils uses;
            // every later field starts at offset 2.
            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.mic_cntrl_mic_type);
            // The enum values are written as their byte cast.
            accyUtils.AccyUtils.writeByte(data, 3, (byte)this.mic_cntrl_sig_type);
            accyUtils.AccyUtils.writeByte(data, 4, (byte)this.mic_cntrl_mic_state);
            accyUtils.AccyUtils.writeByte(data, 5, this.mic_cntrl_gain_factor);

            return data;
        }
    }
    /// <summary>
    /// A two-byte body with no opcode field: radio mic state at 0 and radio mic type at 1.
    /// </summary>
    public class radio_mic_control_msg_t
    {
        public const byte message_size = 2;

        public radio_mic_state_t radio_mic_state { get; set; }
        public radio_mic_type_t radio_mic_type { get; set; }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeByte(data, 0, (byte)this.radio_mic_state);
            accyUtils.AccyUtils.writeByte(data, 1, (byte)this.radio_mic_type);

            return data;
        }
    }
    public class xcmp_msg_mic_control
    {
        public const UInt16 XCMP_MSG_OPCODE_REQUEST_MIC_CONTROL = 0x040E;
        public const UInt16 XCMP_MSG_OPCODE_REPLY_MIC_CONTROL = 0x840E;
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_MIC_CONTROL = 0xB40E;

        /// <summary>
        /// Low nibble of a mic type byte.
        /// </summary>
        public const byte MIC_CONTROL_BITFIELD_MASK = 0x0F;
        /// <summary>
        /// High nibble of the same byte, which holds the multi-mic selector.
        /// </summary>
        public const byte MULTI_MIC_SELECTOR_BITFIELD_MASK = 0xF0;
        public const byte MIC_CONTROL_BCAST_MSG_SIZE = 6;

        
        public static mic_type_bitfield_t get_mic_type_bitfield(byte data)
        {
            // The &= changes only the local copy of the argument. For example, 0x3A becomes 0x0A.
            return ((mic_type_bitfield_t)(data &= MIC_CONTROL_BITFIELD_MASK));
        }

        public static multi_mic_selector_t get_mic_selector_bitfield(byte data)
        {
            // The nibble is masked but not shifted, so 0x3A gives 0x30; selector values therefore
            // keep their high-nibble position.
            return ((multi_mic_selector_t)(data &= MULTI_MIC_SELECTOR_BITFIELD_MASK));
        }

        public static success_failure_t xcmp_msg_rx_mic_control_broadcast(UInt16 xcmp_payload)
        {
            success_failure_t micCntrlResp = success_failure_t.SUCCESS;
            xcmp_msg_mic_control_broadcast_t xcmp_msg_mic_broadcast_control = new xcmp_msg_mic_control_broadcast_t();
            try
            {
                // The limit of 6 counts the two opcode bytes, matching message_size, even though
                // only four bytes are read below.
                if (xcmp_payload >= MIC_CONTROL_BCAST_MSG_SIZE)
                {
                    // These four reads must stay in this order to match offsets 2 to 5 of
                    // ToByteArray.
                    xcmp_msg_mic_broadcast_control.mic_cntrl_mic_type = xcmp_config.xcmp_get_1byte();
                    xcmp_msg_mic_broadcast_control.mic_cntrl_sig_type = (sig_type_t)xcmp_config.xcmp_get_1byte();
                    xcmp_msg_mic_broadcast_control.mic_cntrl_mic_state = (mic_state_t)xcmp_config.xcmp_get_1byte();
                    xcmp_msg_mic_broadcast_control.mic_cntrl_gain_factor = xcmp_config.xcmp_get_1byte();

                    // The handler is reached only after all four fields have been read.
                    xcmp_config.received_xcmp_mic_status_broadcast(xcmp_msg_mic_broadcast_control);
                }
                else
                {
                    // A short message reads nothing and does not call the handler.
                    micCntrlResp = success_failure_t.FAILURE;
                }
            }
            catch (Exception e)
            {
                // An exception from a read or the handler is logged and gives FAILURE.
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
                micCntrlResp = success_failure_t.FAILURE;
            }
            return micCntrlResp;
        }
    }
}
