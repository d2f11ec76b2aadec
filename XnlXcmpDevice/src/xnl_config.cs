/*
 * Holds the XNL layer's shared timers and its low-level byte input and output. Outgoing bytes are
 * appended to xnl_device's transmit queue, then copied as one queued message into a device's
 * hw_tx_buffer list. Incoming bytes are taken one at a time from xnl_device's receive queue, with
 * 16-bit values assembled high byte first. A copy of the last message is kept in the retry queue
 * so it can be queued again. Four static timers are started through xnl_schedule_timer; when one
 * fires it is stopped and handed to xnl_timers, so each scheduling fires once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using accyUtils;

namespace XnlXcmpDevice
{

    public class xnl_config
    {

        public const Byte XNL_RX_BUFFER_SIZE = 0xFF;
        public const Byte XNL_TX_BUFFER_SIZE = 0xFF;
        public const Byte XNL_RETRY_BUFFER_SIZE = 50;

        public const UInt16 XNL_DEVICE_CONN_REQUEST_PREFERRED_XNL_ADDRESS = 0;
        public const Byte XNL_DEVICE_CONN_REQUEST_DEVICE_TYPE_ACCY = 0x09;

        /// <summary>
        /// Timer values are in milliseconds; 0x1B58 is 7000.
        /// </summary>
        public const UInt16 XNL_DEVICE_MASTER_STATUS_QUERY_TIMER_VALUE = 500;       //500 Milliseconds
        public const UInt16 XNL_MSG_ACK_TIMER_VALUE = 500;                          //500 Milliseconds
        public const UInt16 XNL_ENUM_COMPLETE_TIMER_VALUE = 0x1B58;                 //7 Seconds
        public const UInt16 XNL_MSG_PARSE_COMPLETE_TIMER_VALUE = 250;               //250 Milliseconds

        /// <summary>
        /// These timers are created once for the process and reused for every scheduling and
        /// cancel.
        /// </summary>
        public static System.Timers.Timer XNL_DEVICE_MASTER_STATUS_QUERY_TIMER = new System.Timers.Timer();
        public static System.Timers.Timer XNL_MSG_ACK_TIMER = new System.Timers.Timer();
        public static System.Timers.Timer XNL_ENUM_COMPLETE_TIMER = new System.Timers.Timer();
        public static System.Timers.Timer XNL_MSG_PARSE_COMPLETE_TIMER = new System.Timers.Timer();

        /// <summary>
        /// delay is in milliseconds and must be positive, because Timer.Interval throws for zero or
        /// negative values. Calling this again on a running timer restarts it with the new
        /// interval.
        /// </summary>
        public static void xnl_schedule_timer(System.Timers.Timer timer, int delay)
        {
            timer.Interval = delay;
            // The handler is removed before it is added, so each timer keeps one Elapsed handler
            // however often it is scheduled.
            timer.Elapsed -= xnlTimer_Elapsed;
            timer.Elapsed += xnlTimer_Elapsed;
            timer.Start();

        }

        /* Cancel timer */
        public static void xnl_cancel_timer(System.Timers.Timer timer)
        {
            timer.Stop();
        }

        /// <summary>
        /// With no SynchronizingObject, Elapsed runs on a thread-pool thread. Stopping first makes
        /// each scheduling fire only once, so a handler that reschedules starts a fresh interval.
        /// </summary>
        private static void xnlTimer_Elapsed(object sender, ElapsedEventArgs args)
        {
            System.Timers.Timer timer = (System.Timers.Timer)sender;
            timer.Stop();
            xnl_timers.xnl_handle_timers(timer);
        }

        /* XNL function to store bytes in queues */
        public static void xnl_tx_buffer(byte[] xnl_msg_ptr, byte xnl_msg_size, byte[] payload_ptr, UInt16 payload_size)
        {
            // Appends xnl_msg_size header bytes and then payload_size payload bytes to the
            // transmit queue, in that order. If a size exceeds its array, the resulting exception
            // is logged and the bytes already enqueued stay in the queue.
            try
            {
                int i;

                /* XNL header */
                for (i = 0; i < xnl_msg_size; i++)
                {
                    lock (xnl_device.xnl_transmit_array_glb)
                    {
                        xnl_device.xnl_transmit_array_glb.Enqueue(xnl_msg_ptr[i]);
                    }
                }

                /* XNL payload */
                for (int j = 0; j < payload_size; j++)
                {
                    lock (xnl_device.xnl_transmit_array_glb)
                    {
                        xnl_device.xnl_transmit_array_glb.Enqueue(payload_ptr[j]);
                    }
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /* XNL interface to send the HW message towards the MASTER device */
        public static success_failure_t xnl_send_msg(xnl_device_struct_t hw_device, Queue<Byte> data_tx_ptr, UInt16 data_tx_length)
        {
            // Adds a new queue holding a copy of the bytes to hw_tx_buffer as one message, so
            // later changes to data_tx_ptr do not alter what was queued.
            try
            {
                lock (hw_device.hw_tx_buffer)
                {

                    hw_device.hw_tx_buffer.Add(new Queue<byte>(data_tx_ptr));
                }
                // The source is emptied after copying, unless it is the device's own
                // retry_buffer_ptr, which keeps its bytes for a later resend.
                if (data_tx_ptr != hw_device.retry_buffer_ptr)
                {
                    data_tx_ptr.Clear();
                }
                return success_failure_t.SUCCESS;
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return success_failure_t.FAILURE;
            }
        }


        /* Reads 1byte from the Rx Queue */
        public static byte xnl_rx_read_1byte()
        {
            // On an empty receive queue Dequeue throws; that exception is logged and 0x00 is
            // returned in place of a byte.
            try
            {
                lock (xnl_device.xnl_receive_array_glb)
                {
                    return xnl_device.xnl_receive_array_glb.Dequeue();
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return 0x00;
            }
        }

        /// <summary>
        /// Reads big-endian: the bytes 0x12 then 0x34 give (0x12 &lt;&lt; 8) | 0x34 = 0x1234.
        /// </summary>
        public static UInt16 xnl_rx_get_2bytes()
        {
            byte next_byte = 0x00;
            UInt16 value = 0;

            try
            {
                next_byte = xnl_rx_read_1byte();
                value = next_byte;

                value = (ushort)(value << 8);


                next_byte = xnl_rx_read_1byte();
                value = (ushort)(value | next_byte);
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }

            return value;
        }

        public static void xnl_buffer_discard_bytes(UInt16 count)
        {
            try
            {
                // The count is clamped to what is queued, so asking to discard 10 bytes with 4
                // queued removes 4 and does not dequeue from an empty queue.
                if (count > xnl_device.xnl_receive_array_glb.Count)
                {
                    count = (UInt16)xnl_device.xnl_receive_array_glb.Count;
                }

                for (int i = 0; i < count; i++)
                {
                    xnl_device.xnl_receive_array_glb.Dequeue();
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        public static void xnl_drop_parser_bytes()
        {
            try
            {
                xnl_device.xnl_receive_array_glb.Clear();
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Consumes two bytes whether or not they match. Returns 0x01 on a match and 0x00
        /// otherwise.
        /// </summary>
        private byte xnl_rx_check2bytes(UInt16 value)
        {
            try
            {
                if (xnl_rx_get_2bytes() == value)
                {
                    return 0x01;
                }
                else
                {
                    return 0x00;
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return 0x00;
            }
        }

        /// <summary>
        /// Returns 0 on every call.
        /// </summary>
        public static byte xnl_get_xcmp_msg_type()
        {
            return 0;
        }

        /// <summary>
        /// Empties the receive, transmit and retry queues together.
        /// </summary>
        public static void xnl_buffer_init()
        {
            try
            {
                xnl_device.xnl_receive_array_glb.Clear();
                xnl_device.xnl_transmit_array_glb.Clear();
                xnl_device.xnl_retry_array_glb.Clear();
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        public static void xnl_tx_clr_msg_retry_buffer()
        {
            try
            {
                xnl_device.xnl_retry_array_glb.Clear();
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// The retry queue is cleared first, so it holds only the latest copy: the first length
        /// bytes of the array.
        /// </summary>
        public static void xnl_tx_copy_to_retry_buffer(byte[] xnl_msg_retry_ptr, UInt16 length)
        {
            try
            {
                xnl_tx_clr_msg_retry_buffer();

                for (int i = 0; i < length; i++)
                {
                    xnl_device.xnl_retry_array_glb.Enqueue(xnl_msg_retry_ptr[i]);
                }
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        public static void xnl_tx_send_retry_msg()
        {
            try
            {
                // Goes through xnl_send_msg with xnl_device.device. The retry queue keeps its
                // bytes only if it is that device's retry_buffer_ptr.
                xnl_send_msg(xnl_device.device, xnl_device.xnl_retry_array_glb, (UInt16)xnl_device.xnl_retry_array_glb.Count);
            }
            catch (Exception ex)
            {
                xnl_device.writeLog(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        public static void xnl_xcmp_init_complete()
        {
            //Not implemented in the library.
        }


        public static void xnl_init_complete()
        {
            //Not implemented in the library.
        }


        private void received_xnl_reset()
        {
            //Not implemented in the library.
        }

        public static void xnl_data_msg_retries_expired()
        {
            //Not implemented in the library.
        }


        private void xnl_write_system_log(byte log)
        {
            //Write method is not implemented in the library.
        }
    }


}
