using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// Second handshake step: asks the master for the authentication key.
    /// </summary>
    public class xnl_msg_device_auth_key
    {
        public static void xnl_tx_device_auth_key_request_msg()
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                xnl_header_var.opcode = xnl_device.XNL_DEVICE_AUTH_KEY_REQUEST_OPCODE_0004;

                // Protocol ID 0 marks link-control frames, unlike the data messages, which use
                // protocol ID 1.
                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XNL_CTRL;

                xnl_header_var.xnl_flags = xnl_device.XNL_FLAGS_UNUSED;

                xnl_header_var.destination_address = xnl_device.device.master_address;

                xnl_header_var.source_address = xnl_device.XNL_ADDRESS_NOT_ASSIGNED; /* Source address will be sent to device later.
                                                    * Using key request, as the device enumeration
                                                    * is still not complete. Hence xnl_device.device.address
                                                    * still will be 0x3FF, which is not expected.
                                                    */

                xnl_header_var.transaction_id = xnl_device.XNL_TRANS_ID_NOT_REQUIRED;

                xnl_header_var.payload_length = xnl_device.XNL_NO_PAYLOAD;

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
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            } 
        }
    }
}
