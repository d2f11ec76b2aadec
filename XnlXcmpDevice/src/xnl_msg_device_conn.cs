/*
 * Builds and sends the XNL device connection request. It mixes the two 32-bit authentication
 * values held in xnl_device with a fixed-key add-shift-xor routine, then splits the result into
 * four 16-bit words. These words are sent high byte first in a 12-byte payload to the master, from
 * the temporary device address. xnl_encrypt_auth_key must run before the payload is filled,
 * because payload bytes 4 to 11 come from its output.
 */
using System;

namespace XnlXcmpDevice
{
    public class xnl_msg_device_conn
    {

        private static void xnl_encrypt_auth_key(UInt16[] encrypted_value)
        {
            try
            {
                UInt32 val0 = 0, val1 = 0, sum = 0;
                UInt32 delta = 0x790AB771, rounds = 0x20, key0 = 0x5A96301D, key1 = 0x0CF2AA55, key2 = 0xBF936CC6, key3 = 0xBD5ECD5B;

                // Reads the first two entries of the shared array. If the array is shorter, the
                // exception is logged and encrypted_value keeps whatever the caller passed in.
                val0 = xnl_device.unencrypted_auth_value_array_glb[0];
                val1 = xnl_device.unencrypted_auth_value_array_glb[1];

                // rounds is unsigned: the post-decrement test runs the loop exactly 32 times.
                while(rounds-- > 0)
                {          
                    sum += delta;
                    // Each round folds one half into the other using shifts of 4 and 5 and the
                    // running sum. The result depends on UInt32 wraparound, so these values must
                    // stay unsigned 32-bit.
                    val0 += ((val1 << 4) + key0) ^ (val1 + sum) ^ ((val1 >> 5) + key1);
                    val1 += ((val0 << 4) + key2) ^ (val0 + sum) ^ ((val0 >> 5) + key3);
                }

                // The mixed values overwrite the shared array, so a second call without fresh
                // values mixes the previous output again.
                xnl_device.unencrypted_auth_value_array_glb[0] = val0;
                xnl_device.unencrypted_auth_value_array_glb[1] = val1;

                // Splits each 32-bit result into its high and low 16-bit words. For val0 =
                // 0x12345678, [0] becomes 0x1234 and [1] becomes 0x5678. Shifting left by 16 first
                // drops the top half before the value is shifted back down.
                encrypted_value[0] = (UInt16)(val0 >> 8 >> 8);
                encrypted_value[1] = (UInt16)(val0 << 8 << 8 >> 8 >> 8);
                encrypted_value[2] = (UInt16)(val1 >> 8 >> 8);
                encrypted_value[3] = (UInt16)(val1 << 8 << 8 >> 8 >> 8);
            }
            catch(Exception exceptionObj)
            {
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }
        }

        public static void xnl_tx_device_conn_request_msg()
        {
            try
            {
                // Starts as four zeros. If the mix throws, the error is logged inside
                // xnl_encrypt_auth_key and these zeros are sent.
                UInt16[] encrypted_value = new UInt16[4];         
                byte[] payload = new byte[xnl_device.XNL_DEVICE_CONN_REQUEST_PAYLOAD];
                xnl_header_t xnl_header_var = new xnl_header_t();

                xnl_encrypt_auth_key(encrypted_value);

                xnl_header_var.opcode = xnl_device.XNL_DEVICE_CONN_REQUEST_OPCODE_0006;

                xnl_header_var.protocol_id = xnl_device.XNL_PROTO_XNL_CTRL;

                xnl_header_var.xnl_flags = xnl_device.XNL_FLAGS_ACK_NOT_REQUIRED;

                xnl_header_var.destination_address = xnl_device.device.master_address;

                xnl_header_var.source_address = xnl_device.temp_xnl_dev_address;

                xnl_header_var.transaction_id = xnl_device.XNL_TRANS_ID_NOT_REQUIRED;

                xnl_header_var.payload_length = xnl_device.XNL_DEVICE_CONN_REQUEST_PAYLOAD;

                payload[0] = 0x00; payload[1] = 0x00;

                payload[2] = 0x09; payload[3] = 0x00;

                // Bytes 4 to 11 carry the four words high byte first, so the word 0x1234 becomes
                // 0x12 followed by 0x34.
                payload[4] = (byte)((encrypted_value[0] & 0xff00) >> 8); payload[5] = (byte)(encrypted_value[0] & 0xff);

                payload[6] = (byte)((encrypted_value[1] & 0xff00) >> 8); payload[7] = (byte)(encrypted_value[1] & 0xff);

                payload[8] = (byte)((encrypted_value[2] & 0xff00) >> 8); payload[9] = (byte)(encrypted_value[2] & 0xff);

                payload[10] = (byte)((encrypted_value[3] & 0xff00) >> 8); payload[11] = (byte)(encrypted_value[3] & 0xff);

                /* Copy XNL header to the output buffer */
                xnl_config.xnl_tx_buffer(xnl_header_var.ToByteArray(),
                                         xnl_device.XNL_HEADER_SIZE,
                                         payload,
                                         xnl_device.XNL_DEVICE_CONN_REQUEST_PAYLOAD);

                /* Send the XNL message over the COM port */
                xnl_config.xnl_send_msg(xnl_device.device,
                                        xnl_device.xnl_transmit_array_glb,
                                        (UInt16)xnl_device.xnl_transmit_array_glb.Count);
            }
            catch(Exception exceptionObj)
            {
                // Errors are only logged and nothing is reported to the caller.
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }
        }
    }
}
