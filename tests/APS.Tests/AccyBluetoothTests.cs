/*
 * Drives AccyBluetooth against StandInRadio, a local TCP listener. The Bluetooth layer finds
 * devices in the APS_BLUETOOTH_DEVICES environment variable, as entries of address, name, port and
 * an optional paired flag joined by semicolons. Each test writes the setting, lists devices with
 * DiscoverDevices, then connects and exchanges bytes or checks failure messages. Received bytes
 * come back through the callback given to BluetoothConnect, which the tests poll with WaitUntil.
 * Dispose clears the setting after each test so no listing reaches the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using accyBluetooth;
using BluetoothRadioStandIn;
using InTheHand.Net.Sockets;
using Xunit;

namespace APS.Tests
{
    // The Bluetooth stand-in reads its devices from a process-wide environment variable; test
    // classes that set it share this collection so that they do not run at the same time.
    [Collection("Bluetooth setting")]
    public class AccyBluetoothTests : IDisposable
    {
        private const string Setting = "APS_BLUETOOTH_DEVICES";
        /// <summary>
        /// Shared limit for WaitUntil and the radio's WaitFor, so a missed step fails after 5
        /// seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// xUnit disposes each test's instance after it runs; a null value removes the variable,
        /// which BluetoothIsDisabledWithoutAStack shows reads as no stack at all.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Setting, null);
        }

        /// <summary>
        /// Checks the condition first, so it returns true at once if it already holds; otherwise it
        /// rechecks every 10 ms and returns false once more than Timeout has passed.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > Timeout) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        [Fact]
        public void ConnectPassesTheRadioBytesOnInOrderSendsToTheRadioAndCleansUpWhenTheRadioCloses()
        {
            using (StandInRadio radio = new StandInRadio())
            {
                Environment.SetEnvironmentVariable(Setting, "00A1B2C3D4E5,APX Radio," + radio.Port + ",paired");
                List<BluetoothDeviceInfo> devices = AccyBluetooth.DiscoverDevices(true, true, false, false);

                List<byte> got = new List<byte>();
                AccyBluetooth bt = new AccyBluetooth();
                // The callback gets each chunk the link delivers; got is locked because the test
                // thread reads it while the callback may still be adding.
                bt.BluetoothConnect(devices[0].DeviceAddress, data => { lock (got) got.AddRange(data); });
                Assert.True(bt.Client != null && bt.Client.Connected);
                Assert.True(radio.WaitFor(0, Timeout));

                radio.Send(new byte[] { 0x41, 0x54, 0x0D });
                radio.Send(new byte[] { 0x0A, 0x4F, 0x4B });
                // The two sends may arrive as one chunk or several, so the wait is on the total
                // count and the next line checks that order held across both.
                Assert.True(WaitUntil(() => { lock (got) return got.Count >= 6; }));
                Assert.Equal(new byte[] { 0x41, 0x54, 0x0D, 0x0A, 0x4F, 0x4B }, got.ToArray());

                byte[] request = { 0x00, 0x0B, 0x01, 0x08, 0xB4, 0x00 };
                bt.SendBluetoothMessage(request);
                Assert.True(radio.WaitFor(request.Length, Timeout));
                Assert.Equal(request, radio.Received);

                // Closing the radio's end must make AccyBluetooth drop both Writer and Client; the
                // later send must not throw, and the unchanged Received shows it went nowhere.
                radio.CloseLink();
                Assert.True(WaitUntil(() => bt.Writer == null && bt.Client == null));
                bt.SendBluetoothMessage(new byte[] { 1, 2, 3 });
                Assert.Equal(request, radio.Received);
            }
        }

        [Fact]
        public void ConnectToARadioThatIsNotThereLeavesTheClientUnconnected()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves
            // nothing listening there, so a connect to it fails.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int freePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Both devices are listed for discovery, then the setting is cut back to the first, so
            // the second address is known to the caller but no longer to the Bluetooth layer.
            Environment.SetEnvironmentVariable(Setting, "00A1B2C3D4E5,APX Radio," + freePort + ",paired;0A1B2C3D4E5F,Gone Radio," + freePort + ",paired");
            List<BluetoothDeviceInfo> devices = AccyBluetooth.DiscoverDevices(true, true, false, false);
            Environment.SetEnvironmentVariable(Setting, "00A1B2C3D4E5,APX Radio," + freePort + ",paired");

            AccyBluetooth bt = new AccyBluetooth();
            bt.BluetoothConnect(devices[0].DeviceAddress, data => { });
            Assert.Null(bt.Client);
            Assert.Null(bt.Writer);
            // A refused connection leaves Client and Writer null and puts a message starting with
            // this text into currentMessage.
            Assert.StartsWith("No error code returned. (", bt.currentMessage);

            bt.BluetoothConnect(devices[1].DeviceAddress, data => { });
            Assert.Null(bt.Client);
            // The message carries the platform's code: 10049 on Windows, where the text is "The device
            // is not available.".
            Assert.EndsWith(" (" + new SocketException((int)SocketError.AddressNotAvailable).ErrorCode + ") -- ", bt.currentMessage);
        }

        [Fact]
        public void DiscoverDevicesListsThePairedOrTheDiscoveredConfiguredDevices()
        {
            // Radio Two has no paired flag, so only a listing that includes discovered devices
            // shows it.
            Environment.SetEnvironmentVariable(Setting, "00A1B2C3D4E5,Radio One,40001,paired;0A1B2C3D4E5F,Radio Two,40002");

            List<BluetoothDeviceInfo> paired = AccyBluetooth.DiscoverDevices(true, true, false, false);
            List<BluetoothDeviceInfo> discovered = AccyBluetooth.DiscoverDevices(false, false, false, true);

            Assert.Equal(new[] { "Radio One" }, paired.Select(d => d.DeviceName));
            Assert.Equal("00A1B2C3D4E5", paired[0].DeviceAddress.ToString());
            Assert.Equal(new[] { "Radio One", "Radio Two" }, discovered.Select(d => d.DeviceName));
            Assert.Contains(discovered[0], paired);
            Assert.DoesNotContain(discovered[1], paired);
        }

        [Fact]
        public void BluetoothIsDisabledWithoutAStack()
        {
            // With the variable removed there is no stack: BluetoothIsEnabled is false and
            // DiscoverDevices throws rather than returning an empty list.
            Environment.SetEnvironmentVariable(Setting, null);
            Assert.False(AccyBluetooth.BluetoothIsEnabled());
            Exception e = Assert.ThrowsAny<Exception>(() => AccyBluetooth.DiscoverDevices(true, true, false, false));
            Assert.Contains("No supported Bluetooth protocol stack found", e.Message);

            Environment.SetEnvironmentVariable(Setting, "");
            Assert.True(AccyBluetooth.BluetoothIsEnabled());
            Assert.Empty(AccyBluetooth.DiscoverDevices(true, true, false, false));
        }
    }
}
