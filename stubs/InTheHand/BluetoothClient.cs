// Stand-in for the InTheHand (32feet) Bluetooth library, which can't be had here. The "stack" is
// the setting APS_BLUETOOTH_DEVICES: devices separated by ';', each "address,name,port[,paired]"
// (address: 12 hex digits). A device's serial port service is a TCP stream to 127.0.0.1:port,
// where a radio (or its stand-in) listens. Without the setting there is no Bluetooth stack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name, int port, bool paired)
        {
            DeviceAddress = address;
            DeviceName = name;
            Port = port;
            Paired = paired;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public string DeviceName { get; private set; }

        internal int Port { get; private set; }

        internal bool Paired { get; private set; }

        public override bool Equals(object obj)
        {
            BluetoothDeviceInfo other = obj as BluetoothDeviceInfo;
            return other != null && other.DeviceAddress.Equals(DeviceAddress);
        }

        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }
    }

    public class BluetoothClient : IDisposable
    {
        private const string DevicesSetting = "APS_BLUETOOTH_DEVICES";

        // Devices paired while this process runs, beside those the setting marks paired.
        private static readonly HashSet<BluetoothAddress> pairedNow = new HashSet<BluetoothAddress>();

        private readonly List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
        private TcpClient link;

        public BluetoothClient()
        {
            string setting = Environment.GetEnvironmentVariable(DevicesSetting);
            if (setting == null)
            {
                throw new PlatformNotSupportedException("No supported Bluetooth protocol stack found.");
            }
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split(',');
                BluetoothAddress address = BluetoothAddress.Parse(fields[0]);
                bool paired = fields.Length > 3 && fields[3].Trim() == "paired";
                lock (pairedNow)
                {
                    paired |= pairedNow.Contains(address);
                }
                devices.Add(new BluetoothDeviceInfo(address, fields[1].Trim(), int.Parse(fields[2]), paired));
            }
        }

        public bool Connected
        {
            get { return link != null && link.Connected; }
        }

        /// <summary>
        /// Every configured device is in range. A discovery lists, up to maxDevices, all of them
        /// when discoverableOnly is set; otherwise the paired ones when authenticated or remembered
        /// is set and the unpaired ones when unknown is set.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            return devices.Where(d => discoverableOnly || (d.Paired ? authenticated || remembered : unknown))
                          .Take(maxDevices).ToArray();
        }

        /// <summary>
        /// Each device offers one service, its serial port, so the service is not looked up. An
        /// unpaired device is paired first through BluetoothWin32Authentication.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            BluetoothDeviceInfo device = devices.FirstOrDefault(d => d.DeviceAddress.Equals(address));
            if (device == null)
            {
                throw new SocketException((int)SocketError.AddressNotAvailable);
            }
            if (!device.Paired)
            {
                if (!BluetoothWin32Authentication.Authenticate(device))
                {
                    throw new SocketException((int)SocketError.AccessDenied);
                }
                lock (pairedNow)
                {
                    pairedNow.Add(address);
                }
            }
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, device.Port);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            link = tcp;
        }

        public Stream GetStream()
        {
            if (link == null)
            {
                throw new InvalidOperationException("Not connected.");
            }
            return link.GetStream();
        }

        public void Dispose()
        {
            if (link != null)
            {
                link.Dispose();
                link = null;
            }
        }
    }
}
