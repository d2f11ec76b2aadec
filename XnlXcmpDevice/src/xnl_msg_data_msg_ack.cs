/*
 * Builds and sends the acknowledgement for a received XNL data message. It is a header-only frame,
 * and its flag and transaction id are copied from the device's last received values so the peer
 * can match the ACK to the message it sent.
 */
using System;

namespace XnlXcmpDevice
{
    public class xnl_msg_data_msg_ack
    {
        public static  void xnl_tx_data_msg_ack()
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                xnl_header_var.opcode = xnl_device.XNL_DATA_MSG_ACK_OPCODE_000C;

                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XCMP;

                // Echoing rx_flag instead of advancing tx_flag ties the ACK to the received
                // message and leaves the outgoing flag sequence untouched.
                xnl_header_var.xnl_flags = xnl_device.device.rx_flag;

                xnl_header_var.destination_address = xnl_device.device.master_address;

                xnl_header_var.source_address = xnl_device.device.address;

                xnl_header_var.transaction_id = xnl_device.device.rx_transaction_id;

                xnl_header_var.payload_length = xnl_device.XNL_NO_PAYLOAD;

                // A set src_address sends the ACK back to that sender instead of the master.
                // Unlike the data-message senders, this method does not clear src_address, so a
                // reply sent next still sees it.
                if(xnl_device.device.src_address != xnl_device.XNL_ADDRESS_NOT_ASSIGNED)
                {
                    xnl_header_var.destination_address = xnl_device.device.src_address;
                }

                /* Copy XNL header to the output buffer */
                xnl_config.xnl_tx_buffer(xnl_header_var.ToByteArray(),
                                         xnl_device.XNL_HEADER_SIZE,
                                         null,
                                         xnl_device.XNL_NO_PAYLOAD);

                /* Send the XNL message over the COM port */
                xnl_config.xnl_send_msg(xnl_device.device,
                                        xnl_device.xnl_transmit_array_glb,
                                        (UInt16)xnl_device.xnl_transmit_array_glb.Count);
            }
            catch(Exception exceptionObj)
            {
                // Errors are only logged, and there is no return value, so the caller cannot tell
                // whether the ACK went out.
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }        
        }
    }
}
