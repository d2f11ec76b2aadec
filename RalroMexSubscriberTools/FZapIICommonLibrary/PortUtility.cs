using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// Finds radios attached to the PC: their network adapter's addresses, or their USB modem port.
    /// </summary>
    public static class PortUtility
    {
        /// <summary>
        /// IPv4 addresses of the first network adapter whose description contains adapterDescription;
        /// an empty list when there is none.
        /// </summary>
        public static List<string> FindDeviceIPAddresses(string adapterDescription)
        {
            List<string> addresses = new List<string>();
            NetworkInterface adapter = FindNetworkAdapter(adapterDescription);
            if (adapter != null)
            {
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        addresses.Add(ip.Address.ToString());
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// Finds the network adapter whose description contains description (the am335x one: "AM335x USB")
        /// </summary>
        /// <returns></returns>
        public static NetworkInterface FindNetworkAdapter(string description)
        {
                   
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface niadapter = null;
            if (networkInterfaces != null)
            {
                foreach (NetworkInterface ni in networkInterfaces)
                {
                    // The first adapter whose description contains description is used.
                    if (ni.Description.Contains(description))
                    {
                        niadapter = ni;
                        break;
                    }
                }
            }

            return niadapter;         
        }

        /// <summary>
        /// Function to search the available ports and detect the am335 uart-modem. Prefixed
        /// USB 0CAD 1050  from the AM335x_transfer.ini
       /// </summary>
        /// <param name="vid_in"></param>
        /// <param name="pid_in"></param>
        /// <returns></returns>
        public static String GetPortNumOfUSBModem(string vid_in, params string[] pid_in)
        {
            string uartPortNum = "";

            using (ManagementObjectSearcher search_win32_SerialPort = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {

                foreach (ManagementObject mObj in search_win32_SerialPort.Get())
                {

                    string pnpid = (string)mObj["PNPDeviceID"];

                    foreach (string currpid in pid_in)
                    {
                        // Both VID_ and PID_ are matched as substrings of PNPDeviceID. The first
                        // matching port wins.
                        if (pnpid.Contains("PID_" + currpid) && pnpid.Contains("VID_" + vid_in))
                        {
                            uartPortNum = (string)mObj["DeviceID"];
                            break;
                        }
                    }

                    if (uartPortNum != "")
                    {
                        break;
                    }
                }
            }
            return uartPortNum;
        }
    }
}
