/*
 * Plain data types for the XNL layer: per-device connection state, system-map and device-status
 * entries, and the XNL header. Only xnl_header_t has behaviour, writing its fields into a
 * fixed-size byte array at fixed offsets.
 */
using System;
using System.Collections.Generic;
using accyUtils;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Per-device state shared by the send, receive and retry code. Apart from
    /// received_message_size, its reference fields start null and must be assigned before use.
    /// </summary>
    public class xnl_device_struct_t
    {
        public Queue<Byte> hw_rx_buffer;
        public List<Queue<Byte>> hw_tx_buffer;
        public Queue<Byte> hw_complete_msg;
        public List<string> hw_error_msgs;
        /// <summary>
        /// Sized once, when the object is created, from xnl_device.MAX_EXPECTED_NUMBER_OF_MESSAGES.
        /// </summary>
        public UInt16[] received_message_size = new UInt16[xnl_device.MAX_EXPECTED_NUMBER_OF_MESSAGES];
        public UInt16 hw_payload_counter;
        public UInt16 hw_payload_size;
        public UInt16 hw_message_size;
        public Boolean hw_more_msg_remaining;
        public byte received_message_count;
        public Queue<Queue<byte>> received_messages;
        public device_state_t hw_state;

        public UInt16  address;
        public UInt16 master_address;
        public byte tx_transaction_id_base;
        public byte transaction_id_counter;
        public UInt16 rx_transaction_id;
        public byte rx_flag;
        public byte tx_flag;
        public UInt16 src_address;
        public UInt16 retry_message_size;

        /*
         * To store the messages while sending them for retry
         */
        public Queue<byte> retry_buffer_ptr;

        /*
         *  Used by master to maintain the retry count of the stored message
         */
        public byte retry_counter;

        /*
         *  TO indicate if this accessory supports msg acknowledgements
         */
        public Boolean is_ack_feature_enabled;

        /*
         *  To indicate if the device authentication is completed
         */
        public Boolean is_xnl_authentication_complete;

        /*
         *  To indicate if the XCMP re-authentication is completed
         */
        public Boolean is_xcmp_authentication_complete;

        /*
         * To indicate if any acknowledgement is pending for this device
         */
        public Boolean is_ack_pending;

        public UInt16 payload_counter;
        public UInt16 payload_size;

        public List<sysmap_t> sysmap_info;
        public List<device_status_info_t> device_status_info;
        public xnl_states_t state;
        public xcmp_states_t xcmp_state;
    }

    public class sysmap_t
    {
        public UInt16 logical_identifier;
        public UInt16 xnl_address;
        public byte authentication_level;
    }

    public class device_status_info_t
    {
        public byte device_type;
        public UInt16 device_status;
        public byte dev_descr_size;
        public Byte[]  device_descriptor;
    }

    public class xnl_header_t
    {
        public UInt16 opcode;
        public byte protocol_id;
        public byte xnl_flags;
        public UInt16 destination_address;
        public UInt16 source_address;
        public UInt16 transaction_id;
        public UInt16 payload_length;

        /// <summary>
        /// Writes opcode at bytes 0–1, protocol_id at 2, xnl_flags at 3, destination at 4–5, source
        /// at 6–7, transaction_id at 8–9 and payload_length at 10–11. XNL_HEADER_SIZE must
        /// therefore be at least 12 for the last write to fit.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] byte_msg = new byte[xnl_device.XNL_HEADER_SIZE];

            accyUtils.AccyUtils.writeUInt16(byte_msg, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(byte_msg, 2, this.protocol_id);
            accyUtils.AccyUtils.writeByte(byte_msg, 3, this.xnl_flags);
            accyUtils.AccyUtils.writeUInt16(byte_msg, 4, this.destination_address);
            accyUtils.AccyUtils.writeUInt16(byte_msg, 6, this.source_address);
            accyUtils.AccyUtils.writeUInt16(byte_msg, 8, this.transaction_id);
            accyUtils.AccyUtils.writeUInt16(byte_msg, 10, this.payload_length);

            return byte_msg;
        }
    }
}
