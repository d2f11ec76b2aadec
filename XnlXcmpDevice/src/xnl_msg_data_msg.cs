using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Builds and sends XNL data messages. All state lives in the shared xnl_device.device, so
    /// these methods are not reentrant.
    /// </summary>
    public class xnl_msg_data_msg
    {
        /// <summary>
        /// Sends a data message to the master, or back to the last sender for msg_type values other
        /// than 0 and 1. Returns FAILURE when not yet connected, while an ACK is still pending, or
        /// if anything throws.
        /// </summary>
        public static success_failure_t xnl_tx_data_msg(byte   msg_type,
                                                        byte[] payload_data_ptr,
                                                        UInt16 payload_length)
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                // Data may only flow once the handshake has reached XCMP_OVER_XNL_MESSAGING;
                // earlier states return FAILURE without building a frame.
                if(xnl_device.device.state != xnl_states_t.XCMP_OVER_XNL_MESSAGING)
                {
                    return success_failure_t.FAILURE;
                }

                // With ACKs enabled only one message may be in flight, because the retry buffer
                // holds just one frame.
                if(xnl_device.device.is_ack_feature_enabled == true &&
                   xnl_device.device.is_ack_pending         == true)
                {
                    /* Don't send any more data messages till ACK is pending */
                    return success_failure_t.FAILURE;
                }

                xnl_header_var.opcode = xnl_device.XNL_DATA_MSG_OPCODE_000B;

                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XCMP;

                // The flag cycles 0..7. The wrap check runs before the post-increment, so the
                // value sent is never above 7 even though the stored counter can briefly reach 8.
                if(xnl_device.device.tx_flag > xnl_device.XNL_MAX_FLAG_COUNT)
                {
                    xnl_device.device.tx_flag = 0;
                }

                // msg_type 3 echoes the received flag so the peer can match the response to its
                // request. It does not advance tx_flag.
                if(msg_type == xnl_device.XNL_UNSUPPORTED_REQ)
                {
                    /* Maintaining the same flag value for the responses */
                    xnl_header_var.xnl_flags = xnl_device.device.rx_flag;
                }
                else
                {
                    xnl_header_var.xnl_flags = xnl_device.device.tx_flag++;
                }

                xnl_header_var.destination_address = xnl_device.device.master_address;

                xnl_header_var.source_address = xnl_device.device.address;

                // For msg_type 0 and 1 the ID is built as base low byte in the high byte plus the
                // counter in the low byte. For example, base 0x12 and counter 0x05 give 0x1205.
                // Other types reuse the received transaction ID.
                if(msg_type == xnl_device.XNL_DATA_MSG_BRDCST ||
                   msg_type == xnl_device.XNL_DATA_MSG_REQUEST)
                {
                    xnl_header_var.transaction_id = (UInt16)((xnl_device.device.tx_transaction_id_base & 
                                                     0xFF) << 8 | 
                                                     xnl_device.device.transaction_id_counter++);
                }
                else
                {
                    xnl_header_var.transaction_id = xnl_device.device.rx_transaction_id;

                    /* 
                     * if src address is valid, it indicates that the tx msg is
                     * targeted to the accessory.
                     */
                    if(xnl_device.device.src_address != xnl_device.XNL_ADDRESS_NOT_ASSIGNED)
                    {
                        xnl_header_var.destination_address = xnl_device.device.src_address;
                    }

                    // src_address is cleared after one use so that a later reply is not misrouted
                    // to a stale accessory address.
                    xnl_device.device.src_address = xnl_device.XNL_ADDRESS_NOT_ASSIGNED;
                }

                xnl_header_var.payload_length = payload_length;

                /* Copy XNL header to the output buffer */
                xnl_config.xnl_tx_buffer(xnl_header_var.ToByteArray(),
                                         xnl_device.XNL_HEADER_SIZE,
                                         payload_data_ptr,
                                         payload_length);

                /* update the new ACK status  and retry buffer */
                if(xnl_device.device.is_ack_feature_enabled == true &&
                   xnl_device.device.is_ack_pending         == false)
                {
                    // The pending flag, retry copy and timer are set before sending, so an ACK
                    // that arrives quickly still finds the state ready.
                    xnl_device.device.is_ack_pending = true;

                    // 12 is the fixed header length, so the frame size is 12 plus the payload
                    // length.
                    xnl_device.device.retry_message_size = (UInt16)(xnl_device.XNL_HEADER_SIZE + payload_length);

                    /* 
                     * Store the XNL message header with the payload into the retry
                     * buffer for subsequent retransmit attempts
                     */
                    xnl_config.xnl_tx_copy_to_retry_buffer(xnl_device.xnl_transmit_array_glb.ToArray(),
                                                           (UInt16)(xnl_device.XNL_HEADER_SIZE + payload_length));

                    // The timer is cancelled before it is rescheduled, so only one 500 ms ACK
                    // timeout is ever active.
                    xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_ACK_TIMER);

                    /* Start the ACK timer */
                    xnl_config.xnl_schedule_timer(xnl_config.XNL_MSG_ACK_TIMER,
                                                  xnl_config.XNL_MSG_ACK_TIMER_VALUE);
                }

                /* Send the XNL message over the COM port */
                xnl_config.xnl_send_msg(xnl_device.device,
                                        xnl_device.xnl_transmit_array_glb,
                                        (UInt16)xnl_device.xnl_transmit_array_glb.Count);

                return success_failure_t.SUCCESS;
            }
            catch(Exception exceptionObj)
            {
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }

            // This point is reached only after an exception has been logged.
            return success_failure_t.FAILURE; 
        }

        /* 
         * This message is used to send XNL data messages over to an accessory.
         * 
         *  VERY IMPORTANT: THIS IS THE SAME AS xnl_tx_data_msg(), except for the PARAMETER
         *                  "UInt16 accy_xnl_address", and corresponding change to the
         *                  assignment of accy_xnl_address to xnl_header_var.destination_address.
         *                  If changes are needed in this function, make sure the same is in the previous.
         */
        public static success_failure_t xnl_tx_data_msg_to_accy(byte   msg_type,
                                                                byte[] payload_data_ptr,
                                                                UInt16 payload_length,
                                                                UInt16 accy_xnl_address)
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                if(xnl_device.device.state != xnl_states_t.XCMP_OVER_XNL_MESSAGING)
                {
                    return success_failure_t.FAILURE;
                }

                if(xnl_device.device.is_ack_feature_enabled == true &&
                   xnl_device.device.is_ack_pending         == true)
                {
                    /* Don't send any more data messages till ACK is pending */
                    return success_failure_t.FAILURE;
                }

                xnl_header_var.opcode = xnl_device.XNL_DATA_MSG_OPCODE_000B;

                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XCMP;

                if(xnl_device.device.tx_flag > xnl_device.XNL_MAX_FLAG_COUNT)
                {
                    xnl_device.device.tx_flag = 0;
                }

                if(msg_type == xnl_device.XNL_UNSUPPORTED_REQ)
                {
                    /* Maintaining the same flag value for the responses */
                    xnl_header_var.xnl_flags = xnl_device.device.rx_flag;
                }
                else
                {
                    xnl_header_var.xnl_flags = xnl_device.device.tx_flag++;
                }

                // For msg_type values other than 0 and 1, a nonzero src_address below still
                // overrides this address.
                xnl_header_var.destination_address = accy_xnl_address;

                xnl_header_var.source_address = xnl_device.device.address;

                if(msg_type == xnl_device.XNL_DATA_MSG_BRDCST ||
                   msg_type == xnl_device.XNL_DATA_MSG_REQUEST)
                {
                    xnl_header_var.transaction_id = (UInt16)((xnl_device.device.tx_transaction_id_base & 
                                                     0xFF) << 8 | 
                                                     xnl_device.device.transaction_id_counter++);
                }
                else
                {
                    xnl_header_var.transaction_id = xnl_device.device.rx_transaction_id;

                    /* 
                     * if src address is valid, it indicates that the tx msg is
                     * targeted to the accessory.
                     */
                    if(xnl_device.device.src_address != xnl_device.XNL_ADDRESS_NOT_ASSIGNED)
                    {
                        xnl_header_var.destination_address = xnl_device.device.src_address;
                    }

                    xnl_device.device.src_address = xnl_device.XNL_ADDRESS_NOT_ASSIGNED;
                }

                xnl_header_var.payload_length = payload_length;

                /* Copy XNL header to the output buffer */
                xnl_config.xnl_tx_buffer(xnl_header_var.ToByteArray(),
                                         xnl_device.XNL_HEADER_SIZE,
                                         payload_data_ptr,
                                         payload_length);

                /* update the new ACK status  and retry buffer */
                if(xnl_device.device.is_ack_feature_enabled == true &&
                   xnl_device.device.is_ack_pending         == false)
                {
                    xnl_device.device.is_ack_pending = true;

                    xnl_device.device.retry_message_size = (UInt16)(xnl_device.XNL_HEADER_SIZE + payload_length);

                    /* 
                     * Store the XNL message header with the payload into the retry
                     * buffer for subsequent retransmit attempts
                     */
                    xnl_config.xnl_tx_copy_to_retry_buffer(xnl_device.xnl_transmit_array_glb.ToArray(),
                                                           (UInt16)(xnl_device.XNL_HEADER_SIZE + payload_length));

                    xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_ACK_TIMER);

                    /* Start the ACK timer */
                    xnl_config.xnl_schedule_timer(xnl_config.XNL_MSG_ACK_TIMER,
                                                  xnl_config.XNL_MSG_ACK_TIMER_VALUE);
                }

                /* Send the XNL message over the COM port */
                xnl_config.xnl_send_msg(xnl_device.device,
                                        xnl_device.xnl_transmit_array_glb,
                                        (UInt16)xnl_device.xnl_transmit_array_glb.Count);

                return success_failure_t.SUCCESS;
            }
            catch(Exception exceptionObj)
            {
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }

            return success_failure_t.FAILURE;
        }        
    }
}
