/*
 * Sends one XCMP request to a radio over an IConnection and blocks until its SBEP reply has been
 * read. The request is framed, logged and written in one call, and the reply is then read in three
 * steps: the sync byte, the two length bytes, and the body with its checksum. The reply is logged
 * before its checksum is checked, and only the bare XCMP reply is returned.
 */
using System;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// Carries one XCMP request and its reply over a serial link, each in an SBEP frame:
    /// 0xA5, the XCMP message length (2 bytes, big-endian), the XCMP message, and a checksum byte
    /// that makes the sum of the length bytes, the message and the checksum 0xFF (mod 256).
    /// Bytes before the 0xA5 of a reply are skipped.
    /// </summary>
    public class SBEPProcessor
    {
        private const byte SBEP_SYNC = 0xA5;
        private IConnection m_connection;
        private uint m_maxSize;
        private LoggingService m_loggingService;

        public SBEPProcessor(IConnection connection, uint maxSize, LoggingService logService)
        {
            m_connection = connection;
            m_maxSize = maxSize;
            m_loggingService = logService;
        }

        public byte[] SendReceiveDataOnSerialConnection(byte[] xcmp)
        {
            // The 0xFFFF limit exists because the length field has only two bytes; m_maxSize is
            // the caller's own, smaller cap.
            if (xcmp.Length > m_maxSize || xcmp.Length > 0xFFFF)
            {
                throw new FZapExceptionClass(Status.BadParam, "XCMP message too large for SBEP: " + xcmp.Length, "");
            }

            byte[] frame = new byte[xcmp.Length + 4];
            frame[0] = SBEP_SYNC;
            frame[1] = (byte)(xcmp.Length >> 8);
            frame[2] = (byte)xcmp.Length;
            Array.Copy(xcmp, 0, frame, 3, xcmp.Length);
            // Sums from the first length byte through the last message byte. For a 3-byte message
            // the frame is 7 bytes long and frame[1] through frame[5] are summed.
            frame[frame.Length - 1] = Checksum(frame, 1, frame.Length - 2);
            Log(frame, true);
            m_connection.Write(frame, 0, frame.Length);

            byte[] header = new byte[3];
            do
            {
                // Reads one byte at a time, so any stray bytes ahead of the sync byte are consumed
                // and dropped.
                ReadExactly(header, 0, 1);
            } while (header[0] != SBEP_SYNC);
            ReadExactly(header, 1, 2);
            int length = (header[1] << 8) | header[2];
            // The extra byte holds the trailing checksum.
            byte[] body = new byte[length + 1];
            ReadExactly(body, 0, body.Length);

            // Rebuilds the whole frame so that the checksum uses the same offsets as on send and
            // the full frame is logged.
            byte[] reply = new byte[length + 4];
            Array.Copy(header, reply, 3);
            Array.Copy(body, 0, reply, 3, body.Length);
            Log(reply, false);
            if (Checksum(reply, 1, reply.Length - 2) != body[length])
            {
                throw new FZapExceptionClass(Status.Bad_Data_Received, "SBEP reply checksum error", "");
            }

            byte[] xcmpReply = new byte[length];
            Array.Copy(body, xcmpReply, length);
            return xcmpReply;
        }

        private static byte Checksum(byte[] data, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += data[i];
            }
            // For example, a sum of 0x1F3 keeps its low byte 0xF3 and returns 0x0C, and 0xF3 +
            // 0x0C = 0xFF.
            return (byte)(0xFF - (sum & 0xFF));
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            try
            {
                // Loops because Read may return fewer bytes than were asked for.
                while (count > 0)
                {
                    int read = m_connection.Read(buffer, offset, count);
                    offset += read;
                    count -= read;
                }
            }
            catch (TimeoutException)
            {
                // Only a timeout becomes CommError; any other exception from the connection passes
                // out unchanged.
                throw new FZapExceptionClass(Status.CommError, "No SBEP reply from the radio", "");
            }
        }

        private void Log(byte[] frame, bool sent)
        {
            if (m_loggingService == null)
            {
                return;
            }
            PrintStructure printData = new PrintStructure();
            if (sent)
            {
                printData.dataSent = frame;
                printData.timeStampSent = DateTime.Now;
            }
            else
            {
                printData.dataReceived = frame;
                printData.timeStampRecv = DateTime.Now;
            }
            m_loggingService.EnqueueLogData(printData);
        }
    }
}
