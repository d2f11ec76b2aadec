/*
 * Sends the XNL master query, a header-only XNL control frame with no flags, no transaction id and
 * no payload. Both addresses are XNL_ADDRESS_NOT_ASSIGNED instead of device.master_address, so it
 * can go out before any master address is stored.
 */
using System;

namespace XnlXcmpDevice
{
    public class xnl_msg_device_master_query
    {
        public static void xnl_tx_device_master_query_msg()
        {
            try
            {
                xnl_header_t xnl_header_var = new xnl_header_t();

                xnl_header_var.opcode = xnl_device.XNL_DEVICE_MASTER_QUERY_OPCODE_0003;

                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XNL_CTRL;

                xnl_header_var.xnl_flags = xnl_device.XNL_FLAGS_UNUSED;

                xnl_header_var.destination_address = xnl_device.XNL_ADDRESS_NOT_ASSIGNED;

                xnl_header_var.source_address = xnl_device.XNL_ADDRESS_NOT_ASSIGNED;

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
                // Exceptions are logged and swallowed, so a failed query shows only in the log.
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }
        }
    }
}
