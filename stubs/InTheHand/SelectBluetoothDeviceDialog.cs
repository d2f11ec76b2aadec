// Stand-in for the InTheHand (32feet) Bluetooth library, which can't be had here: a dialog that
// lists the devices of the Bluetooth stand-in (BluetoothClient) and lets the user pick one.
using System;
using System.Windows.Forms;
using InTheHand.Net.Sockets;

namespace InTheHand.Windows.Forms
{
    public class SelectBluetoothDeviceDialog : Form
    {
        private readonly ListBox deviceList = new ListBox();

        public SelectBluetoothDeviceDialog()
        {
            Text = "Select Bluetooth Device";
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Enabled = false };
            deviceList.Dock = DockStyle.Fill;
            deviceList.DisplayMember = "DeviceName";
            deviceList.SelectedIndexChanged += (s, e) => ok.Enabled = deviceList.SelectedItem != null;
            Controls.Add(deviceList);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public BluetoothDeviceInfo SelectedDevice
        {
            get { return deviceList.SelectedItem as BluetoothDeviceInfo; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            using (BluetoothClient client = new BluetoothClient())
            {
                deviceList.Items.AddRange(client.DiscoverDevices(255, true, true, true, false));
            }
        }
    }
}
