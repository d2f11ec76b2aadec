using System;
using System.IO.Ports;

namespace rs232
{
    /// <summary>
    /// A serial device on a COM port. AccyUtils.ConnectRS232 opens it and AccyUtils.DisconnectRS232
    /// closes it; the object, its port name and its dataReceivedEvent handlers outlive a close, so
    /// the same device can be opened again.
    /// </summary>
    public class rs232Device
    {
        /// <summary>
        /// Port settings. PortName is the port the next open uses.
        /// </summary>
        public class rs232Config
        {
            public string PortName;
        }

        public rs232Config deviceConfig = new rs232Config();

        /// <summary>
        /// Raised on each SerialPort.DataReceived with the SerialPort as sender, so a handler reads
        /// BytesToRead and Read from it.
        /// </summary>
        public event SerialDataReceivedEventHandler dataReceivedEvent;

        private SerialPort port;

        public rs232Device(SerialDataReceivedEventHandler handler)
        {
            if (handler != null)
                dataReceivedEvent += handler;
        }

        /// <summary>
        /// Opens deviceConfig.PortName with the given settings, closing a port that is still open.
        /// </summary>
        public void open(int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            close();
            SerialPort sp = new SerialPort(deviceConfig.PortName, baudRate, parity, dataBits, stopBits);
            sp.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            sp.Open();
            port = sp;
        }

        public void close()
        {
            SerialPort sp = port;
            port = null;
            if (sp != null)
            {
                sp.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);
                sp.Close();
            }
        }

        public bool isDeviceConnected()
        {
            SerialPort sp = port;
            return (sp != null) && sp.IsOpen;
        }

        public void writeData(byte[] data)
        {
            SerialPort sp = port;
            if (sp == null)
                throw new InvalidOperationException("The device is not connected.");
            sp.Write(data, 0, data.Length);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialDataReceivedEventHandler handler = dataReceivedEvent;
            if (handler != null)
                handler(sender, e);
        }
    }
}
