using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Linq;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Class that uses the core libraries to write a file to a radio
    /// </summary>
    public class FZapProcessor : FZapProcessorBase
    {
        /// <summary>
        /// Maximum XCMP message size passed to the base class.
        /// </summary>
        private static readonly uint MAXXCMPSIZE = 65525;
        private TurnOffBlankFlashModeDelegate m_turnOffBlankFlashModeDelegate;
        private TurnOffBlankFlashModeDelegate m_passedTurnOffBlankFlashModeDelegate;
        private FlashRadio m_flashRadio;
        private IBlankFlash m_blankFlashObj;
        private IFileSystemReader m_fileSystemReader;
        private Queue<string> m_queuedBBFFiles;

        /// <summary>
        ///     String representation of the port number to use for the remote connection
        /// </summary>
        public string PortString { set { m_portString = value; } }

        /// <summary>
        /// Platform to be used for this connection
        /// </summary>
        public Platform CurrentPlatformType { get { return m_currentPlatformType; } set { m_currentPlatformType = value; } }

        /// <summary>
        /// String representation of the port number to use for the remote connection
        /// </summary>
        private string m_portString;

        /// <summary>
        /// Keeps track of whether user has aborted operation
        /// </summary>
        private bool m_abort = false;

        /// <summary>
        /// BBFProcessor that is used when flashing radio
        /// </summary>
        private BBFProcessor m_currentBBF;
        private SerialPortFixer m_serialPortFixer;
        /// <summary>
        /// Product ids tried in order, with vendor id "0CAD", when searching for the USB modem
        /// port.
        /// </summary>
        private string[] m_pid = { "1050" };
        private const int MaxUARTPacketSize = 4096;
        /// <summary>
        /// USB CDC links take larger packets than plain UART links, for example 32768 bytes against
        /// 4096.
        /// </summary>
        private const int MaxUSBSerialPacketSize = 32768;
        private const int STDBAUDRATE = 115200;
        private const int HISPEEDBAUD = 3000000;
        private TcpConnectionService m_tcpConnectService = new TcpConnectionService();

        private FZapProcessor() { }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="platformSelected">Type of radio to be serviced</param>
        /// <param name="portString">String representation of the port number to use for the remote connection</param>
        /// <param name="hostLogFxn">Function to be used for logging</param>
        /// <param name="reportprogress">Function to be used for reporting progress during flash</param>
        public FZapProcessor(Platform platformSelected, string portString, LogFxnDelegate hostLogFxn = null, ReportProgressBarDelegate reportprogress = null)
            : base(platformSelected, MAXXCMPSIZE, hostLogFxn, reportprogress)
        {
            m_serialPortFixer = new SerialPortFixer();
            m_portString = portString;
        }

        /// <summary>
        /// Returns version string with assembly name and version
        /// </summary>
        /// <returns></returns>
        public static string DLLVersionInfo()
        {
            return new AppInformationHandler(Assembly.GetExecutingAssembly()).AppName + " RSM-" +
                   new AppInformationHandler(Assembly.GetExecutingAssembly()).AppVersionInfo;
        }

        /// <summary>
        /// Resets radio to move out of boot mode
        /// </summary>
        /// <returns></returns>
        public override int PerformRadioReset()
        {
            int returnValue = 1;
            // A non-empty address means the radio is reachable over TCP, so the reset goes through
            // host mode instead of the serial boot port.
            var ipAddress = m_tcpConnectService.GetIpAddress(m_currentPlatformType);

            if (!string.IsNullOrEmpty(ipAddress))
            {
                FZapProcessorBase.VerifyUserAuthorization();
                ResetRadioInHostMode(ipAddress);
                // Host-mode reset always reports 0; only the serial path returns the value from
                // ResetRadio.
                returnValue = 0;
            }
            else
            {
                returnValue = ResetRadio();
            }
            return returnValue;
        }

        /// <summary>
        /// Returns version information
        /// </summary>
        /// <returns></returns>
        public override string GetBootAppVersionInformation()
        {
            var version = "";
            var ipAddress = m_tcpConnectService.GetIpAddress(m_currentPlatformType);

            if (!string.IsNullOrEmpty(ipAddress))
            {
                FZapProcessorBase.VerifyUserAuthorization();
                version = GetBootVersionInHostMode(ipAddress);
            }
            else
            {
                version = VersionInformation();
            }
            return version;
        }

        /// <summary>
        /// Flashes a queue of BBF files to a radio in boot mode
        /// </summary>
        /// <param name="tempQueue">Queue containing address to BBFs to be flashed</param>
        /// <returns></returns>
        public override int FlashRadio(Queue<string> tempQueue)
        {
            return FlashRadio(tempQueue, null);
        }

        /// <summary>
        /// Flashes a queue of BBF files to a radio in boot mode
        /// </summary>
        /// <param name="tempQueue">Queue containing address to BBFs to be flashed</param>
        /// <param name="queueLock">Object to use as a lock, if null, will modulate its own lock</param>
        /// <returns></returns>
        public override int FlashRadio(Queue<string> tempQueue, object queueLock = null)
        {
            // The lock guards the shared BBF queue while files are dequeued, so callers that also
            // touch the queue should pass the same lock.
            this.FlashFileQueueLock = queueLock ?? new object(); //Assign lock if caller did not pass in their own
            var ipAddress = m_tcpConnectService.GetIpAddress(m_currentPlatformType);

            // With a TCP address and no automatic boot entry, flashing runs over TCP; with
            // automatic entry the radio is put in boot mode and then flashed over serial.
            if (!this.AutoEnterBootMode && !string.IsNullOrEmpty(ipAddress))
            {
                return FlashRadioInHostMode(tempQueue);
            }
            else if (!string.IsNullOrEmpty(ipAddress))
            {
                this.EnterBootMode();
            }

            return FlashRadio(null, tempQueue);
        }

        /// <summary>
        /// Stops the transaction of messages to and from the boot image
        /// </summary>
        public override void Abort()
        {
            try
            {
                // The flag is set before the workers are told to stop so loops that poll it exit
                // even if a worker call throws.
                m_abort = true;
                if (m_flashRadio != null)
                    m_flashRadio.AbortFlash();
                if (m_blankFlashObj != null)
                    m_blankFlashObj.AbortFlash();
                if (m_fileSystemReader != null)
                    m_fileSystemReader.CancelOperation();
                // Exceptions during abort are swallowed so aborting never raises to the caller;
                // the pause gives running operations time to see the flag.
                DisableLogging();
                Thread.Sleep(500);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a string corresponding to version of the boot code
        /// </summary>
        /// <param name="serialPortHandle">An optional port handle to use for data transactions</param>
        /// <returns></returns>
        public string VersionInformation(SerialPort serialPortHandle = null)
        {
            string version = null;

            try
            {
                FZapProcessorBase.VerifyUserAuthorization();
                OpenSerialPort(serialPortHandle);
                version = GetBootVersionInformation();
            }
            finally
            {
                // The port is closed even when authorization or the version read fails; a
                // caller-provided port is detached but left open.
                CloseSerialPort(serialPortHandle);
            }

            return version;
        }

        /// <summary>
        /// Accesses the designated platform's selected data connection, checks operation status, puts devices into bootmode.  Returns the Status.
        /// </summary>
        /// <returns>A RalroMex.SubscriberTools.FZapIICommonLibrary.Status</returns>
        public override int EnterBootMode()
        {
            Status entBootModeStatus = Status.CommError;

            FZapProcessorBase.VerifyUserAuthorization();
            switch (m_currentPlatformType)
            {
                case Platform.APX:
                case Platform.ASTRO25:
                case Platform.APXNext:
                    entBootModeStatus = APXEnterBootMode();
                    break;
                case Platform.VOCALITY:
                    entBootModeStatus = EnterBootModeXCMP();
                    break;
                default:
                    {
                        var errorMessage = "Enter Boot not supported for the Platform Type " +
                                            m_currentPlatformType.ToString();
                        throw new FZapExceptionClass(Status.BadParam, errorMessage, errorMessage);
                    }
            }
            // Any status other than Success is reported as an exception, so callers only ever get
            // Success back as an int.
            if (entBootModeStatus != Status.Success)
            {
                throw new FZapExceptionClass(Status.BadParam, "Error Entering Boot Mode", "Error Entering Boot Mode");
            }

            m_logToForm("Radio in Boot Mode\n");
            return (int)entBootModeStatus;
        }

        private Status APXEnterBootMode()
        {
            // If the XCMP request fails, for example with no TCP address, the radio counts as in
            // boot mode only when its USB modem port is already present.
            if (EnterBootModeXCMP() != Status.Success)
            {
                if (string.IsNullOrEmpty(GetPortNumOfUSBModem("0CAD", m_pid)))
                {
                    throw new FZapExceptionClass(Status.DriverError, "A Supported Device Not Found",
                        " A Supported Device Not Found");
                }
            }

            return Status.Success;
        }

        private Status EnterBootModeXCMP()
        {
            var status = Status.BadParam;

            m_logToForm("\r\nEntering Boot Mode\r\n");
            var ipAddress = m_tcpConnectService.GetIpAddress(m_currentPlatformType);

            if (!string.IsNullOrEmpty(ipAddress))
            {
                using (var connect = m_tcpConnectService.GetTcpDataConnect(m_currentPlatformType, m_xcmpTcpPort))
                {
                    byte enterBootModeCommand = 0x00;
                    // Packet of 0x02 followed by the enter-boot command byte 0x00.
                    byte[] enterBootPacket = { 0x02, enterBootModeCommand };

                    var xcmpProc = new XCMPprocessor(null);
                    xcmpProc.SendXCMPoverTCPConnection(connect, enterBootPacket);
                    // Success means only that the packet was sent; no reply from the radio is
                    // checked.
                    status = Status.Success;
                }
            }
            // Without a TCP address the method sends nothing and returns BadParam.
            return status;
        }

        /// <summary>
        /// Resets radio in boot mode
        /// </summary>
        /// <param name="serialPortHandle">Serial port to use to communicate with boot mode</param>
        public int ResetRadio(SerialPort serialPortHandle = null)
        {
            try
            {
                FZapProcessorBase.VerifyUserAuthorization();
                OpenSerialPort(serialPortHandle);
                // IO errors from the reset are ignored, and a failed close is ignored too, so this
                // always returns 0.
                ProcessResetRadioCmd();
            }
            catch (IOException)
            {
            }
            finally
            {
                try
                {
                    CloseSerialPort(serialPortHandle);
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets the success flags in the database that are reported to CPS
        /// </summary>
        /// <param name="serialPortHandle">Serial port to use to communicate with boot mode</param>
        public void SetSuccessColorInBootMode(SerialPort serialPortHandle = null)
        {
            try
            {
                FZapProcessorBase.VerifyUserAuthorization();
                OpenSerialPort(serialPortHandle);
                ProcessSetSuccessColorInBootMode();
            }
            finally
            {
                CloseSerialPort(serialPortHandle);
            }
        }

        /// <summary>
        /// Flashes radio with information in a BBF file at the specified address
        /// </summary>
        /// <param name="serialPortHandle">Serial port to use to communicate with boot mode</param>
        /// <param name="tempQueue"></param>
        public int FlashRadio(SerialPort serialPortHandle, Queue<string> tempQueue)
        {
            try
            {
                m_logToForm("Starting flash over serial");
                FZapProcessorBase.VerifyUserAuthorization();
                OpenSerialPort(serialPortHandle);
                m_queuedBBFFiles = tempQueue;
                // The serial port opened above is what FlashFileToDevice writes through, and it is
                // closed in finally even on error.
                FlashFileToDevice(m_serialPort, UnlockRadioSerial);
            }
            catch
            {
                throw;
            }
            finally
            {
                CloseSerialPort(serialPortHandle);
            }

            return 0;
        }

        private int FlashRadioInHostMode(Queue<string> tempQueue)
        {
            try
            {
                m_logToForm("Starting flash over TCP");
                FZapProcessorBase.VerifyUserAuthorization();
                m_queuedBBFFiles = tempQueue;
                // The connection is kept in a field so UnlockRadioTcp can reach it while images
                // are flashed.
                m_ipConnection = m_tcpConnectService.GetTcpDataConnect(m_currentPlatformType, m_xcmpTcpPort);
                FlashFileToDevice(m_ipConnection, UnlockRadioTcp);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                m_tcpConnectService.CloseTcpDataConnection(m_ipConnection);
            }

            return 0;
        }

        /// <summary>
        /// Runs the blank flasher on a radio in boot mode
        /// </summary>
        /// <param name="tempQueue">Queue of BBF files to flash</param>
        /// <param name="turnoffblankflash">Optional function for turning off blank flash mode on device prior to flashing</param>
        public int BlankFlashRadio(Queue<string> tempQueue, TurnOffBlankFlashModeDelegate turnoffblankflash = null)
        {
            try
            {
                m_passedTurnOffBlankFlashModeDelegate = turnoffblankflash;
                // The internal delegate always runs; it forwards to the caller's delegate only
                // when one was given.
                m_turnOffBlankFlashModeDelegate = new TurnOffBlankFlashModeDelegate(TurnOffBlankFlash);

                FZapProcessorBase.VerifyUserAuthorization();
                m_queuedBBFFiles = tempQueue;

                m_logToForm("Starting Blank Flash\r\n");
                blankflash_Radio();
            }
            finally
            {
                // Only the serial port is disposed here; the blank flasher disposes itself.
                if (m_serialPort != null)
                    m_serialPort.Dispose();
            }

            return 0;
        }

        private void blankflash_Radio()
        {
            // Only the first queued BBF is used; later entries stay in the queue.
            Image[] imageArray = ReadBBF(m_queuedBBFFiles.Dequeue());

            BlankFlashFactory blankFlashFactory = new BlankFlashFactory();
            // The blank flasher receives only the first image of the BBF.
            m_blankFlashObj = blankFlashFactory.CreateBlankFlasher(imageArray[0], m_portString, m_reportProgress, m_logToForm, m_currentPlatformType);

            try
            {
                if (m_logService != null)
                    m_blankFlashObj.SetupLogFile();
                m_blankFlashObj.PerformFlash();

                // Blank-flash mode is turned off only after PerformFlash succeeds; an exception
                // skips it but still disposes the flasher.
                m_turnOffBlankFlashModeDelegate();

            }
            finally
            {
                m_blankFlashObj.Dispose();
            }

            // On MSM the device reappears as a serial port after blank flash, and the full image
            // set is written only when the BBF holds more than two images.
            if (CurrentPlatformType == Platform.MSM)
            {
                OpenSerialPort(null);
                m_logToForm("Ram Downloader enumerated on port " + m_portString + "\n");

                if (m_currentBBF.ImageCount > 2)
                {
                    m_flashRadio = new FlashRadio(m_serialPort, m_logToForm, m_reportProgress, UnlockRadioSerial, m_logService);
                    m_flashRadio.WriteRadio(imageArray);
                }
            }
        }


        private void FlashFileToDevice(SubscriberTools.FZapIICommonLibrary.IConnection dataConn, UnlockRadioDelegate unlocker)
        {
            m_flashRadio = new FlashRadio(dataConn, m_logToForm, m_reportProgress, unlocker, m_logService);

            do
            {
                // Abort is checked before each BBF file, so a file already being written finishes
                // or is stopped by FlashRadio itself.
                if (m_abort)
                    return;

                string flashAddress = "";
                lock (FlashFileQueueLock)
                {
                    if (m_queuedBBFFiles.Count > 0)
                    {
                        flashAddress = m_queuedBBFFiles.Dequeue();
                    }
                    else
                    {
                        // Leaving here with an empty queue keeps the lock from being held while a
                        // file is parsed and written.
                        break; //Nothing left, don't hold onto lock
                    }
                }
                // Parsing happens outside the lock so other threads can add to the queue
                // meanwhile.
                var imageArray = ReadBBF(flashAddress);

                m_flashRadio.WriteRadio(imageArray);
            } while (true);
        }

        /// <summary>
        /// Read a BBF Queue at the address of file
        /// </summary>
        /// <param name="bbfFile">BBF Queue with all of the Image information</param>
        /// <returns></returns>
        private Image[] ReadBBF(String bbfFile)
        {
            m_currentBBF = new BBFProcessor();

            m_logToForm("Started Processing " + bbfFile);
            Image[] imageArray = m_currentBBF.ReadBBF(bbfFile);
            m_logToForm("BBF Parsed Successfully\r\n");
            return imageArray;
        }

        private void OpenSerialPort(SerialPort serialPortHandle = null)
        {
            // A caller-provided port takes priority over the platform-based choice of port and
            // baud rate.
            if (serialPortHandle != null)
            {
                UseProvidedSerialPort(serialPortHandle);
                return;
            }

            if (m_currentPlatformType == Platform.VOCALITY)
            {
                OpenStdSerialPort(STDBAUDRATE);
            }
            else if (m_currentPlatformType == Platform.R56Android)
            {
                OpenStdSerialPort(HISPEEDBAUD);
            }
            else
            {
                OpenUSBCDCSerialConnection();
            }
        }

        private void UseProvidedSerialPort(SerialPort serialPortHandle)
        {
            if (m_serialPort != null)
            {
                // Any port this class opened earlier is disconnected before being replaced, so it
                // is not left open.
                m_serialPortFixer.SafeDisconnect(m_serialPort);
                m_serialPort.Dispose();
            }
            m_serialPort = new SerialConnection(serialPortHandle);

            // The caller must hand in a port that is already open; this code does not open it.
            if (!m_serialPort.ConnectionSuccess)
            {
                m_logToForm("Port not open");
                throw new FZapExceptionClass(Status.BadParam, "User provided port is not open", "User provided port is not open");
            }
        }

        private void OpenUSBCDCSerialConnection()
        {
            var portName = "";
            var stillFindingLogged = false;
            // The search polls for up to 18000 ms, logging once after half that time.
            const int maxTimeOut = 18000;
            const int waitInterval = 1;
            var startTime = DateTime.Now;

            m_logToForm("\r\nFinding Device. Please Wait...\r\n");
            portName = GetPortNumOfUSBModem("0CAD", m_pid);

            while (((DateTime.Now - startTime).TotalMilliseconds < maxTimeOut) &&
                   string.IsNullOrEmpty(portName) &&
                   !m_abort)
            {
                Thread.Sleep(waitInterval);
                if ((DateTime.Now - startTime).TotalMilliseconds > maxTimeOut/2 && !stillFindingLogged)
                {
                    m_logToForm("Still Finding Device. Please Wait...\r\n");
                    stillFindingLogged = true;
                }
                portName = GetPortNumOfUSBModem("0CAD", m_pid);
            }
            // The abort exception has empty messages so an aborted search is not shown as a device
            // error.
            if (m_abort)
            {
                throw new FZapExceptionClass(Status.BadParam, "", "");
            }

            if (String.IsNullOrEmpty(portName))
            {
                throw new FZapExceptionClass(Status.DriverError, "Device Not Detected", "Device Not Detected");
            }

            // The found port name becomes the port used for this and later serial openings.
            m_portString = portName;
            OpenStdSerialPort(STDBAUDRATE);
        }

        private void OpenStdSerialPort(int baudRate)
        {
            m_serialPort = new SerialConnection(m_portString, baudRate);
            m_serialPort.MaxPacketSize = GetMaxPacketSize();
            m_serialPort.Open();
        }

        private int GetMaxPacketSize()
        {
            int maxPacketSize;
            // VOCALITY and R56Android use a UART link; all other platforms are taken to be USB
            // CDC.
            if (m_currentPlatformType == Platform.VOCALITY || m_currentPlatformType == Platform.R56Android)
            {
                maxPacketSize = MaxUARTPacketSize;
            }
            else //CDC
                maxPacketSize = MaxUSBSerialPacketSize;

            return maxPacketSize;
        }

        /// <summary>
        /// Searches for the USB port of the device with the input vid and pid
        /// </summary>
        /// <param name="vid_in">vendor id</param>
        /// <param name="pid_in">product id</param>
        /// <returns>name of the port in the format of COM{x}</returns>
        private string GetPortNumOfUSBModem(string vid_in, string[] pid_in)
        {
            var portNum = "";
            foreach (var pid in pid_in)
            {
                portNum = PortUtility.GetPortNumOfUSBModem(vid_in, pid);
                if (!string.IsNullOrEmpty(portNum))
                {
                    break; // If the port is found break out of the loop.
                }
            } //if not found the return will be empty string 
            return portNum;
        }

        private void TurnOffBlankFlash()
        {
            if (m_passedTurnOffBlankFlashModeDelegate != null)
                m_passedTurnOffBlankFlashModeDelegate();
        }

        private void CloseSerialPort(SerialPort serialPortHandle)
        {
            // A port this class opened is disconnected and disposed, but a caller's port is only
            // detached so the caller still owns it.
            if (serialPortHandle == null)
            {
                if (m_serialPort != null)
                {
                    m_serialPortFixer.SafeDisconnect(m_serialPort);
                    m_serialPort.Dispose();
                }
            }
            else //user provided serial port handle 
            {
                if (m_serialPort != null)
                {
                    // Clearing the inner port first stops the wrapper from touching the caller's
                    // port afterward.
                    m_serialPort.SerialPort = null;
                    m_serialPort = null;
                }
            }
        }

        public override void WriteSerialNumOrMacAddress(string serialNumber, SerialNumberType snType)
        {
            FZapProcessorBase.VerifyUserAuthorization();
            TcpConnectionService tcpConnectService = null;
            try
            {
                tcpConnectService = new TcpConnectionService();
                m_ipConnection = tcpConnectService.GetTcpDataConnect(m_currentPlatformType, m_xcmpTcpPort);
                // A null connection means no IP address was found, so serial number and MAC writes
                // work only over TCP.
                if (m_ipConnection == null)
                {
                    throw new FZapExceptionClass(Status.BadParam, "No IP address found for device", "No IP address found for device");
                }

                UnlockRadio(m_ipConnection);
                WriteDeviceSerialNumberData(serialNumber, snType);
            }
            catch (FZapExceptionClass)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FZapExceptionClass(Status.BadParam, ex.Message, "Error Writing Address info");
            }
            finally
            {
                tcpConnectService?.CloseTcpDataConnection(m_ipConnection);
            }
        }

        private void UnlockRadioSerial()
        {
            base.UnlockRadio(m_serialPort);
        }

        private void UnlockRadioTcp()
        {
            base.UnlockRadio(m_ipConnection);
        }

    }
}
