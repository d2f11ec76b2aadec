using System;
using System.Collections.Generic;
using RalroMex.SubscriberTools.FZapIICommonLibrary;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Base of the radio processors: the licence check, the connection state, and the XCMP
    /// exchanges (unlock, reset, version, serial number) over TCP or serial (SBEP).
    /// </summary>
    public abstract class FZapProcessorBase
    {
        /// <summary>
        /// Error code of a failed licence check.
        /// </summary>
        private const int NOT_LICENSED = 254;
        private const uint MAX_LOG_FILE_SIZE = 1024 * 1024;
        private const int XCMP_REPLY_HEADER_SIZE = 3;

        protected Platform m_currentPlatformType;
        protected LogFxnDelegate m_logToForm;
        protected ReportProgressBarDelegate m_reportProgress;
        protected LoggingService m_logService;
        protected SerialConnection m_serialPort;
        protected TcpIpConnection m_ipConnection;
        /// <summary>
        /// TCP port of the radio's XCMP service.
        /// </summary>
        protected int m_xcmpTcpPort = 8002;
        private uint m_maxXcmpSize;

        /// <summary>
        /// Lock guarding the queue of BBF files being flashed.
        /// </summary>
        public object FlashFileQueueLock { get; set; } = new object();

        /// <summary>
        /// Put a radio reachable over TCP into boot mode and flash it over serial.
        /// </summary>
        public bool AutoEnterBootMode { get; set; }

        protected FZapProcessorBase()
        {
        }

        /// <summary>
        /// Missing log and progress functions are replaced by ones that do nothing.
        /// </summary>
        protected FZapProcessorBase(Platform platform, uint maxXcmpSize, LogFxnDelegate logFxn, ReportProgressBarDelegate reportProgress)
        {
            m_currentPlatformType = platform;
            m_maxXcmpSize = maxXcmpSize;
            m_logToForm = logFxn ?? delegate { };
            m_reportProgress = reportProgress ?? delegate { };
            m_logService = new LoggingService(FZapUtility.OpenLogFile("FZapLog.txt", MAX_LOG_FILE_SIZE));
        }

        public abstract int PerformRadioReset();
        public abstract string GetBootAppVersionInformation();
        public abstract int FlashRadio(Queue<string> tempQueue);
        public abstract int FlashRadio(Queue<string> tempQueue, object queueLock = null);
        public abstract void Abort();
        public abstract int EnterBootMode();
        public abstract void WriteSerialNumOrMacAddress(string serialNumber, SerialNumberType snType);

        /// <summary>
        /// Licence check made before every radio operation; throws error 254 when the licence
        /// module does not grant the licence.
        /// </summary>
        public static void VerifyUserAuthorization()
        {
            if (!SCPW32.LicenceCheck.IsLicensed("MainProcessor"))
            {
                throw new FZapExceptionClass((Status)NOT_LICENSED, "The operation is not licensed", "User authorization failed");
            }
        }

        protected void ResetRadioInHostMode(string ip)
        {
            using (TcpIpConnection connection = OpenHostConnection(ip))
            {
                SendReceive(connection, new XCMPprocessor().CreateXcmpRadioResetRequest());
            }
        }

        protected string GetBootVersionInHostMode(string ip)
        {
            using (TcpIpConnection connection = OpenHostConnection(ip))
            {
                return ReadVersion(connection);
            }
        }

        protected string GetBootVersionInformation()
        {
            return ReadVersion(m_serialPort);
        }

        protected void ProcessResetRadioCmd()
        {
            SendReceive(m_serialPort, new XCMPprocessor().CreateXcmpRadioResetRequest());
        }

        /// <summary>
        /// No XCMP message for the success flags is known here.
        /// </summary>
        protected void ProcessSetSuccessColorInBootMode()
        {
            throw new FZapExceptionClass(Status.BadParam, "Setting the success color is not supported", "");
        }

        protected void DisableLogging()
        {
            if (m_logService != null)
            {
                m_logService.Dispose();
                m_logService = null;
            }
        }

        /// <summary>
        /// Reads the radio's security key and sends it back in the unlock request.
        /// </summary>
        protected void UnlockRadio(IConnection connection)
        {
            byte[] keyReply = SendReceive(connection, new XCMPprocessor().CreateXcmpSecurityReadRadioKeyRequest());
            byte[] key = new byte[keyReply.Length - XCMP_REPLY_HEADER_SIZE];
            Array.Copy(keyReply, XCMP_REPLY_HEADER_SIZE, key, 0, key.Length);
            SendReceive(connection, new XCMPprocessor().CreateXcmpSecurityUnlockRequest(key));
        }

        protected void WriteDeviceSerialNumberData(string serialNumber, SerialNumberType snType)
        {
            SendReceive(m_ipConnection, new XCMPprocessor().CreateXcmpCreateSerialNumberWriteCommand(serialNumber, snType));
        }

        private TcpIpConnection OpenHostConnection(string ip)
        {
            TcpIpConnection connection = new TcpIpConnection(ip, m_xcmpTcpPort);
            connection.Open();
            return connection;
        }

        private string ReadVersion(IConnection connection)
        {
            XCMPprocessor xcmpProc = new XCMPprocessor();
            return xcmpProc.ExtractVersionInfofromXCMP(SendReceive(connection, xcmpProc.CreateXcmpRadioVersionInfoRequest()));
        }

        /// <summary>
        /// Sends one XCMP request (SBEP framed on a serial link, length framed on TCP) and returns
        /// the reply after checking its result code.
        /// </summary>
        private byte[] SendReceive(IConnection connection, byte[] request)
        {
            XCMPprocessor xcmpProc = new XCMPprocessor(m_logService);
            byte[] reply;
            if (connection.ConnectionType == "Serial")
            {
                reply = new SBEPProcessor(connection, m_maxXcmpSize, m_logService).SendReceiveDataOnSerialConnection(request);
            }
            else
            {
                xcmpProc.SendXCMPoverTCPConnection((TcpIpConnection)connection, request);
                reply = xcmpProc.ReadXCMPfromTCPConnection((TcpIpConnection)connection);
            }
            xcmpProc.XCMPAnalyseMsg(reply);
            return reply;
        }
    }
}
