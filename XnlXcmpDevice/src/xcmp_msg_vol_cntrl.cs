/*
 * Builds and parses the XCMP volume-control messages for an accessory. The request method fills a
 * request object, turns it into bytes and hands it to the XNL data-message sender. The two receive
 * methods read the remaining fields one at a time through xcmp_config's reader and pass the filled
 * reply or broadcast object back to xcmp_config. The size checks in the receive methods count the
 * two opcode bytes, which these methods do not read themselves. The number of bytes read must
 * therefore match the remaining stream, and each optional field is taken only when the given
 * length covers it.
 */
using System;

namespace XnlXcmpDevice
{

    public class xcmp_msg_vol_cntrl
    {

        /// <summary>
        /// The reply and broadcast opcodes are the request opcode 0x0406 with different top bits
        /// (0x8406, 0xB406).
        /// </summary>
        public const UInt16 XCMP_MSG_OPCODE_REQUEST_VOL_CNTRL = 0x0406;
        public const UInt16 XCMP_MSG_OPCODE_REPLY_VOL_CNTRL = 0x8406;
        public const UInt16 XCMP_MSG_OPCODE_BROADCAST_VOL_CNTRL = 0xB406;

        /// <summary>
        /// Each reply function code is its request code with bit 0x80 set: NONE 0x00 becomes 0x80,
        /// and STEP_SIZE 0x06 becomes 0x86.
        /// </summary>
        public const byte XCMP_MSG_VOL_CTRL_FUNC_SET_VOLUME = 0x05;
        public const byte XCMP_MSG_VOL_CTRL_FUNC_REPLY_VOLUME = 0x80;
        public const byte XCMP_MSG_VOL_CTRL_FUNC_NONE = 0x00;
        public const byte XCMP_MSG_VOL_CTRL_FUNC_STEP_SIZE = 0x06;
        public const byte XCMP_MSG_VOL_CTRL_FUNC_STEP_SIZE_REPLY = 0x86;

        //Radio API values
        public const UInt16 RADIO_VOLUME_CHANGE_MAX_STEPS = 256;

        //Accy API values
        public const byte ACCY_VOLUME_CHANGE_MAX_STEPS = 8;
        /// <summary>
        /// Eight accessory steps of 32 give 8 × 32 = 256, the radio step count above. 0xFFFF is the
        /// attenuator number written into every outgoing request.
        /// </summary>
        public const UInt16 ACCY_VOLUME_STEP_SIZE = 32;
        public const UInt16 ACCY_VOLUME_ATTENUATOR_NUMBER = 0xFFFF;


        /// <summary>
        /// XCMP volume control message sizes.
        /// Reply from a device: 2 byte opcode, 1 byte result, 2 byte attenuator, 1 byte function, optional 1 byte volume data.
        /// Broadcast: 2 byte opcode, 2 byte attenuator, 1 byte volume, optional 1 byte audio parameter.
        /// With audio parameter SIZE = 6, without audio parameter SIZE = 5.
        ///</summary>
        public const byte MIN_VOL_CNTRL_MSG_SIZE = 3;
        /// <summary>
        /// These sizes include the two opcode bytes: 2 + 1 result = 3; adding 2 attenuator bytes
        /// and 1 function byte gives 6; adding 1 volume byte gives 7.
        /// </summary>
        public const byte INCLUDE_VOLUME_DATA_SIZE = 7;
        public const byte MIN_VOL_CNTRL_REPLY_MSG_SIZE = 6;
        public const byte VOL_CNTRL_BCAST_MSG_SIZE = 6;
        public const byte LEGACY_VOL_CNTRL_BCAST_MSG_SIZE = 5;



        /// <summary>
        /// Preset volume levels, from the minimum (0) to the maximum (255).
        /// </summary>
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_MIN = 0;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_1 = 14;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_2 = 28;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_3 = 43;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_4 = 91;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_5 = 126;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_6 = 166;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_7 = 196;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_8 = 222;
        public const byte XCMP_MSG_VOL_CTRL_VOLUME_LEVEL_9 = 255;


        public xcmp_msg_vol_cntrl()
        {
        }

        /// <summary>
        /// Sends a volume request for the accessory attenuator and returns the sender's result. It
        /// returns FAILURE when an exception is logged before the send completes.
        /// </summary>
        public success_failure_t xcmp_msg_tx_volume_control_request(xcmp_msg_volume_ctrl_function_t function, byte current_volume)
        {
            success_failure_t ret;
            ret = success_failure_t.FAILURE;

            try
            {

                var xcmp_vol_request_msg = new xcmp_msg_volume_ctrl_request_msg_t();
                byte volume_access_cntl_size = xcmp_msg_volume_ctrl_request_msg_t.message_size;

                xcmp_vol_request_msg.opcode = XCMP_MSG_OPCODE_REQUEST_VOL_CNTRL;
                xcmp_vol_request_msg.attenuator_no = ACCY_VOLUME_ATTENUATOR_NUMBER;
                // The enum is compared as its raw byte against the function constants. Only
                // SET_VOLUME and REPLY_VOLUME set the function and volume fields here.
                switch ((byte)function)
                {
                    case XCMP_MSG_VOL_CTRL_FUNC_SET_VOLUME:
                        xcmp_vol_request_msg.function = XCMP_MSG_VOL_CTRL_FUNC_SET_VOLUME;
                        xcmp_vol_request_msg.volume_data = current_volume;
                        break;

                    case XCMP_MSG_VOL_CTRL_FUNC_REPLY_VOLUME:
                        xcmp_vol_request_msg.function = XCMP_MSG_VOL_CTRL_FUNC_REPLY_VOLUME;
                        xcmp_vol_request_msg.volume_data = current_volume;
                        break;
                }

                // The length passed is the request type's fixed message_size, not taken from the
                // array that ToByteArray returns.
                ret = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_REQUEST, xcmp_vol_request_msg.ToByteArray(), volume_access_cntl_size);

            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }

            return ret;
        }

        /// <summary>
        /// xcmp_payload is the message length including the opcode. For example, a length of 6
        /// reads result, attenuator and function but not volume_data.
        /// </summary>
        public static success_failure_t xcmp_msg_rx_volume_control_reply(UInt16 xcmp_payload)
        {
            success_failure_t ret;
            ret = success_failure_t.SUCCESS;

            try
            {
                var volume_reply_msg = new xcmp_msg_volume_ctrl_reply_msg_t();


                if (xcmp_payload >= MIN_VOL_CNTRL_MSG_SIZE)
                {
                    volume_reply_msg.result = xcmp_config.xcmp_get_1byte();
                    if (xcmp_payload >= MIN_VOL_CNTRL_REPLY_MSG_SIZE)
                    {
                        volume_reply_msg.attenuator_no = xcmp_config.xcmp_get_2bytes();
                        volume_reply_msg.function = xcmp_config.xcmp_get_1byte();
                        if (xcmp_payload >= INCLUDE_VOLUME_DATA_SIZE)
                        {
                            volume_reply_msg.volume_data = xcmp_config.xcmp_get_1byte();
                        }
                    }

                    // The length is passed on so the handler can tell which fields were read. A
                    // length of 3 to 5 gives a message with only result set.
                    xcmp_config.received_xcmp_volume_ctrl_reply(volume_reply_msg, xcmp_payload);
                }
                else
                {
                    // Below 3 bytes nothing is read and the handler is not called.
                    ret = success_failure_t.FAILURE;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and gives FAILURE.
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                ret = success_failure_t.FAILURE;
            }

            return ret;
        }

        //Processes the volume control XCMP BROADCAST packet, for legacy broadcasts without the audio parameter as well.
        public static success_failure_t xcmp_msg_rx_volume_control_broadcast(UInt16 xcmp_payload)
        {
            success_failure_t ret;
            ret = success_failure_t.SUCCESS;

            try
            {
                var volume_bcast_msg = new xcmp_msg_volume_ctrl_broadcast_msg_t();


                // A 5-byte legacy broadcast yields attenuator and volume. A 6-byte broadcast also
                // yields audio_parameter. Anything shorter returns FAILURE without reading.
                if (xcmp_payload >= LEGACY_VOL_CNTRL_BCAST_MSG_SIZE)
                {
                    volume_bcast_msg.attenuator_no = xcmp_config.xcmp_get_2bytes();
                    volume_bcast_msg.volume_data = xcmp_config.xcmp_get_1byte();
                    if (xcmp_payload >= VOL_CNTRL_BCAST_MSG_SIZE)
                    {
                        volume_bcast_msg.audio_parameter = xcmp_config.xcmp_get_1byte();
                    }
                    xcmp_config.received_xcmp_volume_ctrl_bcast(volume_bcast_msg);
                }
                else
                {
                    ret = success_failure_t.FAILURE;
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }

            return ret;
        }

    }

}
