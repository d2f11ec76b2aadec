/*
 * Routes a fired System.Timers.Timer to the xnl_device handler for whichever of the four
 * xnl_config timers it is: the master query, data-message ACK expiry, enumeration-complete expiry
 * or parse-complete expiry.
 */
using System;

namespace XnlXcmpDevice
{
    public class xnl_timers
    {
        public static void xnl_handle_timers(System.Timers.Timer timer)
        {
            try
            {
                // Timer does not override Equals, so this compares references. The argument must
                // be the same instance stored in xnl_config, and any other timer falls through and
                // is ignored.
                if(timer.Equals(xnl_config.XNL_DEVICE_MASTER_STATUS_QUERY_TIMER))
                {
                    xnl_device.send_xnl_master_query_msg();
                }
                else if(timer.Equals(xnl_config.XNL_MSG_ACK_TIMER))
                {
                    xnl_device.xnl_timer_data_msg_ack_expiry();
                }
                else if(timer.Equals(xnl_config.XNL_ENUM_COMPLETE_TIMER))
                {
                    xnl_device.xnl_timer_enum_complete_expiry();
                }
                else if(timer.Equals(xnl_config.XNL_MSG_PARSE_COMPLETE_TIMER))
                {
                    xnl_device.xnl_parsing_timer_expiry();
                }
            }
            catch(Exception exceptionObj)
            {
                // An exception thrown by a handler is logged here and is not passed on to the
                // timer's caller.
                xnl_device.writeLog(exceptionObj.Message + Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine + exceptionObj.StackTrace);
            }
        }
    }
}
