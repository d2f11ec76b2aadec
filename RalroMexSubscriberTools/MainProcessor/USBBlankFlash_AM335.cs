/*
 * Flashes over a USB network adapter instead of a serial port. PerformFlash checks the OS version,
 * waits for an adapter named AM335x USB, and uses netsh to give it a fixed static address if it
 * lacks one. It then starts a DHCP server and a TFTP server holding m_image.Data, both given that
 * address. It polls for a USB modem port by vendor and product ids, checks the TFTP result and the
 * abort flag, and stops both servers in its finally block.
 */
using System;
using System.Linq;
using System.Management;
using RalroMex.SubscriberTools.Library;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using System.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace RalroMex.SubscriberTools.MainProcessor
{
    class USBBlankFlash_AM335:BlankFlash
    {
        private TFTPServer m_TFTPServerClassObj;
        private DHCPServer m_DHCPServer;       
        /// <summary>
        /// The one address used throughout: set on the adapter, checked by IsAdapterConfigured, and
        /// given to both servers.
        /// </summary>
        private string m_staticIPAddress = "192.168.1.100";
        private string m_InstructionFileName = "AM335x_Adapter_Configuration_Instructions.docx";
        /// <summary>
        /// Product id strings passed together with the vendor id string to GetPortNumOfUSBModem.
        /// </summary>
        private string[] m_pid = new string[] { "1050", "1041", "1045" };

        public USBBlankFlash_AM335(Image image,  ReportProgressBarDelegate reportprogress, LogFxnDelegate logger):base(image, reportprogress, logger)
        {
            m_logFileName = "BlankFlashLog.txt";
            m_maxAllowedLogFileSize = 10 * 1024; //10 kb
        }

        /// <summary>
        /// Checks if the platform is windows 7
        /// </summary>
        /// <returns></returns>
        private void DoPlatformCheck()
        {
            // Compares the major version against 6. For example, "6.1" and "10.0" pass.
            if (System.Environment.OSVersion.Version.Major < 6)
            {
                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "USB BlankFlashing Only Available on Machines with Windows 7 and above", "USB BlankFlashing Only Available on Machines with Windows 7 and above");
            }
        }

        /// <summary>
        /// Search for the AMz335 network adapter and configure it
        /// </summary>
        private void SetupNetworkAdapter()
        {
            int i = 0;
            // 24 retries of 500 ms each, so after the first lookup the wait lasts about 12
            // seconds.
            int total = 6 * 4;
           
            m_logToForm("Waiting for Network Interface AM335x");
            NetworkInterface niAdapter = PortUtility.FindNetworkAdapter("AM335x USB");
          

           
            while (niAdapter == null && i < total)
            {
                Thread.Sleep(500);         
                niAdapter = PortUtility.FindNetworkAdapter("AM335x USB");
                i++;
            }
            if (niAdapter != null)
            {
                m_logToForm("Found AM335x Network Adapter\r\n");
                // netsh runs only when the adapter lacks the static address, so an adapter that is
                // already set up is used as is.
                if (!IsAdapterConfigured(niAdapter))
                {
                    ConfigureNetworkAdapter(niAdapter);
                   
                }
            }
            else
            {
                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "AM335x Adapter Not Found" + "\n Please check your settings and try again.", "Adapter Not Found" + "\n Please check your settings and try again.");
            }
        }

        /// <summary>
        /// Configures the network adapter using the netsh utility
        /// </summary>
        /// <param name="adapter"></param>
        private void ConfigureNetworkAdapter( NetworkInterface adapter)
        {
            Process netsh = null;
            string dateformat = "M/d/yyyy hh:mm:ss tt";
            try
            {
                String subnet_mask = "255.255.255.0";
                // Double quotes are removed from the adapter name because the name itself is
                // wrapped in quotes in the netsh argument string.
                String arguments = "interface ip set address \"" + adapter.Name.Replace("\"", "") +
                                        "\" static " + m_staticIPAddress + " " + subnet_mask;
                netsh = new Process();
                ProcessStartInfo sinfo = new ProcessStartInfo("netsh", arguments);
                sinfo.RedirectStandardOutput = true;
                sinfo.UseShellExecute = false;
                sinfo.CreateNoWindow = true;
                netsh.StartInfo = sinfo;
                // The process is started but not waited on. The 4 second sleep is what gives the
                // setting time to apply before the check below.
                netsh.Start();
                Thread.Sleep(4000);  //after running the configuration command, sleep to allow the am335x adapter to get registered by the pc

                // The adapter is looked up again by name and checked for the address. If it is
                // gone or lacks the address, the failure is logged and thrown.
                NetworkInterface niAdapter = PortUtility.FindNetworkAdapter("AM335x USB");
                if (!IsAdapterConfigured(niAdapter))
                {
                    if (m_logFile != null)
                    {
                        DateTime t = DateTime.Now;
                        m_logFile.WriteLine("\n[" + t.ToString(dateformat) + "] - " + "AM335x Adapter Configuration Failed" + "\n");
                    }
                   
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "AM335x Adapter Configuration Failed " + 
                                   "due to security settings on your PC" + " \nPlease open " + this.m_InstructionFileName + " and follow the instructions", 
                                   "AM335x Adapter Configuration Failed " +
                                   "due to security settings on your PC" + " \nPlease open " + this.m_InstructionFileName + " and follow the instructions");
                }

                m_logToForm("AM335x Adapter Configuration Completed");
                if (m_logFile != null)
                {
                    DateTime t = DateTime.Now;
                    m_logFile.WriteLine("\n[" + t.ToString(dateformat) + "] - " + "AM335x Adapter Configuration Completed" + "\n");
                }
            }
            finally
            {
                // Disposed whether configuration succeeded or threw.
                if (netsh != null)
                {
                    netsh.Dispose();
                    netsh = null;
                }
            }
        }

        /// <summary>
        /// Verifies if the adapter has the static IP
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        private bool IsAdapterConfigured( NetworkInterface adapter)
        {
            bool ret_val = false;
            // Compares the text form of each unicast address exactly; a null adapter gives false.
            if ( adapter != null)
            {
                foreach(UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if ( m_staticIPAddress == ip.Address.ToString())
                    {
                        ret_val = true;
                        break;
                    }
                }
            }
            return ret_val;
        }

        /// <summary>
        /// Starts the TFTP file transfer.
        /// </summary>
        /// <returns></returns>
        public override Status PerformFlash()
        {
 
            try
            {
                // Both checks run before any server starts, so a failure here leaves nothing for
                // the finally block to stop.
                DoPlatformCheck();
                SetupNetworkAdapter();


                m_DHCPServer = new DHCPServer(m_logToForm, m_logFile);
                m_DHCPServer.StaticIPAddress = m_staticIPAddress;
      
                m_DHCPServer.DHCPServerStart();

                m_TFTPServerClassObj = new TFTPServer(m_staticIPAddress, m_image.Data, m_logToForm, m_logFile);
              
                m_TFTPServerClassObj.StartTFTPServer();

                // Blocks for up to 36 seconds while the TFTP server keeps running to serve the
                // image.
                bool modemFound= FindUSBCDCPort();

                // Stopped before the result is read. The finally block calls StopTFTPServer again
                // and then drops the reference.
                m_TFTPServerClassObj.StopTFTPServer();
                if (!m_TFTPServerClassObj.GetTFTPResult())
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "TFTP Transfer Failed" + "\nPlease restart your device and try again.", "Flashing Failed");
                }

                // Abort is checked after the TFTP result, so a failed transfer is reported as such
                // even when aborting. A found port with no abort returns success.
                if (m_abort)
                {                    
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "", "");
                }
                else if (!modemFound && !m_abort)
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "RAM Downloader Device not detected", "Flashing Failed");
                }
            }
            finally
            {
                // Runs on success and on every exception, so neither server keeps running after
                // PerformFlash returns.
                if (m_TFTPServerClassObj != null)
                {
                    m_TFTPServerClassObj.StopTFTPServer();
                    m_TFTPServerClassObj = null;
                }

                if (m_DHCPServer != null)
                {
                    m_DHCPServer.DHCPServerStop();
                    m_DHCPServer = null;
                }
               
            }
            return Status.FZAPI_BLANK_FLASH_SUCCESSFUL;
        }

        /// <summary>
        /// Function to look for the com port number. Once it's detected its assumed to be
        /// ready for S record transfer and the other platforms will handle that.
        /// </summary>
        /// <returns></returns>
        private bool FindUSBCDCPort()
        {
            String portNum = "";
            bool logwaitmessage = false;

            const int wait4modem_ms = 36000;
           
            const int pollms = 1;
            DateTime begin;

            begin = DateTime.Now;

            m_logToForm("Searching for RAM Downloader Device....\n");
            portNum = PortUtility.GetPortNumOfUSBModem("0CAD", m_pid);

            // Keeps polling until a port is found, 36 seconds pass, the TFTP result turns false,
            // or an abort is requested. A false TFTP result ends the wait early so PerformFlash
            // can report the transfer failure.
            while (((DateTime.Now - begin).TotalMilliseconds < wait4modem_ms) && 
                    (portNum == "") &&
                    m_TFTPServerClassObj.GetTFTPResult() && !m_abort)
            {
              

                Thread.Sleep(pollms);
                // The second message is logged once, after 18 seconds, which is half of the wait.
                if ((DateTime.Now - begin).TotalMilliseconds > (wait4modem_ms / 2) && logwaitmessage == false)
                {
                    m_logToForm("Still Searching for RAM Downloader Device....\n");
                    logwaitmessage = true;
                }
                portNum = PortUtility.GetPortNumOfUSBModem("0CAD", m_pid); //try to find the port number again
            }



            // An abort also returns true; PerformFlash checks m_abort first and throws its
            // empty-message abort exception.
            return portNum != "" || m_abort;
        }
    }
}
