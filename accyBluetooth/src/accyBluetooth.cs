/*
 * Connects to a Bluetooth device over a serial-style RFCOMM service, streams its incoming bytes to
 * a caller-supplied callback on a thread-pool thread, and writes outgoing messages to the same
 * stream. BluetoothConnect opens the link, registers a pairing handler and starts
 * ReadBluetoothData; SendBluetoothMessage writes through the shared Writer field.
 * BTConnectionCleanup is the one teardown path, reached from connect failures, from the reader
 * when the stream ends or fails, or from the caller, and it leaves Client and Writer null. Static
 * helpers pick, discover or probe for devices without a connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Windows.Forms;
using InTheHand.Net.Bluetooth;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using accyUtils;

namespace accyBluetooth
{
    public class AccyBluetooth
    {
       
        public BluetoothClient Client;
        public Stream Writer;
        public Guid SerialPortProfile = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        public string currentMessage = String.Empty;
        /// <summary>
        /// Set by BTConnectionCleanup before the stream is closed, so the reader can tell an
        /// IOException caused by that close from a real read failure.
        /// </summary>
        private volatile bool _closing;
        public byte[] response = null;
        

        BluetoothWin32Authentication authCallBack;

        public void BluetoothConnect(BluetoothAddress btAddr, Action<byte[]> ProcessBluetoothData)
        {

            // A new client is made on every call; a client left by an earlier connect is not
            // disposed here.
            Client = new BluetoothClient();

            try
            {

                // Cleared so a message from an earlier attempt is not read as the result of this
                // one.
                currentMessage = String.Empty;

                // Created before Connect, so the pairing handler is in place while the connect
                // runs; it is disposed in BTConnectionCleanup.
                authCallBack = new BluetoothWin32Authentication(Win32AuthCallbackHandler);
                Client.Connect(btAddr, SerialPortProfile);
                
               // The stream is kept in a local and passed to the reader, so the reader keeps its
               // reference after cleanup sets Writer to null.
               Stream stream = Client.GetStream();

                this.Writer = stream;                
                _closing = false;
                
                ThreadPool.QueueUserWorkItem(o => ReadBluetoothData(stream,ProcessBluetoothData)); // Where the magic happens.
                
            }

            catch (SocketException ex)
            {

                string err = string.Empty;

                // Any code not listed here gets the generic text, but the numeric code is still
                // appended to the message below.
                switch (ex.ErrorCode)
                {
                    case 10048:
                        err = "The device is already in use.";
                        break;
                    case 10049:
                        err = "The device is not available.";
                        break;
                    case 10064:
                        err = "The device is down.";
                        break;
                    case 10013:
                        err = "The device access is denied.";
                        break;
                    case 10060:
                        err = "The device has timed out.";
                        break;

                    default:
                        err = "No error code returned.";
                        break;
                }

                // The message is kept in currentMessage, and the cleanup leaves Client null, which
                // the caller takes as a failed connect.
                currentMessage = err + " " + "(" + ex.ErrorCode + ") -- ";
                BTConnectionCleanup();
            }
            catch (Exception ex)
            {
                // Any other failure keeps only the exception text and takes the same cleanup path.
                currentMessage = ex.Message;
                BTConnectionCleanup();
            }

        }

        /// <summary>
        /// data is never set to null, so the loop only ends through a break: a zero-byte read (end
        /// of stream) or an IOException. Either way it falls through to BTConnectionCleanup, which
        /// also runs if the callback throws.
        /// </summary>
        void ReadBluetoothData(Stream stream, Action<byte[]> ProcessBluetoothDataRef)
        {
            
            byte[] data = new byte[1024];
            int len = 0;

            try
            {
                do
                {

                    try
                    {
                        len = stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            // The 1024-byte buffer is reused by the next Read, so each callback
                            // gets its own array of exactly len bytes; a 37-byte read yields a
                            // 37-byte array.
                            byte[] btData = new byte[len];

                            Array.Copy(data, 0, btData, 0, btData.Length);

                            ProcessBluetoothDataRef(btData);
                        }
                        else
                        {
                            break;
                        }
                    }

                    catch (System.IO.IOException ex)
                    {
                        // When cleanup closed the stream, the exception is expected and is not
                        // logged.
                        if (_closing)
                            break;
                        
                        System.Diagnostics.Debug.WriteLine("Ex:" + ex.Message);
                        

                        break;
                    }

                } while (data != null);
                    
                BTConnectionCleanup();

            }

            catch (Exception)
            {
                BTConnectionCleanup();
            }
        }

        public  void SendBluetoothMessage(byte[] message)
        {

            // Before a connect or after cleanup, Writer is null and the message is dropped without
            // an error.
            if (this.Writer == null) return;

            this.Writer.Write(message, 0, message.Length);
            this.Writer.Flush();
            
        }

       

        /// <summary>
        /// Can run both from the reader thread and from the caller, so it runs under a lock and
        /// every field is null-checked and cleared after it is disposed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public  void BTConnectionCleanup()
        {

            // Set first so that the reader, woken by the disposal below, treats its exception as a
            // normal close.
            _closing = true;

            if (this.Client != null)
            {
                this.Client.Dispose();
                this.Client = null;
            } 

            if (this.authCallBack != null)
            {
                authCallBack.Dispose();
                authCallBack = null;
            }

            if (this.Writer != null)
            {
                this.Writer.Close();
                this.Writer = null;
            }

        }


        public BluetoothAddress BluetoothSelect()
        {
            
            SelectBluetoothDeviceDialog bldialog = new SelectBluetoothDeviceDialog();
            
            DialogResult result = bldialog.ShowDialog();

            // Cancelling or closing the dialog returns null instead of an address.
            if (result != DialogResult.OK)

                
                return null;

            return bldialog.SelectedDevice.DeviceAddress;

        }

        private static void Win32AuthCallbackHandler(object sender,BluetoothWin32AuthenticationEventArgs  e)
        {

           

            // Only numeric comparison is answered; for any other method, and for a No answer,
            // Confirm is left unset.
            if (e.AuthenticationMethod == BluetoothAuthenticationMethod.NumericComparison)
            {

                System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show("The device " + e.Device.DeviceName + " [" + 
                    AccyUtils.MacWithColons(e.Device.DeviceAddress.ToString()) + "]  is wanting to pair." +
                    Environment.NewLine + "Confirm the device is displaying this 6-digit number on the screen: " +
                    e.NumberOrPasskeyAsString.Replace(" ", "") + " and click Yes.",
                    "Bluetooth", 
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                if(result == System.Windows.MessageBoxResult.Yes)
                {
                e.Confirm = true;
                }
            }
        }

        public static List<BluetoothDeviceInfo> DiscoverDevices(bool authenticated,bool remembered,bool unknown,bool discovered_only)
        {

            using BluetoothClient client = new BluetoothClient();

            // Returns at most 255 devices; the four flags pass straight through as filters, and
            // the temporary client is disposed by the using declaration.
            return client.DiscoverDevices(255, authenticated, remembered, unknown, discovered_only ).ToList();

        }

        public static bool BluetoothIsEnabled()
        {


            try
            { 
            
                // The result depends only on whether constructing a client succeeds; any exception
                // yields false.
                BluetoothClient client = new BluetoothClient();

                if (client != null)
                {
                    client.Dispose();
                    return true;
                }
            }

            catch(Exception)
            {
            }

            return false;

        }
        
    }
}
