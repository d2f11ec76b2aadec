/*
 * Sends replies for a received message that is either unsupported or carries an invalid parameter.
 * Each method marks the given opcode as a reply by OR-ing in xcmp.XCMP_MSG_OPCODE_REPLY and writes
 * the result high byte first into bytes 0 and 1. It puts the matching result code in byte 2 and
 * sends the buffer with the XNL_UNSUPPORTED_REQ message type. An exception is logged, and FAILURE
 * is returned.
 */
using System;

namespace XnlXcmpDevice
{
    public class xcmp_msg_unsupported_req
    {
        public static success_failure_t xcmp_msg_send_unsupported_xcmp_msg_reply(ushort unsupported_xcmp_opcode)
        {
            byte[] reply = new byte[xcmp.UNSUPPORTED_MSG_REPLY_XCMP_PAYLOAD];
            success_failure_t resp = success_failure_t.FAILURE;
            try
            {
                // The reply flag is OR-ed into the received request opcode, so the reply echoes
                // that opcode in its reply form.
                unsupported_xcmp_opcode |= xcmp.XCMP_MSG_OPCODE_REPLY;
                // High byte first, then low byte, so the opcode is written big-endian.
                reply[0] = (byte)(unsupported_xcmp_opcode >> 8);
                reply[1] = (byte)unsupported_xcmp_opcode;
                // This result code marks the opcode as unsupported.
                reply[2] = xcmp.UNSUPPORTED_MSG_REPLY_RESULT_CODE;
                resp = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_UNSUPPORTED_REQ, reply , xcmp.UNSUPPORTED_MSG_REPLY_XCMP_PAYLOAD);
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return resp;
        }

        /// <summary>
        /// Same steps as the unsupported reply, but with the invalid-message payload size and
        /// result code. The argument is handled as an opcode here.
        /// </summary>
        public static success_failure_t xcmp_msg_send_invalid_xcmp_msg_reply(ushort invalid_xcmp_parameter)
        {
            byte[] reply = new byte[xcmp.INVALID_MSG_REPLY_XCMP_PAYLOAD];
            success_failure_t resp = success_failure_t.FAILURE;
            try
            {
               invalid_xcmp_parameter |= xcmp.XCMP_MSG_OPCODE_REPLY;
                reply[0] = (byte)(invalid_xcmp_parameter >> 8);
                reply[1] = (byte)invalid_xcmp_parameter;
                reply[2] = xcmp.INVALID_MSG_REPLY_RESULT_CODE;
                resp = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_UNSUPPORTED_REQ, reply, xcmp.INVALID_MSG_REPLY_XCMP_PAYLOAD);
            }
            catch (Exception e)
            {
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return resp;
        }
    }
}
