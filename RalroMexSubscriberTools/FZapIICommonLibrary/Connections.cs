using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// A byte link to a radio: a serial port ("Serial") or a TCP connection ("TcpIP").
    /// </summary>
    public interface IConnection : IDisposable
    {
        string ConnectionType { get; }
        int ReadTimeOut { set; }
        int WriteTimeOut { set; }
        void Open();
        void Close();
        void Flush();
        bool IsDataAvailableToRead();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>
    /// TCP client connection to a radio; the XCMP length framing is done by XCMPprocessor.
    /// </summary>
    public class TcpIpConnection : IConnection
    {
        private string m_ipAddress;
        private int m_port;
        private TcpClient m_client = new TcpClient();
        private NetworkStream m_stream;

        public TcpIpConnection(string ipAddress, int port)
        {
            m_ipAddress = ipAddress;
            m_port = port;
        }

        public string ConnectionType { get { return "TcpIP"; } }
        public int ReadTimeOut { set { m_client.ReceiveTimeout = value; } }
        public int WriteTimeOut { set { m_client.SendTimeout = value; } }

        public void Open()
        {
            m_client.Connect(m_ipAddress, m_port);
            m_stream = m_client.GetStream();
        }

        public void Close()
        {
            m_client.Close();
        }

        public void Flush()
        {
            m_stream.Flush();
        }

        public bool IsDataAvailableToRead()
        {
            return m_stream.DataAvailable;
        }

        /// <summary>
        /// A connection closed by the radio is reported as an IOException rather than 0 bytes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int read = m_stream.Read(buffer, offset, count);
            if (read == 0 && count > 0)
            {
                throw new IOException("Connection closed by the radio");
            }
            return read;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            m_stream.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Serial port connection to a radio. Writes go out in pieces of at most MaxPacketSize bytes.
    /// </summary>
    public class SerialConnection : IConnection
    {
        public SerialPort SerialPort { get; set; }
        public int MaxPacketSize { get; set; }

        public SerialConnection(string portName, int baudRate)
        {
            SerialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            MaxPacketSize = 4096;
        }

        /// <summary>
        /// Wraps a port the caller has already opened.
        /// </summary>
        public SerialConnection(SerialPort port)
        {
            SerialPort = port;
            MaxPacketSize = 4096;
        }

        public bool ConnectionSuccess { get { return SerialPort != null && SerialPort.IsOpen; } }
        public string ConnectionType { get { return "Serial"; } }
        public int ReadTimeOut { set { SerialPort.ReadTimeout = value; } }
        public int WriteTimeOut { set { SerialPort.WriteTimeout = value; } }

        public void Open()
        {
            SerialPort.Open();
        }

        public void Close()
        {
            if (SerialPort != null && SerialPort.IsOpen)
            {
                SerialPort.Close();
            }
        }

        public void Flush()
        {
            SerialPort.BaseStream.Flush();
        }

        public bool IsDataAvailableToRead()
        {
            return SerialPort.BytesToRead > 0;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return SerialPort.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int piece = Math.Min(count, MaxPacketSize);
                SerialPort.Write(buffer, offset, piece);
                offset += piece;
                count -= piece;
            }
        }

        public void Dispose()
        {
            if (SerialPort != null)
            {
                Close();
                SerialPort.Dispose();
            }
        }
    }

    /// <summary>
    /// Closes a serial connection whose USB device may already be gone, where SerialPort.Close
    /// throws because the underlying stream is broken.
    /// </summary>
    public class SerialPortFixer
    {
        public void SafeDisconnect(SerialConnection connection)
        {
            SerialPort port = connection.SerialPort;
            if (port == null || !port.IsOpen)
            {
                return;
            }
            try
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.BaseStream.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                port.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
