/*
 * Finds the network address of an attached radio and opens or closes a TCP link to it. A platform
 * is mapped to a fixed network-adapter description, `PortUtility.FindDeviceIPAddresses` is asked
 * for addresses matching that description, and the first one returned is used. When no address
 * turns up, the caller gets no connection rather than an exception from here.
 */
using System.Collections.Generic;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    internal class TcpConnectionService
    {
        /// <summary>
        /// Adapter descriptions passed to the address lookup; the three APX platforms share the
        /// first one.
        /// </summary>
        private string m_apxNetAdapterDescription = "APX";
        private string m_denaliNetAdapterDescription = "LRX";
        private string m_vertexNetAdapterDescription = "VX Series";
        private string m_atsNetAdapterDescription = "ATS Series";

        /// <summary>
        /// Returns an already opened connection, or null when `GetIpAddress` yields an empty
        /// string, so callers must test for null before use.
        /// </summary>
        public TcpIpConnection GetTcpDataConnect(Platform selectedPlatform, int port)
        {
            TcpIpConnection dataConnect = null;

            string ipAddress = GetIpAddress(selectedPlatform);

            if (string.IsNullOrEmpty(ipAddress) == false)
            {
                dataConnect = new TcpIpConnection(ipAddress, port);
                dataConnect.Open();
            }

            return dataConnect;
        }

        /// <summary>
        /// Returns "" when the platform has no description or the lookup finds nothing; when
        /// several addresses match, the first in the list wins.
        /// </summary>
        public string GetIpAddress(Platform selectedPlatform)
        {
            string ipaddress = "";

            string desc = GetDeviceDescriptionForPlatform(selectedPlatform);
            List<string> ipAddresses = new List<string>();

            if (string.IsNullOrEmpty(desc) == false)
            {
                // Skipped for an empty description, so the count check below sees the empty list
                // and "" is returned.
                ipAddresses = PortUtility.FindDeviceIPAddresses(desc);
            }

            if (ipAddresses.Count > 0)
            {
                ipaddress = ipAddresses[0];
            }

            return ipaddress;
        }

        private string GetDeviceDescriptionForPlatform(Platform selectedPlatform)
        {
            string desc = "";

            switch(selectedPlatform)
            {
                case Platform.APX:
                case Platform.APX_Freon:
                case Platform.APX_Omap:
                    desc = m_apxNetAdapterDescription;
                    break;

                case Platform.ATS_Freon:
                    desc = m_atsNetAdapterDescription;
                    break;

                case Platform.Denali_Freon:
                    desc = m_denaliNetAdapterDescription;
                    break;

                case Platform.Vertex:
                    desc = m_vertexNetAdapterDescription;
                    break;
                // `DISC_AM335` and any platform not listed get "", which makes `GetIpAddress`
                // return "" and `GetTcpDataConnect` return null.
                case Platform.DISC_AM335:
                default:
                    desc = "";
                    break;
            }

            return desc;
        }

        /// <summary>
        /// Takes the general `IConnection`; anything that is not a `TcpIpConnection`, null
        /// included, is ignored.
        /// </summary>
        public void CloseTcpDataConnection(IConnection dataConnect)
        {
            TcpIpConnection tcpConnection = dataConnect as TcpIpConnection;

            if (tcpConnection != null)
            {
                tcpConnection.Close();
            }
        }
    }
}
