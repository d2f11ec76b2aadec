using System;

namespace XnlXcmpDevice
{
    /// <summary>
    /// First handshake step: a query with every address field set to zero, since neither address is
    /// known yet.
    /// </summary>
    public class xnl_msg_device_master_query
    {
        public static void xnl_tx_device_master_query_msg()
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                xnl_header_var.opcode = 3;

                xnl_header_var.protocol_id = 0;

                xnl_header_var.xnl_flags = 0;

                xnl_header_var.destination_address = 0;

                xnl_header_var.source_address = 0;

                xnl_header_var.transaction_id = 0;

                xnl_header_var.payload_length = 0;

                /* Copy XNL header to the output buffer */
                xnl_config.xnl_tx_buffer(xnl_header_var.ToByteArray(),
                                         12,
                                         null,
                                         0);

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
