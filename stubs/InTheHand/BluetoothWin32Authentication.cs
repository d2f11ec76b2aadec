// Stand-in for the InTheHand (32feet) Bluetooth library, which can't be had here: pairing. While
// a BluetoothWin32Authentication is alive its handler is asked to confirm each pairing, which
// BluetoothClient.Connect starts for an unpaired device; the pairing succeeds when a handler
// sets Confirm.
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public enum BluetoothAuthenticationMethod
    {
        NumericComparison
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        internal BluetoothWin32AuthenticationEventArgs(BluetoothDeviceInfo device, BluetoothAuthenticationMethod method, string number)
        {
            Device = device;
            AuthenticationMethod = method;
            NumberOrPasskeyAsString = number;
        }

        public BluetoothDeviceInfo Device { get; private set; }

        public BluetoothAuthenticationMethod AuthenticationMethod { get; private set; }

        public string NumberOrPasskeyAsString { get; private set; }

        public bool Confirm { get; set; }
    }

    public class BluetoothWin32Authentication : IDisposable
    {
        private static readonly List<BluetoothWin32Authentication> active = new List<BluetoothWin32Authentication>();
        private static readonly Random random = new Random();

        private readonly EventHandler<BluetoothWin32AuthenticationEventArgs> handler;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            this.handler = handler;
            lock (active)
            {
                active.Add(this);
            }
        }

        /// <summary>
        /// Numeric comparison with a new 6-digit number, shown as "123 456".
        /// </summary>
        internal static bool Authenticate(BluetoothDeviceInfo device)
        {
            BluetoothWin32Authentication[] current;
            int number;
            lock (active)
            {
                current = active.ToArray();
                number = random.Next(1000000);
            }
            BluetoothWin32AuthenticationEventArgs e = new BluetoothWin32AuthenticationEventArgs(
                device, BluetoothAuthenticationMethod.NumericComparison, number.ToString("000 000"));
            foreach (BluetoothWin32Authentication auth in current)
            {
                auth.handler(auth, e);
            }
            return e.Confirm;
        }

        public void Dispose()
        {
            lock (active)
            {
                active.Remove(this);
            }
        }
    }
}
