/*
 * Boots the device from the image over a serial connection at 115200 baud by handing m_image.Data
 * to an AIS parser. The constructor wraps the connection's Read and Write in delegates that the
 * parser calls, so the parser reaches the port only through this class. PerformFlash opens the
 * connection, runs boot, and waits. If the device then answers with a fixed byte pattern, it runs
 * boot a second time. A result other than 1 throws, and the connection is closed in all cases.
 */
using System;
using System.Linq;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using System.IO.Ports;
using System.Threading;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.MainProcessor
{
    class UART_BlankFlash_Freon : BlankFlash
    {
        #region "Fields and Properties"

        private IConnection m_uartPort;
      

        private int m_readTimeout = 10000; // ms
        private int m_writeTimeout = 10000; // ms
        private string m_portString;
        private AIS_Parser m_parse;
        private IAISParse m_AISParser;
        private ReadFxnDelegate m_readDelegate;
        private WriteFxnDelegate m_writeDelegate;

        /// <summary>
        /// Guards Dispose so the connection is disposed at most once.
        /// </summary>
        private bool m_disposed=false;

        /// <summary>
        /// Replacing the connection here also changes what the parser reads and writes, because the
        /// delegates look up m_uartPort on each call.
        /// </summary>
        public IConnection UartPort
        {
            get { return m_uartPort; }
            set
            {
                m_uartPort = value;
            }
        }

        /// <summary>
        /// PerformFlash and AbortFlash use this interface, so a parser set here replaces the one
        /// built in the constructor.
        /// </summary>
        public IAISParse AISParser
        {
            get { return m_AISParser; }
            set
            {
                m_AISParser = value;
            }
        }

      
       
        #endregion

        #region "Constructors"

        /// <summary>
        /// Constructor for UART_BlankFlash_Freon
        /// </summary>
        /// <param name="image"></param>
        /// <param name="portString"></param>
        /// <param name="reportProgress"></param>
        /// <param name="logger"></param>       
        public UART_BlankFlash_Freon(Image image, String portString, ReportProgressBarDelegate reportProgress, LogFxnDelegate logger) :
            base(image, reportProgress, logger)
        {
           
            m_logFileName = "Freon_BlankFlashLog.txt";
            m_maxAllowedLogFileSize = 10 * 1024; //10 kb

           

            m_portString = portString;

            m_uartPort = new SerialConnection(m_portString, 115200);
           
            m_uartPort.ReadTimeOut = m_readTimeout;
            m_uartPort.WriteTimeOut = m_writeTimeout;
            

            
            m_readDelegate = new ReadFxnDelegate(SerialPortRead);
            m_writeDelegate = new WriteFxnDelegate(SerialPortWrite);

            ProgressBarUpdate progressUpdate =  new ProgressBarUpdate(reportProgress);

            m_parse = new AIS_Parser(2, m_logToForm, m_readDelegate, m_writeDelegate, progressUpdate);
            m_parse.opcodeDelay = 50;
            m_parse.waitBOOTME = false;
			m_AISParser = m_parse;
        }

        #endregion

       private int SerialPortWrite(byte[] sendData, int start, int sizeToSend, int timeout)
        {
            // Each call sets the connection's timeout from the value the parser passes, overriding
            // the constructor's 10000 ms, before writing. The method always returns 0.
            m_uartPort.WriteTimeOut = timeout;       
            m_uartPort.Write(sendData, start, sizeToSend);
            return 0;
        }

        private int SerialPortRead(byte[] readData, int start, int sizeToRead, int timeout)
        {
            m_uartPort.ReadTimeOut = timeout;
            m_uartPort.Read(readData, start, sizeToRead);
            return 0;
        }

        public override Status PerformFlash()
        {
            int ret = -1;
            try
            {

                m_logToForm("Opening connection ");
                if (m_logFile != null)
                {
                    m_logFile.WriteLine("Freon Blank Flash Started at: " + DateTime.Now.ToShortDateString());
                }

                m_uartPort.Open();

                ret = m_AISParser.boot(m_image.Data);

                m_uartPort.Flush();

                // Gives the device 3 seconds to send anything after the first boot before checking
                // for data.
                Thread.Sleep(3000);

                    if (m_uartPort.IsDataAvailableToRead())
                    {
                        byte[] ReadBytes = new byte[25];
                        m_uartPort.Read(ReadBytes, 0, 24);
                        string strFromByteArray;
                        strFromByteArray = StringUtility.ConvertByteArrayToHexString(ReadBytes, 0, 0);
                        // The 24 bytes read are turned into a hex string and lowercased, so the
                        // match against this fixed pattern ignores case. On a match the whole boot
                        // runs again, and its result replaces the first one.
                        if (strFromByteArray.ToLower().Contains("424f4f544d45"))
                        {
                            ret = m_AISParser.boot(m_image.Data);
                        }
                    }

                    // 1 is the only boot result treated as success, whether it came from the first
                    // or the repeated boot.
                    if (ret != 1)
                    {
                        throw new FZapExceptionClass((Status)252, "Failed to blank flash AIS image", "Failed to blank flash AIS image");
                    }

                

            }
            finally
            {
                m_uartPort.Close();
                m_logToForm("Connection Closed");
            }
            // Reached only when no exception left the try block. The entry records the date
            // without the time.
            if (m_logFile != null)
            {
                m_logFile.WriteLine("Freon Blank Flash Completed at: " + DateTime.Now.ToShortDateString());
            }
            return Status.FZAPI_BLANK_FLASH_SUCCESSFUL;
        }
        /// <summary>
        /// Abort Flash Process. Sets the abort flag and tells the AIS parser to abort
        /// </summary>
        public override void AbortFlash()
        {
            m_abort = true;
            if (m_AISParser != null)
            {
                // Sets the parser's own Abort flag too. This method neither waits nor closes the
                // connection.
                m_AISParser.Abort = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (UartPort != null)
                    {
                        UartPort.Dispose();
                    }
                }

                m_disposed = true;
            }

            // The base class Dispose runs on every call, even after this class's own cleanup is
            // already done.
            base.Dispose(disposing);
        }
    }



}
