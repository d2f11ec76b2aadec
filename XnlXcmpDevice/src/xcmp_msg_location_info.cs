/*
 * Builds a location-info broadcast and sends it. It fills the opcode, unit id, response type and
 * payload type, and copies at most LOC_INFO_MAX_DATA payload bytes. It then passes the serialized
 * message and a computed length to xnl_msg_data_msg.xnl_tx_data_msg as a broadcast. Any exception
 * is logged, and FAILURE is returned.
 */
using System;

namespace XnlXcmpDevice
{
    public class xcmp_msg_location_info
    {
        public const ushort XCMP_MSG_OPCODE_REQUEST_LOCATION_INFO = 0x040B;
        public const ushort XCMP_MSG_OPCODE_REPLY_LOCATION_INFO = 0x840B;
        public const ushort XCMP_MSG_OPCODE_BROADCAST_LOCATION_INFO = 0xB40B;

        /// <summary>
        /// Length counted before any payload byte is added, so a broadcast with no payload is sent
        /// with length 5.
        /// </summary>
        public const byte MIN_LOC_INFO_BCAST_SIZE = 5;
        /// <summary>
        /// Cap on payload bytes copied, so the sent length never exceeds 5 + 4 = 9.
        /// </summary>
        public const byte LOC_INFO_MAX_DATA = 4;

        success_failure_t xcmp_msg_tx_location_info_broadcast(byte id, byte response_type, byte resp_payload_type, byte[] payload, byte payload_size)
        {
            success_failure_t send_status = success_failure_t.FAILURE;
            
            try
            {
                xcmp_msg_loc_info_broadcast_t xcmp_msg_loc_info_broadcast= new xcmp_msg_loc_info_broadcast_t();
                // Grows by one for each copied payload byte. For example, payload_size 3 gives 8,
                // while payload_size 10 is capped to 4 bytes and gives 9.
                byte length = MIN_LOC_INFO_BCAST_SIZE;
                byte i = 0;
                xcmp_msg_loc_info_broadcast.opcode = XCMP_MSG_OPCODE_BROADCAST_LOCATION_INFO;
                xcmp_msg_loc_info_broadcast.unit_id = id;
                xcmp_msg_loc_info_broadcast.loc_response_type = response_type;
                xcmp_msg_loc_info_broadcast.payload_type = resp_payload_type;
                // A null payload skips copying entirely, and payload_size is then ignored.
                if(payload != null)
                {
                    if(payload_size <= LOC_INFO_MAX_DATA)
                    {
                        for(i = 0; i < payload_size; i++)
                        {
                            xcmp_msg_loc_info_broadcast.payload[i] = payload[i];
                            length++;
                        }
                    }
                    else
                    {
                        // An oversized payload_size still copies only the first four bytes, so
                        // payload must hold at least four; a shorter array throws here and ends in
                        // the catch.
                        for (i = 0; i < LOC_INFO_MAX_DATA; i++)
                        {
                            xcmp_msg_loc_info_broadcast.payload[i] = payload[i];
                            length++;
                        }
                    }
                }

                // send_status takes whatever the transport returns. It stays FAILURE only if an
                // exception occurs before this call completes.
                send_status = xnl_msg_data_msg.xnl_tx_data_msg(xnl_device.XNL_DATA_MSG_BRDCST, xcmp_msg_loc_info_broadcast.ToByteArray(), length);
            }
            catch(Exception e)
            {
                // The exception text and stack trace are logged, and the initial FAILURE is
                // returned.
                xnl_device.writeLog(e.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            return send_status;
        }


    }
}
