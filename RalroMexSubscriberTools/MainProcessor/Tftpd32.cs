/*
 * Launches the external tftpd32.exe as a hidden child process after rewriting selected keys in
 * tftpd32.ini, both taken from the directory that was current when the object was created.
 * StartTftpd32App first deletes an old TFTPLOG.txt of 4 KB or more, then patches the ini file,
 * then starts the process. KillTftpd32App ends and releases it, so it must follow a successful
 * start.
 */
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using System;
using System.Diagnostics;
using System.IO;

namespace RalroMex.SubscriberTools.MainProcessor
{
    internal class Tftpd32
    {
        private string m_configFilePath = null;
        private string m_localIP = null;
        private string m_bootFileName = null;
        private Process m_Tftpd32ServerApp = new Process();
        private bool isLoggingEnabled;
        /// <summary>
        /// Captured once when the object is created; later changes of the working directory do not
        /// move the ini file or the executable.
        /// </summary>
        private string dirToUse = Directory.GetCurrentDirectory();

        public Tftpd32(string IPAddr, string bootFileName, string configFilePath, bool LoggingEnabled)
        {
            m_localIP = IPAddr;
            m_bootFileName = bootFileName;
            m_configFilePath = configFilePath;
            isLoggingEnabled = LoggingEnabled;
        }

        private void UpdateTftpd32ConfigFile()
        {
            // Replaces the path given to the constructor, so the file edited is always tftpd32.ini
            // in dirToUse; ReadAllLines throws if it is missing, and that exception leaves
            // StartTftpd32App.
            m_configFilePath = dirToUse + "\\tftpd32.ini";

            string[] lines = File.ReadAllLines(m_configFilePath);
            string line = "";
            int count = -1;
            // Keys are matched by substring and the first matching branch wins, which is why the
            // LocalIP branch excludes lines containing "DHCP LocalIP". Keys absent from the file
            // are not added, and all other lines are written back unchanged.
            foreach (string existingLine in lines)
            {
                count += 1;

                if (existingLine.Contains("BaseDirectory"))
                {
                    line = "BaseDirectory=" + dirToUse;
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("BootFile"))
                {
                    line = "BootFile=" + m_bootFileName;
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("Hide"))
                {
                    line = "Hide=1";
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("LocalIP") && !existingLine.Contains("DHCP LocalIP"))
                {
                    line = "LocalIP=" + m_localIP;
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("DHCP LocalIP"))
                {
                    line = "DHCP LocalIP=" + m_localIP;
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("TftpLogFile="))
                {
                    // Leaves the log file setting empty.
                    line = "TftpLogFile=";
                    lines[count] = line;
                    line = "";
                }
                else if (existingLine.Contains("ShowProgressBar="))
                {
                    line = "ShowProgressBar=0";
                    lines[count] = line;
                    line = "";
                }
            }

            File.WriteAllLines(m_configFilePath, lines);
        }

        public void StartTftpd32App()
        {
            try
            {
                try
                {
                    // The existence test uses dirToUse, while FileInfo resolves the bare name
                    // against the current directory at call time. Any error here is ignored, so a
                    // log that cannot be read or deleted does not stop startup.
                    if (File.Exists(dirToUse + "\\TFTPLOG.txt"))
                    {
                        FileInfo oldLog = new FileInfo("TFTPLOG.txt");
                        if (oldLog.Length >= (4 * 1024))
                        {
                            oldLog.Delete();
                        }
                    }
                }
                catch (Exception)
                {
                }
                UpdateTftpd32ConfigFile();

                m_Tftpd32ServerApp.StartInfo.FileName = dirToUse + "\\tftpd32.exe";

                // Redirecting the streams requires UseShellExecute to be false, as set below.
                m_Tftpd32ServerApp.StartInfo.RedirectStandardOutput = true;
                m_Tftpd32ServerApp.StartInfo.RedirectStandardInput = true;
                m_Tftpd32ServerApp.StartInfo.RedirectStandardError = true;
                m_Tftpd32ServerApp.StartInfo.CreateNoWindow = true;
                m_Tftpd32ServerApp.StartInfo.UseShellExecute = false;
                m_Tftpd32ServerApp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                m_Tftpd32ServerApp.Start();
            }
            catch (FZapExceptionClass flashingAppException)
            {
                throw flashingAppException;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// WaitForExit makes sure the process has ended before Dispose releases its handle. Kill
        /// throws if the process was never started; a process that has already exited is left as is.
        /// </summary>
        public void KillTftpd32App()
        {
            m_Tftpd32ServerApp.Kill();
            m_Tftpd32ServerApp.WaitForExit();
            m_Tftpd32ServerApp.Dispose();
        }
    }
}
