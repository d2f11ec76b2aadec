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
        /// IPv4 addresses of every network adapter whose description contains adapterDescription;
        /// an empty list when there is none.
        /// </summary>
        public static List<string> FindDeviceIPAddresses(string adapterDescription)
        {
            List<string> addresses = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.Description.Contains(adapterDescription))
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            addresses.Add(ip.Address.ToString());
                        }
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// The port name (COMx) of the first serial port whose PNP device ID holds VID_vid and
        /// PID_pid; "" when there is none.
        /// </summary>
        public static string GetPortNumOfUSBModem(string vid, string pid)
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject mObj in search.Get())
                {
                    string pnpid = (string)mObj["PNPDeviceID"];
                    if (pnpid.Contains("PID_" + pid) && pnpid.Contains("VID_" + vid))
                    {
                        return (string)mObj["DeviceID"];
                    }
                }
            }
            return "";
        }
    }
}
