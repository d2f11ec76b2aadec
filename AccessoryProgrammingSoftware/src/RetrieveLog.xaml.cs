using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using accyUtils;
using rs232;
using apsUtils;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for RetrieveLog.xaml
    /// </summary>
    public partial class RetrieveLog : UserControl, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// Static, so it is shared by every RetrieveLog instance and read through
        /// getRetrieveLogStatus.
        /// </summary>
        private static bool retrievingLog = false;
        public TextBlock sbControl = null;
        #endregion Fields

        #region Constructors

        public RetrieveLog()
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Methods
        public static bool getRetrieveLogStatus()
        {
            return retrievingLog;
        }
        #endregion Methods

        #region Properties
        private string groupName;
        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        private string logFileName;
        public string LogFileName
        {
            get { return logFileName; }
            set
            {
                logFileName = value;
                OnPropertyChanged("LogFileName");
            }
        }

        private List<DeviceNode> devicelist;
        public List<DeviceNode> DeviceList
        {
            get { return devicelist; }
            set
            {
                devicelist = value;
                OnPropertyChanged("DeviceList");
            }
        }
        #endregion Properties

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Events

        #region Retrieve Log Controls
        /// <summary>
        /// Button event to start retrieving the log, or to close once it is done
        /// </summary>
        private void startBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (((Button)sender).Content.ToString() == "Start")
                {
                    startBtn.IsEnabled = false;
                    fileNameTxt.IsEnabled = false;
                    retrievingLog = true;
                    UpdateStatusBar("RETRIEVING DEVICE LOG...DO NOT DISCONNECT THE USB CABLE!!!", Brushes.Green);
                    ThreadPool.QueueUserWorkItem(retrieveLogProcess, LogFileName, false);
                }
                else // Close button
                {
                    Main.CloseAll();
                }
            }
            catch (Exception ex)
            {
                retrievingLog = false;
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the log of each listed device on a thread-pool thread and saves those read to fileName
        /// </summary>
        private void retrieveLogProcess(string fileName)
        {
            string message = null;
            MessageBoxImage icon = MessageBoxImage.Error;
            try
            {
                Dictionary<DeviceNode, byte[]> logs = new Dictionary<DeviceNode, byte[]>();
                foreach (DeviceNode device in DeviceList)
                {
                    ProductInfo product = Main.configInfo[device.Product.ProductID];
                    byte[] log = new LogRetriever().ReadLog(device, product.logSize, product.sendFactoryTest, AppConstants.RETRIEVE_LOG_TIMEOUT);
                    if (log != null)
                    {
                        logs.Add(device, log);
                    }
                }
                if (logs.Count > 0)
                {
                    LogRetriever.SaveLog(fileName, logs);
                }
                if (logs.Count == DeviceList.Count)
                {
                    message = "The device log has been saved to " + fileName;
                    icon = MessageBoxImage.Information;
                }
                else
                {
                    message = "Error " + (int)Errors.UNABLE_TO_RETRIEVE_LOG + ": Unable to retrieve the device log.  Please reconnect USB cable and try again.";
                }
            }
            catch (Exception ex)
            {
                message = "Error " + (int)Errors.EXCEPTION + ": " + ex.Message;
            }
            UpdateStatusBar(string.Empty, null);
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                startBtn.Content = "Close";
                startBtn.ToolTip = "Close the current window";
                startBtn.IsEnabled = true;
                retrievingLog = false;
                Main.EnableClose();
                CustomMessageBox.Show(Main.MainHandler.WPFHandler, message, "APS", MessageBoxButton.OK, icon);
            }));
        }

        /// <summary>
        /// Updates the status bar; a null color keeps the current foreground
        /// </summary>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                if (color != null)
                {
                    sbControl.Foreground = color;
                }
                sbControl.Text = text;
            }));
        }
        #endregion Retrieve Log Controls
    }

    /// <summary>
    /// The retrieval itself, apart from the control so that it needs no window: reads a device
    /// log over USB serial with ACMP log requests and saves logs as XML.
    /// </summary>
    public class LogRetriever
    {
        /// <summary>
        /// A log request asks for at most this many bytes.
        /// </summary>
        private const int LOG_BLOCK_SIZE = 128;
        private rs232Device logDevice = null;
        /// <summary>
        /// Bytes received and not yet taken as a whole reply; a reply may arrive in several reads.
        /// </summary>
        private List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Log bytes of the last log reply (its payload after the opcode); null until it comes.
        /// </summary>
        private volatile byte[] logBlock = null;

        /// <summary>
        /// Reads logSize bytes of the device log, block by block, within timeout milliseconds; a
        /// sendFactoryTest product is put in test mode first, as for the other requests. Marks the
        /// device finished and returns the log, or marks it with error 1014 and returns null.
        /// </summary>
        public byte[] ReadLog(DeviceNode device, int logSize, bool sendFactoryTest, int timeout)
        {
            byte[] log = new byte[logSize];
            int offset = 0;
            Stopwatch elapsed = Stopwatch.StartNew();
            device.IsLogFinished = false;
            device.ProgressValue = 0;
            device.ImagePath = @"Images\Hourglass.png";
            device.StatusMessage = "The device log is being retrieved.  Please DO NOT disconnect the USB cable.";
            try
            {
                if (AccyUtils.ConnectRS232(ref logDevice, device.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                {
                    logDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);
                    if (sendFactoryTest)
                    {
                        AccyUtils.EnterAtmelTestMode(logDevice);
                        Thread.Sleep(500);
                    }
                    while ((offset < logSize) && (elapsed.ElapsedMilliseconds < timeout))
                    {
                        //Build payload (read log command): opcode, offset, count
                        byte[] Payload = new byte[5];
                        AccyUtils.writeByte(Payload, 0, AppConstants.ACMP_READ_LOG);
                        AccyUtils.writeUInt16(Payload, 1, (UInt16)offset);
                        AccyUtils.writeUInt16(Payload, 3, (UInt16)Math.Min(LOG_BLOCK_SIZE, logSize - offset));

                        //Construct ACMP request packet
                        byte[] logCmdPacket = new byte[9 + Payload.Length];
                        AccyUtils.ConstructACMPRequest(logCmdPacket, 0, 0, 0, Payload);
                        logBlock = null;
                        logDevice.writeData(logCmdPacket);

                        //Wait for the block; an unanswered request is sent again
                        for (int i = 0; (logBlock == null) && (i < AppConstants.MAX_RESPONSE_TIME) && (elapsed.ElapsedMilliseconds < timeout); i += 10)
                        {
                            Thread.Sleep(10);
                        }
                        byte[] block = logBlock;
                        if (block != null)
                        {
                            int count = Math.Min(block.Length, logSize - offset);
                            Array.Copy(block, 0, log, offset, count);
                            offset += count;
                            device.ProgressValue = (offset * 100.0) / logSize;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if ((logDevice != null) && (logDevice.isDeviceConnected()))
                {
                    logDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                    AccyUtils.DisconnectRS232(ref logDevice);
                }
            }

            if (offset < logSize)
            {
                device.ErrorNumber = (int)Errors.UNABLE_TO_RETRIEVE_LOG;
                device.ImagePath = @"Images\Error.png";
                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "Unable to retrieve the device log.  Please reconnect USB cable and try again.";
                return null;
            }
            device.IsLogFinished = true;
            device.ImagePath = @"Images\CheckMark.png";
            device.StatusMessage = "The device log has been retrieved.";
            return log;
        }

        /// <summary>
        /// Saves the logs as XML: one Device element per device, holding its log as hex text.
        /// </summary>
        public static void SaveLog(string fileName, Dictionary<DeviceNode, byte[]> logs)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteStartElement("DeviceLog");
                writer.WriteAttributeString("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (KeyValuePair<DeviceNode, byte[]> log in logs)
                {
                    writer.WriteStartElement("Device");
                    writer.WriteAttributeString("Name", log.Key.Text);
                    writer.WriteAttributeString("Port", log.Key.PortName);
                    writer.WriteAttributeString("Version", log.Key.Version);
                    writer.WriteAttributeString("Size", log.Value.Length.ToString());
                    writer.WriteString(AccyUtils.ByteArrayToHexString(log.Value));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private void ReadUSBData(object sender, EventArgs ea)
        {
            try
            {
                SerialPort port = (SerialPort)sender;
                byte[] data = new byte[port.BytesToRead];
                int length = port.Read(data, 0, data.Length);
                lock (rxBuffer)
                {
                    rxBuffer.AddRange(new ArraySegment<byte>(data, 0, length));
                    ProcessUSBData();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes each whole reply off the front of rxBuffer: F8 00, type, id, u16, u16 length,
        /// payload, CRC16 over the rest. A log reply (type 0, payload 0x87 + log bytes) sets
        /// logBlock; bytes that start no valid reply are dropped one at a time.
        /// </summary>
        private void ProcessUSBData()
        {
            while (rxBuffer.Count >= 10)
            {
                if ((rxBuffer[0] != 0xF8) || (rxBuffer[1] != 0x00))
                {
                    rxBuffer.RemoveAt(0);
                    continue;
                }
                int length = (rxBuffer[6] << 8) | rxBuffer[7];
                if (rxBuffer.Count < 10 + length)
                {
                    return;
                }
                byte[] packet = rxBuffer.GetRange(0, 10 + length).ToArray();
                if (AccyUtils.CalculateCRC(packet, length + 8, 0xFFFF) != ((packet[length + 8] << 8) | packet[length + 9]))
                {
                    rxBuffer.RemoveAt(0);
                    continue;
                }
                rxBuffer.RemoveRange(0, 10 + length);
                if ((packet[2] == 0x00) && (length > 0) && (packet[8] == AppConstants.ACMP_READ_LOG))
                {
                    byte[] block = new byte[length - 1];
                    Array.Copy(packet, 9, block, 0, length - 1);
                    logBlock = block;
                }
            }
        }
    }
}
