/*
 * Groups helpers for device tooling: a 16-bit CRC over the middle of a byte frame, a controller
 * that installs, starts, stops and removes a DHCP server by running its executable, a file-system
 * reader base whose message transport is supplied by subclasses over TCP or a serial connection,
 * and a factory that picks a blank-flash implementation from the platform and port name.
 * DHCPServer holds one ProcessStartInfo whose FileName and Arguments are rewritten before each
 * run. Each reader subclass only implements SendReceiveData, which the base uses for every request
 * and response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.MainProcessor
{
    #region Classes
    /// <summary>
    /// Computes a CRC-16 with polynomial 0x1021 and a zero start value, most significant bit first.
    /// </summary>
    class CRC16
    {
        public Int16 calcCrc(byte[] data)
        {
            Int16 crc = 0;
            // Covers only the bytes from index 3 up to, but not including, the last two, so a
            // 7-byte array feeds just indices 3 and 4, and any array of 5 bytes or fewer returns
            // 0.
            for (int ind = 3; ind < data.Length - 2; ind++)
            {
                // The byte goes into the high half of the register; bytes of 0x80 or more make the
                // Int16 negative, which still sets the same bit pattern.
                crc ^= (Int16)(data[ind] << 8);

                for (int Cntr = 0; Cntr < 8; Cntr++)
                {
                    // The int mask tests bit 15, which for a negative Int16 is set after sign
                    // extension. Tracing the single byte 0x01 gives 0x0100, then seven plain
                    // shifts to 0x8000, and an eighth step to (0x10000 ^ 0x1021) truncated to
                    // 0x1021.
                    if ((crc & 0x8000) != 0)
                    {
                        // Casting back to Int16 drops the bit shifted out above bit 15, keeping
                        // the register at 16 bits.
                        crc = (Int16)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }

            return crc;
        }
    }

    class DHCPServer
    {
        private StreamWriter m_logFile;
        private LogFxnDelegate m_logToForm;
        private ProcessStartInfo m_startInfo;
        private string m_staticIPAddress;
        private string m_DHCPServerPath;
        public string StaticIPAddress
        {
            get { return m_staticIPAddress; }
            set { m_staticIPAddress = value; }
        }
        public string DHCPServerPath
        {
            get { return m_DHCPServerPath; }
            set { m_DHCPServerPath = value; }
        }

        public DHCPServer(LogFxnDelegate logger, StreamWriter logFile)
        {
            m_logFile = logFile;
            m_logToForm = logger;
            // Only a default; the address is stored and exposed but not passed to the server
            // command here.
            StaticIPAddress = "192.168.1.100";

            m_startInfo = new ProcessStartInfo();
            m_startInfo.CreateNoWindow = true;
            m_startInfo.RedirectStandardError = true;
            m_startInfo.RedirectStandardOutput = true;
            m_startInfo.UseShellExecute = false;

            // Resolved against the working directory at construction time, so a later change of
            // directory does not move the path; callers can override it via DHCPServerPath.
            m_DHCPServerPath = Directory.GetCurrentDirectory() + "\\dhcpsrv2.3\\dhcpsrv.exe";
        }

        public void DHCPServerStart()
        {
            ControlDHCPServer("Start");
        }

        public void DHCPServerStop()
        {
            ControlDHCPServer("Stop");
        }

        private void ControlDHCPServer(string function)
        {
            m_startInfo.FileName = m_DHCPServerPath;

            string logMsg = "";

            // Any other function string runs no command but still writes a log line with an empty
            // message.
            switch (function)
            {
                case "Start":
                    m_startInfo.Arguments = "-install -start";
                    logMsg = "DHCP Server Started.\r\n";
                    // Start the Service.
                    this.PerformSysCmd();
                    // After the install-and-start command, the Windows service named DHCPServer is
                    // checked and started if needed; Start() returns without waiting for it to
                    // reach Running.
                    this.ConfirmDHCPServerIsRunning();
                    break;
                case "Stop":
                    m_startInfo.Arguments = "-stop -remove";
                    logMsg = "DHCP Server Stopped.\r\n";
                    // Stop the Service.
                    this.PerformSysCmd();
                    break;
            }

            // The log line is written only after PerformSysCmd returns, so a command that throws
            // leaves no entry.
            if (m_logFile != null)
            {
                DateTime now = DateTime.Now;
                String timeFormat = "M/d/yyyy hh:mm:ss tt";
                m_logFile.WriteLine("[" + now.ToString(timeFormat) + "] - " + logMsg);
            }
        }

        private void ConfirmDHCPServerIsRunning()
        {
            using (ServiceController dhcpServerService = new ServiceController("DHCPServer"))
            {
                if (dhcpServerService.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    dhcpServerService.Start();
                }
            }
        }

        /// <summary>
        /// The default of -1 makes WaitForExit block until the process ends.
        /// </summary>
        private void PerformSysCmd(int timeToWait = -1)
        {
            string output = "";
            string errorOutput = "";

            using (Process process = Process.Start(m_startInfo))
            {
                // Both streams are read, stderr alongside stdout, before the wait, so the service
                // tool cannot block on a full pipe.
                Task<string> errorRead = process.StandardError.ReadToEndAsync();

                using (StreamReader reader = process.StandardOutput)
                {
                    output = reader.ReadToEnd();
                }

                // Disposes the stderr stream once the async read's result has been collected.
                using (StreamReader errorReader = process.StandardError)
                {
                    errorOutput = errorRead.Result;
                }

                process.WaitForExit(timeToWait);
            }
            // An elevation message on stdout takes precedence over stderr; either case is raised
            // as ArgumentException carrying the tool's text.
            if (output.Contains("requires elevation"))
            {
                throw new System.ArgumentException(output + "Check that the application is being run as Administrator");
            }
            else if (errorOutput.Length > 0)
            {
                throw new System.ArgumentException(errorOutput);
            }

        }
    }

    abstract class FileSystemReaderBase : IFileSystemReader
    {
        #region Protected Variables
        protected uint m_maxTxfrDataRequestSize = 65024; // ~63KB
        protected XCMPprocessor m_xcmpProc;
        protected LoggingService m_fileLogger;
        #endregion

        #region Private Variables
        private ReportProgressBarDelegate m_progReporter;
        private LogFxnDelegate m_logToForm;
        private double m_startTime;
        private bool m_continueOperations = true;
        private Stopwatch m_timer = new Stopwatch();
        #endregion

        #region Properties
        public uint MaxTxfrDataRequestSize
        {
            get
            {
                return m_maxTxfrDataRequestSize;
            }
            set
            {
                m_maxTxfrDataRequestSize = value;
            }
        }
        #endregion

        #region Abstract
        /// <summary>
        /// This function sends a message, waits for and then returns the response to and from an attached customer connection
        /// </summary>
        /// <param name="messageToSend">The message to be sent to the customer connection</param>
        /// <returns>The message received back from the customer connection</returns>
        abstract public byte[] SendReceiveData(byte[] messageToSend);
        #endregion

        #region Constructor
        /// <summary>
        /// Every reader gets its own XCMP processor built on the shared logging service, used by
        /// subclasses and by the base to analyse responses.
        /// </summary>
        public FileSystemReaderBase(LogFxnDelegate hostLogFxn, ReportProgressBarDelegate progUpdate, LoggingService logService)
        {
            m_progReporter = progUpdate;
            m_logToForm = hostLogFxn;
            m_fileLogger = logService;
            m_xcmpProc = new XCMPprocessor(m_fileLogger);
        }
        #endregion

        #region IFileSystemReader Members
        public bool ReadFile(string filePathName, string outputFileName)
        {
            return true;
        }

        /// <summary>
        /// This function sends a message to perform a file access operation and receive confirmation from the intended device
        /// </summary>
        /// <param name="message">XCMP message to send to the device</param>
        /// <returns>The total size of the file accessible</returns>
        private UInt32 SendFileAccessCmd(byte[] message)
        {
            // The response is analysed before its size field is read, so any handling in
            // XCMPAnalyseMsg happens first.
            byte[] response = this.SendReceiveData(message);

            m_xcmpProc.XCMPAnalyseMsg(response);

            // Bytes 10 to 13 form a big-endian size, so 00 01 02 03 gives 0x00010203, 66051; a
            // response shorter than 14 bytes throws IndexOutOfRangeException.
            return (UInt32)(response[10] << 24) + (UInt32)(response[11] << 16) + (UInt32)(response[12] << 8) + response[13];
        }

        public List<FileSystemElementInfo> ReadDirectory(string dirPath)
        {
            return null;
        }

        public void CancelOperation()
        {
            m_continueOperations = false;
        }
        #endregion
    }

    /// <summary>
    /// This class is used to access the customer file system over TCPIP protocol
    /// </summary>
    class ApxNormalFileSystemReader : FileSystemReaderBase
    {
        #region Member Variables
        TcpIpConnection m_dataConnect;
        #endregion

        #region Constructor
        public ApxNormalFileSystemReader(IConnection dataConnection, LogFxnDelegate hostLogFxn, ReportProgressBarDelegate progUpdate, LoggingService logService)
            : base(hostLogFxn, progUpdate, logService)
        {
            // The as cast yields null when the connection is not a TcpIpConnection, and that null
            // reaches every send and read call.
            m_dataConnect = dataConnection as TcpIpConnection;
            // Overrides the base default to 1350 bytes per transfer request for the TCP path.
            MaxTxfrDataRequestSize = 1350;
        }
        #endregion

        override public byte[] SendReceiveData(byte[] messageToSend)
        {
            m_xcmpProc.SendXCMPoverTCPConnection(m_dataConnect, messageToSend);

            return m_xcmpProc.ReadXCMPfromTCPConnection(m_dataConnect);
        }

    }

    /// <summary>
    /// This class is used to access the customer file system over the SBEP protocol
    /// </summary>
    class ApxBootFileSystemReader : FileSystemReaderBase
    {
        #region Member Variables
        SBEPProcessor m_sbepProc;
        #endregion

        #region Constructor
        public ApxBootFileSystemReader(IConnection serialport, LogFxnDelegate hostLogFxn, ReportProgressBarDelegate progUpdate, LoggingService logService)
            : base(hostLogFxn, progUpdate, logService)
        {
            // Passes the base default of 65024 read at construction; the uint is copied, so
            // setting MaxTxfrDataRequestSize later does not reach this processor.
            m_sbepProc = new SBEPProcessor(serialport, MaxTxfrDataRequestSize, logService);
        }
        #endregion

        public override byte[] SendReceiveData(byte[] messageToSend)
        {
            return m_sbepProc.SendReceiveDataOnSerialConnection(messageToSend);
        }
    }

    #endregion


    class BlankFlashFactory
    {
        public BlankFlashFactory ()
        {
        }

        /// <summary>
        /// Returns a flasher or throws ArgumentOutOfRangeException, never null. Port names are
        /// compared exactly, so only the literal "USB" counts as USB.
        /// </summary>
        public IBlankFlash CreateBlankFlasher(Image image, string port, ReportProgressBarDelegate progress,LogFxnDelegate logToForm, Platform platformType)
        {
            IBlankFlash blankFlash = null;
            switch (platformType)
            {
                // AM335 accepts only the USB port and takes no port argument.
                case Platform.AM335:  // platforms using SBEP Wrapped protocol
                    {
                        if (port != "USB")
                            throw new ArgumentOutOfRangeException("Unsupported Com Type:" + port);

                        blankFlash = new USBBlankFlash_AM335(image, progress, logToForm);
                    }
                    break;
                // These five platforms share one UART flasher and reject USB; any other port
                // string is passed through as is.
                case Platform.MPC111:
                case Platform.MPC110:
                case Platform.ASTRO80S:
                case Platform.ASTROControlHead:
                case Platform.XC7000ControlHead:
                {
                    if (port == "USB")
                        throw new ArgumentOutOfRangeException("Unsupported Com Type:" + port);

                    blankFlash = new UART_BlankFlash_Freon(image, port, progress, logToForm);
                }
                    break;
                // TPG2200 uses the AM335 UART flasher, again rejecting USB.
                case Platform.TPG2200:
                {
                   if (port == "USB")
                        throw new ArgumentOutOfRangeException("Unsupported Com Type:" + port);
            
                   blankFlash = new UART_BlankFlash_AM335(image, port, progress, logToForm);
                }
                    break;

                // Platforms not listed above are rejected rather than given a default flasher.
                default:
                {
                    throw new ArgumentOutOfRangeException("Unknown Platform Type: " + platformType);
                }

            }

            return blankFlash;
        }
    }
} // NameSpace
