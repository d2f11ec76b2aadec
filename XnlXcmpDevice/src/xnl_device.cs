/*
 * Runs the device side of an XNL link: it cuts raw received bytes into frames, decodes each frame,
 * and drives a handshake with the master before passing XCMP payloads on. xnl_xcmp_data_parser
 * buffers the bytes and xnl_received_complete_message frames them, moving each complete frame into
 * xnl_receive_array_glb. xnl_state_machine then decodes each frame by its size through
 * xnl_decode_message. Before authentication the sequence is master status broadcast, auth key
 * request and reply, then connection request and reply; after it, data messages and their acks are
 * handled and payloads go to xcmp. All state sits in static fields, chiefly device, so every
 * instance and the static timer expiry handlers share it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace XnlXcmpDevice
{
    public class xnl_device
    {

        /// <summary>
        /// Twelve header bytes, in the order xnl_decode_message reads them: two opcode, one message
        /// type, one flags, two destination, two source, two transaction id and two payload size.
        /// </summary>
        public const byte XNL_HEADER_SIZE = 12;
        public const ushort MESSAGE_COUNTER_LIMIT = 7;
        public const byte XNL_AUTH_LVL_INT= 0;
        public const byte XNL_PROTOCOL_VERSION_NUMBER = 0x01;
        public const ushort XNL_ADDRESS_NOT_ASSIGNED = 0;
        /// <summary>
        /// Stored in rx_flag when a master status broadcast is decoded, so the next data request
        /// counts as new unless its flags byte is also 0xFF.
        /// </summary>
        public const byte XNL_RX_FLAG_RESET = 0xFF;
        public const byte XNL_FLAGS_UNUSED = 0;
        /// <summary>
        /// A connection reply turns acknowledgements off only when its flags byte equals this value
        /// exactly; any other value turns them on.
        /// </summary>
        public const byte XNL_FLAGS_ACK_NOT_REQUIRED = 0x08;
        public const ushort XNL_TRANS_ID_NOT_REQUIRED = 0;
        public const ushort XNL_NO_PAYLOAD = 0;
        public const byte XNL_PROTO_XNL_CTRL = 0x00;
        public const byte XNL_PROTO_XCMP = 0x01;
        public const byte XCMP_MSG_TYPE_MASK = 0xF0;
        public const byte XNL_CONN_SUCCESS = 0x01;
        public const byte XNL_CONN_FAILURE = 0x00;
        public const ushort XNL_BROADCAST_ADDRESS = 0x0000;
        public const byte XNL_MAX_FLAG_COUNT = 7;

        public const ushort XNL_MASTER_STATUS_BRDCAST_OPCODE_0002 = 2;
        public const ushort XNL_DEVICE_MASTER_QUERY_OPCODE_0003 = 3;
        public const ushort XNL_DEVICE_AUTH_KEY_REQUEST_OPCODE_0004 = 4;
        public const ushort XNL_DEVICE_AUTH_KEY_REPLY_OPCODE_0005 = 5;
        public const ushort XNL_DEVICE_CONN_REQUEST_OPCODE_0006 = 6;
        public const ushort XNL_DEVICE_CONN_REPLY_OPCODE_0007 = 7;
        public const ushort XNL_DEVICE_SYSMAP_BRDCAST_OPCODE_0009 = 9;
        public const ushort XNL_DATA_MSG_OPCODE_000B = 11;
        public const ushort XNL_DATA_MSG_ACK_OPCODE_000C = 12;

        /// <summary>
        /// xnl_received_complete_message compares against it only to write a log line; the number
        /// of frames recorded per call is capped by the length of device.received_message_size.
        /// </summary>
        public const byte MAX_EXPECTED_NUMBER_OF_MESSAGES = 5;
        //Transaction type identifiers
        public const byte XNL_DATA_MSG_BRDCST = 0;
        public const byte XNL_DATA_MSG_REQUEST = 1;
        public const byte XNL_DATA_MSG_REPLY = 2;
        public const byte XNL_UNSUPPORTED_REQ = 3;

        /// <summary>
        /// Payload length an auth key reply must have: a two-byte device address followed by four
        /// two-byte key values.
        /// </summary>
        public const ushort XNL_DEVICE_AUTH_KEY_REPLY_PAYLOAD = 10;
        /// <summary>
        /// Payload length a connection reply must have; xnl_decode_message reads only its first
        /// four bytes and leaves the rest to the discard at its end.
        /// </summary>
        public const ushort XNL_DEVICE_CONN_REPLY_PAYLOAD = 14;
        public const ushort XNL_DEVICE_CONN_REQUEST_PAYLOAD = 12;
        /// <summary>
        /// Bytes between the opcode and the payload size field: message type, flags, destination,
        /// source and transaction id.
        /// </summary>
        public const byte XNL_BODY_BYTE_TOTAL = 8;

        /// <summary>
        /// Filled from an auth key reply: element 0 packs the first two key values and element 1
        /// the last two, each as high word then low word.
        /// </summary>
        public static uint[] unencrypted_auth_value_array_glb = new uint[2];

        /// <summary>
        /// Device address offered in the auth key reply; a connection reply is accepted only if its
        /// destination matches it.
        /// </summary>
        public static ushort temp_xnl_dev_address;

        /// <summary>
        /// Static, so the value passed to the most recent constructor applies to all instances and
        /// to every later xnl_init.
        /// </summary>
        public static bool sendMasterQueryBroadcast = false;
        public xnl_device(bool sendMQB)
        {
            sendMasterQueryBroadcast = sendMQB;
        }
        /// <summary>
        /// Complete frames are appended here by xnl_buffer_transfer_to_receive in arrival order;
        /// xnl_decode_message indexes payload bytes from its front.
        /// </summary>
        public static Queue<byte> xnl_receive_array_glb = new Queue<byte>();
        public static Queue<byte> xnl_transmit_array_glb = new Queue<byte>();
        /// <summary>
        /// xnl_init points device.retry_buffer_ptr at this same queue object, so both names reach
        /// one queue.
        /// </summary>
        public static Queue<byte> xnl_retry_array_glb = new Queue<byte>();
        /// <summary>
        /// The single device state shared by every instance and by the static timer handlers.
        /// </summary>
        public static xnl_device_struct_t device;

        /// <summary>
        /// Starts the component: a new device object comes first, then the xnl_config buffers are
        /// reset, then xnl_init assigns every field and allocates the buffers, which later steps
        /// need in place.
        /// </summary>
        public void xnl_init_component()
        {
            try
            {
                // A fresh instance, so fields that xnl_init does not assign, such as
                // master_address and received_message_count, begin from the type's initial values.
                device = new xnl_device_struct_t();
                unencrypted_auth_value_array_glb[0] = 0;
                unencrypted_auth_value_array_glb[1] = 0;

                xnl_config.xnl_buffer_init();
                xnl_init();
            }
            catch (Exception ex) 
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
            
        /// <summary>
        /// Sets every framer, handshake and ack field back to its start value and replaces all
        /// per-device buffers with empty ones, so any partial frame or queued message is lost. It
        /// is the common restart point: xnl_timer_enum_complete_expiry calls it directly, and
        /// radio_xnl_xcmp_manager_init calls it after resetting the xnl_config buffers.
        /// master_address is not assigned here, because the next master status broadcast sets it.
        /// </summary>
        private static void xnl_init()
        {
            try
            {
                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_HI;
                device.state = xnl_states_t.WAITING_FOR_MASTER_STATUS_BRDCST_MSG;
                device.xcmp_state = xcmp_states_t.WAITING_FOR_XCMP_DEVINIT;
                device.address = 0;
                device.tx_transaction_id_base = 0;
                device.transaction_id_counter = 0;
                device.rx_transaction_id = 0;
                device.rx_flag = 0;
                device.tx_flag = 0;
                device.src_address = 0;
                device.retry_message_size = 0;
                device.retry_counter = 0;
                device.is_ack_feature_enabled = false;
                device.is_xnl_authentication_complete = false;
                device.is_xcmp_authentication_complete = false;
                device.is_ack_pending = false;
                device.payload_counter = 0;
                device.payload_size = 0;
                device.hw_message_size = 0;
                device.hw_payload_counter = 0;
                device.hw_payload_size = 0;
                device.hw_more_msg_remaining = false;
                device.hw_rx_buffer = new Queue<byte>();
                device.hw_tx_buffer = new List<Queue<byte>>();
                device.hw_complete_msg = new Queue<byte>();
                device.hw_error_msgs = new List<String>();
                device.received_messages = new Queue<Queue<byte>>();
                // Takes the static retry queue by reference instead of allocating one, so the
                // device and xnl_retry_array_glb see the same bytes.
                device.retry_buffer_ptr = xnl_retry_array_glb;
                device.sysmap_info = new List<sysmap_t>();
                device.device_status_info = new List<device_status_info_t>();
                unencrypted_auth_value_array_glb[0] = 0;
                unencrypted_auth_value_array_glb[1] = 0;
                temp_xnl_dev_address = 0;                
                // Arms the master status query timer; without the flag nothing is scheduled and
                // the device only waits for a master status broadcast.
                if (sendMasterQueryBroadcast)
                {
                    xnl_config.xnl_schedule_timer(xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER,
                        xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER_VALUE);
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Clears the handshake and ack state but, unlike xnl_init, keeps the framer state, the
        /// buffers, rx_flag, src_address and master_address. It is called while a master status
        /// broadcast is being decoded. By then that broadcast has already stored the new master
        /// address and set rx_flag, so both values survive the reset.
        /// </summary>
        private void xnl_reset()
        {
            try
            {
                device.state = xnl_states_t.WAITING_FOR_MASTER_STATUS_BRDCST_MSG;
                device.xcmp_state = xcmp_states_t.WAITING_FOR_XCMP_DEVINIT;
                device.address = 0;
                device.tx_transaction_id_base = 0;
                device.transaction_id_counter = 0;
                device.rx_transaction_id = 0;
                device.tx_flag = 0;
                device.retry_message_size = 0;
                device.retry_counter = 0;
                device.is_ack_feature_enabled = false;
                device.is_ack_pending = false;
                device.is_xnl_authentication_complete = false;
                device.is_xcmp_authentication_complete = false;
                unencrypted_auth_value_array_glb[0] = 0;
                unencrypted_auth_value_array_glb[1] = 0;
                temp_xnl_dev_address = 0;
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Called during framing with just the low opcode byte. Only opcodes a device receives
        /// pass; 0003, 0004 and 0006 are sent by the device and fail here, which sends the framer
        /// back to hunting for a frame start.
        /// </summary>
        private success_failure_t xnl_is_valid_opcode(ushort opcode)
        {
            try
            {
                switch (opcode)
                {
                    case XNL_MASTER_STATUS_BRDCAST_OPCODE_0002:
                    case XNL_DEVICE_AUTH_KEY_REPLY_OPCODE_0005:
                    case XNL_DEVICE_CONN_REPLY_OPCODE_0007:
                    case XNL_DEVICE_SYSMAP_BRDCAST_OPCODE_0009:
                    case XNL_DATA_MSG_OPCODE_000B:
                    case XNL_DATA_MSG_ACK_OPCODE_000C:                        
                        return (success_failure_t.SUCCESS);
                    default:
                        return (success_failure_t.FAILURE);
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return (success_failure_t.FAILURE);
            }
        }
        /// <summary>
        /// Entry point for received bytes. It buffers the first data_length bytes of data_ptr and
        /// lets the framer consume exactly that many. It then runs the state machine once per frame
        /// completed in this call, in order, passing each frame's total size so the decoder can
        /// discard whatever it leaves unread. A frame received only in part stays in the framer and
        /// completes on a later call.
        /// </summary>
        public void xnl_xcmp_data_parser(byte[] data_ptr, ushort data_length)
        {
            try
            {
                for (ushort i = 0; i < data_length; i++)
                {
                    lock (device.hw_rx_buffer)
                    {
                        device.hw_rx_buffer.Enqueue(data_ptr[i]);
                    }
                }
                if (xnl_received_complete_message(data_length) == success_failure_t.SUCCESS)
                {
                    // received_message_count and received_message_size were filled by the framer
                    // for this call's frames only.
                    for (ushort j = 0; j < device.received_message_count; j++)
                    {
                        xnl_state_machine(device.received_message_size[j]);
                    }
                }
            }            
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        // This function checks if the complete ehthernet frame has received based on message length field and returns Success 
        // Since many messages can now be appended with one frame, 
        // the function returns Success if even one is completely received. 
        private success_failure_t xnl_received_complete_message(ushort p_size)
        {
            // Framer state lives in device.hw_state, payload_counter and hw_message_size and
            // carries over between calls, so a frame may span calls; n_msgs and the result cover
            // only frames completed in this call.
            ushort i;
            byte temp_byte;
            byte n_msgs = 0;
            success_failure_t retval = success_failure_t.FAILURE;
            try
            {
                // Consumes exactly p_size bytes, the count xnl_xcmp_data_parser has just enqueued,
                // so hw_rx_buffer is drained on each call.
                for (i = 0; i < p_size; i++)
                {
                    lock (device.hw_rx_buffer)
                    {
                        temp_byte = device.hw_rx_buffer.Dequeue();
                    }
                    lock (device.hw_complete_msg)
                    {
                        // Every byte joins the frame being assembled before its state is checked;
                        // states that reject a byte clear it out again.
                        device.hw_complete_msg.Enqueue(temp_byte);
                    }
                    switch (device.hw_state)
                    {
                        // A frame start needs a zero high opcode byte, since every accepted opcode
                        // is below 0x100. Other bytes are dropped from hw_complete_msg and do not
                        // advance the framer.
                        case device_state_t.WAITING_FOR_XNL_OPCODE_HI:
                            if (temp_byte == 0)
                                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_LO;
                            else
                            {
                                lock (device.hw_complete_msg)
                                {
                                    device.hw_complete_msg.Clear();
                                }
                                break;
                            }
                            // Counts bytes of the current frame, starting with the zero opcode
                            // byte. The parse timer is armed at each frame start, and
                            // xnl_parsing_timer_expiry cancels that timer and discards the partial
                            // frame.
                            device.hw_message_size = 1;
                            xnl_config.xnl_schedule_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER, xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER_VALUE);
                            break;
                        case device_state_t.WAITING_FOR_XNL_OPCODE_LO:
                            // The low opcode byte is checked against the opcodes a device accepts.
                            // On a mismatch the framer drops both bytes, returns to hunting for a
                            // frame start and cancels the parse timer.
                            if (xnl_is_valid_opcode(temp_byte) == success_failure_t.SUCCESS)
                            {
                                device.hw_state = device_state_t.WAITING_FOR_XNL_ADDRESSES;
                                device.hw_message_size++;
                            }
                            else
                            {

                                xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_HI;                                
                                device.hw_message_size = 0;
                                lock (device.hw_complete_msg)
                                {
                                    device.hw_complete_msg.Clear();
                                }
                            }
                            break;
                        // payload_counter counts up here through the eight header bytes after the
                        // opcode; the size states reuse it to count payload bytes down.
                        case device_state_t.WAITING_FOR_XNL_ADDRESSES:
                            device.payload_counter++;
                            device.hw_message_size++;
                            if (device.payload_counter == XNL_BODY_BYTE_TOTAL)
                            {
                                device.payload_counter = 0;
                                device.hw_state = device_state_t.WAITING_FOR_XNL_PAYLOAD_SIZE_HI;
                            }
                            break;
                        case device_state_t.WAITING_FOR_XNL_PAYLOAD_SIZE_HI:
                            // The payload size is big-endian: a high byte 0x01 and a low byte 0x2C
                            // give 0x012C, which is 300 bytes.
                            device.payload_size = temp_byte;
                            device.payload_size <<= 8;
                            device.hw_message_size++;
                            device.hw_state = device_state_t.WAITING_FOR_XNL_PAYLOAD_SIZE_LO;
                            break;
                        case device_state_t.WAITING_FOR_XNL_PAYLOAD_SIZE_LO:
                            device.payload_size |= temp_byte;
                            device.payload_counter = device.payload_size;
                            device.hw_message_size++;

                            // A header-only frame ends here at 12 bytes and is recorded at once,
                            // without passing through the payload state.
                            if (device.payload_counter == 0)
                            {
                                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_HI;
                                // received_message_size has a fixed length; frames beyond it in
                                // one call are logged and dropped whole instead of overwriting
                                // earlier entries.
                                if (n_msgs < device.received_message_size.Length)
                                {
                                    device.received_message_size[n_msgs++] = device.hw_message_size;
                                    xnl_buffer_transfer_to_receive();
                                    retval = success_failure_t.SUCCESS;
                                }
                                else
                                {
                                    xnl_drop_complete_message();
                                }
                            }
                            else if (device.payload_size >= 243)
                            {
                                // The payload is still counted off, so that it is dropped whole
                                // instead of being framed as the next message.
                                writeLog(System.Reflection.MethodBase.GetCurrentMethod().Name + ": Error happened while copying data");
                                // Example: a size of 300 sends 300 payload bytes through
                                // WAITING_FOR_XNL_COMPLETE_PAYLOAD, where they are cleared instead
                                // of transferred, and framing resumes at the byte after them.
                                device.hw_state = device_state_t.WAITING_FOR_XNL_COMPLETE_PAYLOAD;
                            }
                            else
                            {
                                device.hw_state = device_state_t.WAITING_FOR_XNL_COMPLETE_PAYLOAD;
                            }
                            break;
                        case device_state_t.WAITING_FOR_XNL_COMPLETE_PAYLOAD:
                            // Example: a payload size of 3 reaches zero on the third payload byte,
                            // leaving hw_message_size at 12 + 3 = 15, the length recorded for the
                            // state machine.
                            device.payload_counter--;
                            device.hw_message_size++;

                            if (device.payload_counter == 0)
                            {
                                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_HI;
                                // payload_size still holds the announced size, so an oversized
                                // frame flagged in the size state is recognised here and
                                // discarded.
                                if (device.payload_size >= 243)
                                {
                                    lock (device.hw_complete_msg)
                                    {
                                        device.hw_complete_msg.Clear();
                                    }
                                }
                                else if (n_msgs < device.received_message_size.Length)
                                {
                                    device.received_message_size[n_msgs++] = device.hw_message_size;
                                    xnl_buffer_transfer_to_receive();
                                    retval = success_failure_t.SUCCESS;
                                }
                                else
                                {
                                    xnl_drop_complete_message();
                                }
                            }
                            break;
                    }
                }
                // Written on each call that gets this far, including zero, so the count describes
                // this call's frames and not an earlier call's.
                device.received_message_count = n_msgs;
                // n_msgs cannot exceed the length of received_message_size, so this log line
                // appears only when that array is longer than MAX_EXPECTED_NUMBER_OF_MESSAGES.
                if (n_msgs > MAX_EXPECTED_NUMBER_OF_MESSAGES)
                {
                    writeLog(System.Reflection.MethodBase.GetCurrentMethod().Name + ": Max number of expected messages received");
                }
            }           
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
            return retval;
        }

        /// <summary>
        /// Discards the frame just completed when this call has no free slot left in
        /// received_message_size.
        /// </summary>
        private void xnl_drop_complete_message()
        {
            writeLog(System.Reflection.MethodBase.GetCurrentMethod().Name + ": Max number of expected messages received");
            lock (device.hw_complete_msg)
            {
                device.hw_complete_msg.Clear();
            }
        }

        /// <summary>
        /// Moves a completed frame out of hw_complete_msg. A copy goes to received_messages as its
        /// own queue, and hw_message_size bytes are dequeued one by one into xnl_receive_array_glb,
        /// the stream xnl_decode_message reads. hw_complete_msg holds just this frame at this
        /// point, so the loop empties it, and the final Clear leaves it empty either way.
        /// </summary>
        private void xnl_buffer_transfer_to_receive()
        {
            try
            {
                // The Queue constructor copies the bytes, so the dequeues below do not empty this
                // snapshot.
                device.received_messages.Enqueue(new Queue<byte>(device.hw_complete_msg));
                byte temp;
                for (int i = 0; i < device.hw_message_size; i++)
                {
                    lock (device.hw_complete_msg)
                    {
                        temp = device.hw_complete_msg.Dequeue();
                    }
                    lock (xnl_receive_array_glb)
                    {
                        xnl_receive_array_glb.Enqueue(temp);
                    }
                }
                lock (device.hw_complete_msg)
                {
                    device.hw_complete_msg.Clear();
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Called once per framed message with that message's total byte count. It uses the
        /// handshake handler until a connection reply has marked authentication complete, and the
        /// data handler after that.
        /// </summary>
        public void xnl_state_machine(ushort bytes_to_check)
        {
            try
            {
                if (device.is_xnl_authentication_complete)
                {
                    xnl_state_machine_idle(bytes_to_check);
                }
                else
                {
                    xnl_state_machine_init(bytes_to_check);
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Drives the handshake one message at a time, sending the next request after each accepted
        /// reply: master status broadcast, then auth key reply, then connection reply. A full
        /// restart happens only on XNL_FAILURE while waiting for the master status broadcast.
        /// XNL_UNUSUAL_REQ, returned for data, ack and unexpected sysmap messages, is ignored. In
        /// the two reply states any result other than success leaves the state unchanged.
        /// </summary>
        private void xnl_state_machine_init(ushort bytes_to_check)
        {
            try
            {
                switch (device.state)
                {
                    case xnl_states_t.WAITING_FOR_MASTER_STATUS_BRDCST_MSG:
                        // Example: a connection reply arriving in this state fails the opcode
                        // comparison in xnl_decode_message, returns XNL_FAILURE and restarts the
                        // device through radio_xnl_xcmp_manager_init.
                        xnl_return_value_t retval = xnl_decode_message(XNL_MASTER_STATUS_BRDCAST_OPCODE_0002, bytes_to_check);
                        if (retval == xnl_return_value_t.XNL_SUCCESS)
                        {
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER);                            
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                            // Times the rest of the handshake and the XCMP setup. The timer is
                            // cancelled when XCMP initialisation finishes or fails; otherwise
                            // xnl_timer_enum_complete_expiry restarts through xnl_init.
                            xnl_config.xnl_schedule_timer(xnl_config.XNL_ENUM_COMPLETE_TIMER, xnl_config.XNL_ENUM_COMPLETE_TIMER_VALUE);
                            xnl_msg_device_auth_key.xnl_tx_device_auth_key_request_msg();
                            device.state = xnl_states_t.WAITING_FOR_DEVICE_KEY_REPLY_MSG;
                        }
                        else if(retval == xnl_return_value_t.XNL_FAILURE)
                        {
                            radio_xnl_xcmp_manager_init();
                        }
                        break;
                    case xnl_states_t.WAITING_FOR_DEVICE_KEY_REPLY_MSG:
                        if (xnl_decode_message(XNL_DEVICE_AUTH_KEY_REPLY_OPCODE_0005, bytes_to_check) == xnl_return_value_t.XNL_SUCCESS)
                        {
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                            xnl_msg_device_conn.xnl_tx_device_conn_request_msg();
                            device.state = xnl_states_t.WAITING_FOR_DEVICE_CONN_REPLY_MSG;
                        }
                        break;
                    case xnl_states_t.WAITING_FOR_DEVICE_CONN_REPLY_MSG:
                        if (xnl_decode_message(XNL_DEVICE_CONN_REPLY_OPCODE_0007, bytes_to_check) == xnl_return_value_t.XNL_SUCCESS)
                        {
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                            // xnl_decode_message has just set this from the connection status
                            // byte; any status other than XNL_CONN_SUCCESS sends a new auth key
                            // request instead of finishing.
                            if (device.is_xnl_authentication_complete)
                            {
                                device.state = xnl_states_t.XCMP_OVER_XNL_MESSAGING;
                                xnl_config.xnl_init_complete();
                            }
                            else
                            {
                                xnl_reauthentication();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Acts only in XCMP_OVER_XNL_MESSAGING. xnl_decode_message dispatches on the opcode
        /// actually received, so a data message is still handled while an ack is expected, and the
        /// reverse. The expected opcode chosen here matters in one place: because it is 000B or
        /// 000C, a master status broadcast triggers xnl_reset.
        /// </summary>
        private void xnl_state_machine_idle(ushort bytes_to_check)
        {
            try
            {
                if (device.state == xnl_states_t.XCMP_OVER_XNL_MESSAGING)
                {
                    xnl_return_value_t retval;
                    if (device.is_ack_feature_enabled && device.is_ack_pending)
                    {
                        retval = xnl_decode_message(XNL_DATA_MSG_ACK_OPCODE_000C, bytes_to_check);
                    }
                    else
                    {
                        retval = xnl_decode_message(XNL_DATA_MSG_OPCODE_000B, bytes_to_check);
                    }
                    switch (retval)
                    {
                        case xnl_return_value_t.XNL_FAILURE:
                            // Authentication reads false here after the decode ran xnl_reset.
                            // Example: a master status broadcast stores the new master address,
                            // resets the handshake and returns XNL_FAILURE. This branch then
                            // restarts at the auth key request with the enum timer armed again.
                            if (!device.is_xnl_authentication_complete)
                            {
                                xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                                xnl_config.xnl_schedule_timer(xnl_config.XNL_ENUM_COMPLETE_TIMER, xnl_config.XNL_ENUM_COMPLETE_TIMER_VALUE);
                                xnl_reauthentication();
                            }
                            break;
                        // Any result other than XNL_FAILURE stops the parse timer; a failure with
                        // authentication still complete leaves the timer running.
                        default:
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);                           
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Reads the 12-byte header, then handles the body by the opcode actually received;
        /// expected_opcode is compared only for 0002, 0005, 0007 and 0009. bytes_processed counts
        /// what was consumed, so the rest of the frame up to bytes_to_check is discarded at the end
        /// and the next frame starts aligned. XNL_UNUSUAL_REQ marks data or ack messages before
        /// authentication and sysmap messages that were not expected.
        /// </summary>
        private xnl_return_value_t xnl_decode_message(ushort expected_opcode, ushort bytes_to_check)
        {
            ushort opcode = 0;
            byte msgt = 0;
            ushort source = 0;
            ushort dest = 0;
            ushort transaction_id = 0;
            byte conn_status = 0;
            byte flags = 0;
            byte last_tx_counter = 0;
            ushort bytes_processed = 0, payload_size=0;
            ushort key_value1 = 0;
            ushort key_value2 = 0;
            ushort key_value3 = 0;
            ushort key_value4 = 0;
            ushort tx_id_base = 0;

            // Paths that assign nothing return failure, such as a master status broadcast with
            // another message type, or an ack whose header fields do not match.
            xnl_return_value_t retval = xnl_return_value_t.XNL_FAILURE;
            Queue<byte> xcmp_msg = new Queue<byte>();
            try
            {
                //Common fields in Data message
                opcode = xnl_config.xnl_rx_get_2bytes();
                msgt = xnl_config.xnl_rx_read_1byte();
                flags = xnl_config.xnl_rx_read_1byte();
                dest = xnl_config.xnl_rx_get_2bytes();
                source = xnl_config.xnl_rx_get_2bytes();
                transaction_id = xnl_config.xnl_rx_get_2bytes();
                payload_size = xnl_config.xnl_rx_get_2bytes();
                // The header has been consumed at this point, so bytes_processed starts at 12 and
                // each case adds what it reads.
                bytes_processed = XNL_HEADER_SIZE;

                switch (opcode)
                {
                    case XNL_MASTER_STATUS_BRDCAST_OPCODE_0002:
                        if (msgt == XNL_DATA_MSG_BRDCST)
                        {
                            xnl_config.xnl_cancel_timer(xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER);                            
                            // Taken from every master status broadcast in any phase; later
                            // replies, acks and data messages are checked against it.
                            device.master_address = source;
                            device.rx_flag = XNL_RX_FLAG_RESET;                            
                            if (expected_opcode == opcode)
                            {
                                retval = xnl_return_value_t.XNL_SUCCESS;
                            }
                            else
                            {
                                    // Only the 000B and 000C expectations reach xnl_reset; during
                                    // the handshake the broadcast returns failure after updating
                                    // master_address and rx_flag.
                                    if (expected_opcode >= XNL_DATA_MSG_OPCODE_000B)
                                {
                                    //Master has reset itself. Hence higher layer is reset.
                                    xnl_reset();
                                }
                                retval = xnl_return_value_t.XNL_FAILURE;
                            }
                        }
                        break;
                    case XNL_DEVICE_AUTH_KEY_REPLY_OPCODE_0005:
                        if (opcode == expected_opcode && msgt == XNL_DATA_MSG_BRDCST && source == device.master_address
                            && payload_size == XNL_DEVICE_AUTH_KEY_REPLY_PAYLOAD)
                        {
                            // Payload layout: the device address, then four key values, each two
                            // bytes.
                            temp_xnl_dev_address = xnl_config.xnl_rx_get_2bytes();
                            key_value1 = xnl_config.xnl_rx_get_2bytes();
                            key_value2 = xnl_config.xnl_rx_get_2bytes();
                            key_value3 = xnl_config.xnl_rx_get_2bytes();
                            key_value4 = xnl_config.xnl_rx_get_2bytes();

                            // Example: key values 0x1234 and 0x5678 pack into element 0 as
                            // 0x12345678; the shift comes before the OR so the first value lands
                            // in the high half.
                            unencrypted_auth_value_array_glb[0] = key_value1;
                            unencrypted_auth_value_array_glb[0] <<= 16;
                            unencrypted_auth_value_array_glb[0] |= key_value2;

                            unencrypted_auth_value_array_glb[1] = key_value3;
                            unencrypted_auth_value_array_glb[1] <<= 16;
                            unencrypted_auth_value_array_glb[1] |= key_value4;
                            bytes_processed += XNL_DEVICE_AUTH_KEY_REPLY_PAYLOAD;

                            retval = xnl_return_value_t.XNL_SUCCESS;
                        }
                        else
                        {
                            retval = xnl_return_value_t.XNL_FAILURE;
                        }
                        break;
                    case XNL_DEVICE_CONN_REPLY_OPCODE_0007:
                        if (opcode == expected_opcode)
                        {
                            // The reply must be a broadcast from the known master, addressed to
                            // the device address offered in the auth key reply.
                            if (msgt == XNL_DATA_MSG_BRDCST && dest == temp_xnl_dev_address && source == device.master_address
                            && payload_size == XNL_DEVICE_CONN_REPLY_PAYLOAD)
                            {
                                if (flags == XNL_FLAGS_ACK_NOT_REQUIRED)
                                {
                                    device.is_ack_feature_enabled = false;
                                }
                                else
                                {
                                    device.is_ack_feature_enabled = true;
                                }
                                // Reads 1 + 1 + 2 = 4 of the 14 payload bytes; the other 10 are
                                // dropped by the discard after the switch. Example: with
                                // bytes_to_check 26, 16 are processed and 10 discarded.
                                conn_status = xnl_config.xnl_rx_read_1byte();
                                if (conn_status == XNL_CONN_SUCCESS)
                                {
                                    device.is_xnl_authentication_complete = true;
                                }
                                else
                                {
                                    device.is_xnl_authentication_complete = false;
                                }
                                // The base becomes the high byte of the transaction id matched in
                                // the ack case below, and device.address becomes the destination
                                // required of later data messages and acks.
                                device.tx_transaction_id_base = xnl_config.xnl_rx_read_1byte();
                                device.address = xnl_config.xnl_rx_get_2bytes();
                                bytes_processed += 4;
                                retval = xnl_return_value_t.XNL_SUCCESS;
                            }
                            else
                            {
                                retval = xnl_return_value_t.XNL_FAILURE;
                            }
                        }
                        else
                        {
                            retval = xnl_return_value_t.XNL_FAILURE;
                        }
                        break;
                    case XNL_DATA_MSG_OPCODE_000B:
                        if (device.is_xnl_authentication_complete)
                        {
                            // flags works as a repeat marker. A request whose flags differ from
                            // the last accepted value is new and is delivered. One with the same
                            // flags is acknowledged again when acks are enabled, and is never
                            // delivered.
                            if (msgt == XNL_DATA_MSG_REQUEST && device.rx_flag != flags)
                            {
                                if (dest == device.address || dest == XNL_BROADCAST_ADDRESS)
                                {
                                    xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);                                    
                                    // Messages from the master are recorded with source
                                    // XNL_ADDRESS_NOT_ASSIGNED, others with their sender's
                                    // address.
                                    if (source == device.master_address)
                                    {
                                        device.src_address = XNL_ADDRESS_NOT_ASSIGNED;
                                    }
                                    else
                                    {
                                        device.src_address = source;
                                    }

                                    device.rx_flag = flags;
                                    device.rx_transaction_id = transaction_id;
                                    // The ack goes out before the payload is processed.
                                    if (device.is_ack_feature_enabled)
                                    {
                                        xnl_msg_data_msg_ack.xnl_tx_data_msg_ack();
                                    }
                                    xcmp_msg.Clear();
                                    // Payload bytes are read from the front of
                                    // xnl_receive_array_glb without removal, and
                                    // xnl_buffer_discard_bytes removes them after processing,
                                    // which is why bytes_processed counts them.
                                    for (int i = 0; i < payload_size; i++)
                                        xcmp_msg.Enqueue(xnl_receive_array_glb.ToArray()[i]);

                                    if (device.is_xcmp_authentication_complete)
                                    {
                                        xcmp.xcmp_process_message(xcmp_msg, payload_size);
                                    }
                                    else
                                    {
                                        // Before XCMP authentication, payloads go to
                                        // xcmp_process_init. A result other than failure finishes
                                        // setup only once is_xcmp_authentication_complete reads
                                        // true; a failure stops the enum timer and restarts the
                                        // whole device.
                                        if (xcmp.xcmp_process_init(xcmp_msg, payload_size) != xcmp_return_value_t.XCMP_FAILURE)
                                        {
                                            if (device.is_xcmp_authentication_complete)
                                            {
                                                xnl_config.xnl_cancel_timer(xnl_config.XNL_ENUM_COMPLETE_TIMER);
                                                xnl_config.xnl_xcmp_init_complete();
                                            }
                                        }
                                        else
                                        {
                                            xnl_config.xnl_cancel_timer(xnl_config.XNL_ENUM_COMPLETE_TIMER);
                                            radio_xnl_xcmp_manager_init();
                                        }
                                    }
                                    msgt = xnl_config.xnl_get_xcmp_msg_type();
                                    // A nonzero high nibble in the XCMP message type clears
                                    // src_address again after processing.
                                    if((msgt & XCMP_MSG_TYPE_MASK) != 0)
                                    {
                                        device.src_address = XNL_ADDRESS_NOT_ASSIGNED;
                                    }
                                    xnl_config.xnl_buffer_discard_bytes(payload_size);
                                    bytes_processed += payload_size;
                                    retval = xnl_return_value_t.XNL_SUCCESS;
                                    break;
                                }
                            }
                            else if (msgt == XNL_DATA_MSG_REQUEST && device.rx_flag == flags)
                            {
                                if (dest == device.address || dest == XNL_BROADCAST_ADDRESS)
                                {
                                    if (device.is_ack_feature_enabled)
                                    {
                                        xnl_msg_data_msg_ack.xnl_tx_data_msg_ack();
                                        retval = xnl_return_value_t.XNL_SUCCESS;
                                        break;
                                    }
                                    else
                                    {
                                        // Without acks, a repeated message is reported as failure,
                                        // which in the data handler only leaves the parse timer
                                        // running.
                                        retval = xnl_return_value_t.XNL_FAILURE;
                                        break;
                                    }
                                }
                            }
                            // Reached for requests addressed to another device and for any other
                            // message type.
                            retval = xnl_return_value_t.XNL_FAILURE;
                        }
                        else
                        {
                            // Data arriving before authentication is passed back as an unusual
                            // request, which no handler treats as a handshake failure.
                            retval = xnl_return_value_t.XNL_UNUSUAL_REQ;
                        }
                        break;
                    case XNL_DATA_MSG_ACK_OPCODE_000C:
                        if (device.is_xnl_authentication_complete)
                        {
                            if (source == device.master_address && msgt == XNL_DATA_MSG_REQUEST && dest == device.address
                                    && payload_size == XNL_NO_PAYLOAD)
                            {
                                if (device.is_ack_feature_enabled && device.is_ack_pending)
                                {
                                    // Example: a base of 0x05 and a counter of 3 give 0x0502 as
                                    // the matched id; with a counter of 0 the byte cast wraps to
                                    // 0xFF, giving 0x05FF.
                                    last_tx_counter = (byte)(device.transaction_id_counter - 1);

                                    tx_id_base = (ushort)(device.tx_transaction_id_base & 0xFF);
                                    //Compare the acknowledgement if it has the same transaction id used for transmission
                                    //Normal Ack has my_address+message counter as transaction id
                                    //Critical ack has the traansaction id used in recevd message
                                    if ((((tx_id_base << 8) | last_tx_counter) == transaction_id)
                                        || (device.rx_transaction_id == transaction_id))
                                    {
                                        xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_ACK_TIMER);
                                        device.is_ack_pending = false;
                                        device.retry_counter = 0;
                                        device.retry_message_size = 0;
                                        xnl_config.xnl_tx_clr_msg_retry_buffer();
                                    }
                                }
                                // Success is returned for any ack with valid header fields,
                                // matched or not; a mismatch leaves is_ack_pending and
                                // XNL_MSG_ACK_TIMER as they are.
                                retval = xnl_return_value_t.XNL_SUCCESS;
                            }
                        }
                        else
                        {
                            retval = xnl_return_value_t.XNL_UNUSUAL_REQ;
                        }
                        break;
                    case XNL_DEVICE_SYSMAP_BRDCAST_OPCODE_0009:
                        // The system map is appended to sysmap_info and never replaced, so
                        // repeated broadcasts accumulate entries. It is saved in any state, but
                        // counts as success only where it is expected, so no handshake step
                        // advances or restarts on it.
                        save_sysmap_info();
                        bytes_processed += payload_size;
                        if (opcode == expected_opcode)
                        {
                            retval = xnl_return_value_t.XNL_SUCCESS;
                        }
                        else
                        {
                            retval = xnl_return_value_t.XNL_UNUSUAL_REQ;
                        }
                        break;
                }
                // Example: a master status broadcast framed at 19 bytes has only its 12 header
                // bytes read, so the remaining 7 are discarded here.
                if (bytes_processed < bytes_to_check)
                    xnl_config.xnl_buffer_discard_bytes((ushort)(bytes_to_check - bytes_processed));
            }           
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
            return retval;
        }

        /// <summary>
        /// Payload layout: a two-byte entry count, then five bytes per entry. Example: a count of 2
        /// reads 2 + 2 × 5 = 12 bytes. An exception partway through leaves the entries already
        /// added in sysmap_info.
        /// </summary>
        private void save_sysmap_info()
        {
            ushort count = 0;
            try
            {
                count = xnl_config.xnl_rx_get_2bytes();
                for (int i = 0; i < count; i++)
                {
                    sysmap_t sysmap = new sysmap_t();
                    sysmap.logical_identifier = xnl_config.xnl_rx_get_2bytes();
                    sysmap.xnl_address =  xnl_config.xnl_rx_get_2bytes();
                    sysmap.authentication_level = xnl_config.xnl_rx_read_1byte();
                    device.sysmap_info.Add(sysmap);
                }
            }            
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Static, like the other expiry handlers, so it needs no instance; it only forwards to the
        /// retry handler.
        /// </summary>
        public static void xnl_timer_data_msg_ack_expiry()
        {
            try
            {
                xnl_data_msg_retry_handler();
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Abandons a frame that did not complete in time: the framer goes back to hunting for a
        /// frame start and the partial bytes are cleared. hw_message_size is left as it is, because
        /// the next frame start sets it to 1.
        /// </summary>
        public static void xnl_parsing_timer_expiry()
        {
            try
            {
                xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER);
                device.hw_state = device_state_t.WAITING_FOR_XNL_OPCODE_HI;                
                device.payload_counter = 0;
                device.payload_size = 0;
                lock (device.hw_complete_msg)
                {
                    device.hw_complete_msg.Clear();
                }
                xnl_config.xnl_drop_parser_bytes();
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Restarts the device through xnl_init, without the xnl_config buffer reset that
        /// radio_xnl_xcmp_manager_init also performs.
        /// </summary>
        public static void xnl_timer_enum_complete_expiry()
        {
            try
            {
                xnl_init();
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends a new auth key request and waits for its reply; master_address is kept, so the
        /// reply must come from the same master.
        /// </summary>
        private void xnl_reauthentication()
        {
            try
            {
                xnl_msg_device_auth_key.xnl_tx_device_auth_key_request_msg();
                device.state = xnl_states_t.WAITING_FOR_DEVICE_KEY_REPLY_MSG;
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Resends up to five times per message while an ack is pending, arming XNL_MSG_ACK_TIMER
        /// again each time. Example: calls with retry_counter 0 to 4 resend, leaving it at 5, and
        /// the sixth call gives up. The give-up branch also runs when no ack is pending: it reports
        /// expiry through xnl_config and clears the retry state.
        /// </summary>
        private static void xnl_data_msg_retry_handler()
        {
            try
            {
                if (device.retry_counter < 5 && device.is_ack_pending == true)
                {
                    device.retry_counter++;
                    xnl_config.xnl_tx_send_retry_msg();
                    xnl_config.xnl_cancel_timer(xnl_config.XNL_MSG_ACK_TIMER);
                    xnl_config.xnl_schedule_timer(xnl_config.XNL_MSG_ACK_TIMER, xnl_config.XNL_MSG_ACK_TIMER_VALUE);
                }
                else
                {
                    xnl_config.xnl_data_msg_retries_expired();
                    device.retry_counter = 0;
                    xnl_config.xnl_tx_clr_msg_retry_buffer();
                    device.is_ack_pending = false;
                    device.retry_message_size = 0;
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Acts only before a master is known. It resets the xnl_config buffers, sends a master
        /// query and arms the query timer again; decoding a master status broadcast cancels that
        /// timer.
        /// </summary>
        public static void send_xnl_master_query_msg()
        {
            try
            {
                if (device.state == xnl_states_t.WAITING_FOR_MASTER_STATUS_BRDCST_MSG)
                {
                    xnl_config.xnl_buffer_init();
                    xnl_msg_device_master_query.xnl_tx_device_master_query_msg();
                    xnl_config.xnl_schedule_timer(xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER, xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER_VALUE);
                }
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Full restart used when the master status wait fails or XCMP initialisation fails: the
        /// xnl_config buffers are reset first, then every device field through xnl_init.
        /// </summary>
        private void radio_xnl_xcmp_manager_init()
        {
            try
            {
                xnl_config.xnl_buffer_init();
                xnl_init();
            }
            catch (Exception ex)
            {
                writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// The body is empty, so every message passed in is discarded, including the exception
        /// texts and stack traces built in the catch blocks.
        /// </summary>
        public static void writeLog(string message)
        {
        }
    }
}
