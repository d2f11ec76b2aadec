// Stand-in for the InTheHand (32feet) Bluetooth library, which can't be had here: a Bluetooth
// device address, 48 bits, written as 12 hex digits.
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong address;

        private BluetoothAddress(ulong address)
        {
            this.address = address;
        }

        /// <summary>
        /// Reads 12 hex digits, with or without colons between the bytes.
        /// </summary>
        internal static BluetoothAddress Parse(string text)
        {
            string digits = text.Trim().Replace(":", "");
            if (digits.Length != 12)
            {
                throw new System.FormatException("A Bluetooth address has 12 hex digits: " + text);
            }
            return new BluetoothAddress(ulong.Parse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return address.ToString("X12", CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && other.address == address;
        }

        public override int GetHashCode()
        {
            return address.GetHashCode();
        }
    }
}
