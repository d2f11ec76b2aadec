using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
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
    /// Writes the frames sent to and received from a radio to a log file, time-stamped, from a
    /// queue emptied by a background thread. Entries queued after Dispose are dropped.
    /// </summary>
    public class LoggingService : IDisposable
    {
        private BlockingCollection<PrintStructure> m_queue = new BlockingCollection<PrintStructure>();
        private StreamWriter m_writer;
        private Thread m_writerThread;

        public LoggingService(StreamWriter writer)
        {
            m_writer = writer;
            m_writerThread = new Thread(WriteEntries);
            m_writerThread.IsBackground = true;
            m_writerThread.Start();
        }

        public void EnqueueLogData(PrintStructure data)
        {
            try
            {
                m_queue.Add(data);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void WriteEntries()
        {
            const string timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            foreach (PrintStructure entry in m_queue.GetConsumingEnumerable())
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
            if (!m_queue.IsAddingCompleted)
            {
                m_queue.CompleteAdding();
                m_writerThread.Join();
                m_writer.Dispose();
            }
        }
    }
}
