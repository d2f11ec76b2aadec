using System;
using System.IO;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// One log entry: the bytes sent or received with their time stamps, or a description.
    /// </summary>
    public class PrintStructure
    {
        public byte[] dataSent;
        public byte[] dataReceived;
        public DateTime timeStampSent;
        public DateTime timeStampRecv;
        public string description;
    }

    /// <summary>
    /// One XCMP message waiting to be sent; a null msg marks the end of the send queue.
    /// </summary>
    public struct XcmpMsg
    {
        public byte[] msg;
        public int readTimeOut;
        public int totalHeaderSize;
    }

    public static class FZapUtility
    {
        /// <summary>
        /// Opens the log file name in the temporary folder for appending, starting it afresh once
        /// it has reached maxSize bytes.
        /// </summary>
        public static StreamWriter OpenLogFile(string name, uint maxSize)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            FileMode mode = (File.Exists(path) && new FileInfo(path).Length >= maxSize) ? FileMode.Create : FileMode.Append;
            StreamWriter writer = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite));
            writer.AutoFlush = true;
            return writer;
        }
    }

    /// <summary>
    /// Writes the frames sent to and received from a radio to a log file, time-stamped, as they are
    /// logged. One service is handed to every image of a flash, and each image disposes it when it
    /// ends, so Dispose writes out what has been logged and the service goes on taking entries.
    /// </summary>
    public class LoggingService : IDisposable
    {
        private StreamWriter m_writer;

        public LoggingService(StreamWriter writer)
        {
            m_writer = writer;
        }

        public void EnqueueLogData(PrintStructure entry)
        {
            const string timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            lock (m_writer)
            {
                if (entry.description != null)
                {
                    m_writer.WriteLine(entry.description);
                }
                if (entry.dataSent != null && entry.dataSent.Length > 0)
                {
                    m_writer.WriteLine("[" + entry.timeStampSent.ToString(timeFormat) + "] Sent: " + StringUtility.ConvertByteArrayToHexString(entry.dataSent, 0, 0));
                }
                if (entry.dataReceived != null && entry.dataReceived.Length > 0)
                {
                    m_writer.WriteLine("[" + entry.timeStampRecv.ToString(timeFormat) + "] Recv: " + StringUtility.ConvertByteArrayToHexString(entry.dataReceived, 0, 0));
                }
            }
        }

        public void Dispose()
        {
            lock (m_writer)
            {
                m_writer.Flush();
            }
        }
    }
}
