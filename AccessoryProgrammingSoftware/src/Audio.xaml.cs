/*
 * Runs a WPF control that reaches an accessory either over a serial port or over Bluetooth through
 * a radio. It reads firmware and status details, sets or reads the accessory's audio profile,
 * uploads a custom profile file and erases the custom profile area. Replies arrive on event
 * threads: serial bytes pass through ReadUSBData, which cuts them into whole frames, and
 * ProcessUSBData, which checks each CRC and stores the frame in deviceInfo. Bluetooth data goes to
 * ProcessBluetoothData, which steps a handshake state machine and, once in COMM, stores matching
 * replies in deviceInfo. Every request sets deviceInfo to null, sends, then sleeps in short steps
 * until deviceInfo is set or a retry count runs out, so deviceInfo is the mailbox both sides
 * share. Bluetooth requests go through the XNL layer, which queues bytes in
 * xnl_device.device.hw_tx_buffer; the code empties that list under a lock after each hand-off and
 * sends every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using accyUtils;
using rs232;
using XnlXcmpDevice;
using apsUtils;
using InTheHand.Net.Sockets;
using System.Windows.Threading;
using System.ComponentModel;

namespace Accessory.Programming.Software
{
	/// <summary>
	/// Interaction logic for Audio.xaml
	/// </summary>
	public partial class Audio : UserControl, INotifyPropertyChanged
	{
		#region Global Variables...

		// Global bluetooth object for the instance of the user control...
		accyBluetooth.AccyBluetooth accyBluetooth = new accyBluetooth.AccyBluetooth();
		
		/// <summary>
		/// Becomes true only in EnableAccess, after an ACK on the Bluetooth path; the serial path
		/// never sets it, so each serial operation asks for access again. Disconnect, Cleanup and
		/// the finally blocks of upload and erase reset it to false.
		/// </summary>
		private bool accessGranted;
        /// <summary>
        /// Reply mailbox written by the receive handlers on their event threads and read by the
        /// button handlers, which set it to null before each send and poll it until it is non-null.
        /// On the serial path it holds a whole rebuilt frame, header through CRC; on Bluetooth, the
        /// whole message that matched currentMessage.
        /// </summary>
        private byte[] deviceInfo;
		/// <summary>
		/// Open serial link, or null when there is none; the serial branches of set, get, upload
		/// and erase refuse to send while it is null.
		/// </summary>
		private rs232Device rs232Device;
        private List<BluetoothDeviceInfo> btDeviceList = new List<BluetoothDeviceInfo>();
        /// <summary>
        /// One entry per accessory found by RequestInfoFromRadio, which clears the list first; its
        /// "Product" values fill the accessory combo box and are used to map a chosen product back
        /// to an XNL address.
        /// </summary>
        private List<AccyUtils.AccessoryInfo> accessoryInfoList = new List<AccyUtils.AccessoryInfo>();
        /// <summary>
        /// Holds the single radio entry built by RequestInfoFromRadio; DisplayInfo shows only its
        /// first element.
        /// </summary>
        private List<AccyUtils.RadioInfo> radioInfoList = new List<AccyUtils.RadioInfo>();
        /// <summary>
        /// XNL address of the accessory picked in the combo box, set in
        /// selectAccyCbo_SelectionChanged; every Bluetooth profile request and the access request
        /// are sent to it.
        /// </summary>
        private ushort xnlAddress;
        /// <summary>
        /// Chooses the transport in every handler: TYPE_RS232 takes the serial branch and any other
        /// value takes the Bluetooth branch.
        /// </summary>
        private AccyUtils.ConnectionType connectionType;
        /// <summary>
        /// Source of the serial port name and of the product ID used to look up Main.configInfo
        /// when connecting.
        /// </summary>
        DeviceNode usbNode;
        /// <summary>
        /// Supplies the Bluetooth address passed to BluetoothConnect.
        /// </summary>
        GroupNode btNode;
        /// <summary>
        /// Path of the custom profile file chosen in the browse dialog; upload checks it with
        /// File.Exists before anything is sent.
        /// </summary>
        string audioProfileName;

        /// <summary>
        /// Current step of the Bluetooth handshake run by ProcessBluetoothData; connect resets it
        /// to CKPD and then waits for it to reach COMM.
        /// </summary>
        private AccyUtils.Bluetooth.States accyState = AccyUtils.Bluetooth.States.CKPD;
        /// <summary>
        /// Hex text that a Bluetooth reply must contain to be kept, compared against
        /// ByteArrayToHexString of the reply; each request sets it before sending. Example:
        /// accessory version queries use "800F", and a status query for key 5 uses "800E0005".
        /// </summary>
        private string currentMessage = string.Empty;
        /// <summary>
        /// During the handshake and RequestInfoFromRadio, "APX" sends XNL bytes as they are and
        /// starts XCMP directly, while any other value wraps them with NiblerEncode and first
        /// switches the radio with AT_NIBBLER_0. "Belize" also makes received data pass through
        /// NiblerDecode.
        /// </summary>
        private string radioType = "APX";
        /// <summary>
        /// The bytes of a serial reply that has not fully arrived; the next DataReceived event
        /// completes it.
        /// </summary>
        private byte[] usbRxPending = new byte[0];

        /// <summary>
        /// Raised through OnPropertyChanged by each of the four property setters.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Status bar text block supplied by the host; UpdateStatusBar writes to it on every status
        /// change, so it must be assigned before any connect or button handler runs.
        /// </summary>
        public TextBlock sbControl;
        /// <summary>
        /// XNL/XCMP parser fed with Bluetooth data during authentication; connect calls
        /// xnl_init_component on it before each handshake.
        /// </summary>
        private xnl_device xnl_component = new xnl_device(false);
        #endregion

		#region Properties...

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, so listeners are
        /// told each time.
        /// </summary>
        public AccyUtils.ConnectionType ConnectionType
        {
            get { return connectionType; }
            set
            {
                connectionType = value;
                OnPropertyChanged("ConnectionType");
            }
        }
		
		/// <summary>
		/// Stores the serial node that connect reads the port name and product ID from, then
		/// notifies.
		/// </summary>
		public DeviceNode UsbNode                                            
		{                                                                   
			get { return usbNode; }                                         
			set                                                             
			{                                                               
				usbNode = value;                                            
				OnPropertyChanged("UsbNode");                               
			}                                                               
		}                                                                   
		
		/// <summary>
		/// Stores the node that connect reads btNode.BtAddress from, then notifies.
		/// </summary>
		public GroupNode BtNode                                             
		{                                                                   
			get { return btNode; }                                          
			set                                                             
			{                                                               
				btNode = value;                                             
				OnPropertyChanged("BtNode");                                
			}                                                               
		}                                                                   
		
		/// <summary>
		/// Set by browseBtn_Click after a file is picked; the notification lets listeners see the
		/// new path.
		/// </summary>
		public string AudioProfileName                                      
		{                                                                   
			get { return audioProfileName; }                                
			set                                                             
			{                                                               
				audioProfileName = value;                                   
				OnPropertyChanged("AudioProfileName");                      
			}                                                               
		}            
		
		/// <summary>
		/// Copies the event to a local first, so a listener removed on another thread between the
		/// null check and the call cannot cause a NullReferenceException.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			try
			{
				PropertyChangedEventHandler handler = PropertyChanged;
				if (handler != null)
				{
					handler(this, new PropertyChangedEventArgs(propertyName));
				}
			}
			catch (Exception ex)
			{
                // An exception thrown by a listener ends here as an error box instead of reaching
                // the setter's caller.
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}		    
		
		#endregion
		
		#region Constructor...
		
		/// <summary>
		/// Builds the XAML tree first, since DisableConfigItems touches its controls; the
		/// configuration controls stay off until a connection succeeds.
		/// </summary>
		public Audio()
		{
			InitializeComponent();
			
			// Disable config items since there are no accessory attached yet...
			DisableConfigItems();
		}
		
		#endregion
		
		#region Methods...
	
		/// <summary>
		/// Releases both links in one call. Afterwards accyBluetooth is null, so this suits only a
		/// control that is being discarded, as any later Bluetooth call through this instance would
		/// throw.
		/// </summary>
		public void Cleanup()
		{
			// Check if the RS232 device is connected...
			if (rs232Device != null && rs232Device.isDeviceConnected())
			{
				// Remove the data events for the RS232 device...
				rs232Device.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);

                // USB - Disconnect from the device...
                AccyUtils.DisconnectRS232(ref rs232Device);
			}

			// Reset USB device...
			rs232Device = null;

			// Bluetooth - Disconnect from the device...
			accyBluetooth.BTConnectionCleanup();

			// Reset bluetooth object...
			accyBluetooth = null;

			// Reset access granted
			accessGranted = false;
		}
		
		/// <summary>
		/// Serial DataReceived handler, running on the port's event thread. It joins the bytes kept
		/// from the previous event with those now waiting, finds where the last complete frame
		/// ends, keeps the remainder in usbRxPending and hands the complete part to ProcessUSBData.
		/// Example: a frame whose size bytes read 00 04 is 14 bytes; if only 12 have arrived, all
		/// 12 stay in usbRxPending, an empty array is processed, and the next event completes the
		/// frame.
		/// </summary>
		private void ReadUSBData(object sender, EventArgs ea)
		{
            try
            {
                // A frame split across DataReceived events is parsed once all its bytes are in:
                // the bytes from its F8 00 on carry over to the next event.
                int length = 0;
                // Stays null when no bytes are waiting, in which case nothing is parsed and
                // usbRxPending is left as it was.
                byte[] message = null;

                // Check how many bytes are received...
                if ((length = ((System.IO.Ports.SerialPort)sender).BytesToRead) > 0)
                {
                    // Create message with the exact size, after the bytes kept from the last event...
                    message = new byte[usbRxPending.Length + length];
                    // Leftover bytes go first, so a frame begun in an earlier event lies
                    // contiguous with its tail.
                    Array.Copy(usbRxPending, message, usbRxPending.Length);

                    // Read the exact bytes...
                    ((System.IO.Ports.SerialPort)sender).Read(message, usbRxPending.Length, length);

                    // A frame is 10 + size bytes, size at [6..7] of its header...
                    int complete = 0;
                    // Walks frame by frame: stray bytes are stepped over one at a time, and a
                    // frame is passed over whole only when all 10 + size of its bytes are present.
                    // The loop ends either at the end of the data or at the first incomplete
                    // frame.
                    while (complete < message.Length)
                    {
                        // A byte is a frame start only if it is F8 and the next byte, when there
                        // is one, is 00; an F8 as the very last byte counts as a possible start
                        // and is kept, since its 00 may come next. The following test first makes
                        // sure bytes 6 and 7 exist before reading the big-endian size from them;
                        // for size 0x0104 a frame needs 10 + 260 = 270 bytes.
                        if ((message[complete] != 0xF8) || ((complete + 1 < message.Length) && (message[complete + 1] != 0x00)))
                            complete++;
                        else if ((complete + 8 > message.Length) || (complete + 10 + ((message[complete + 6] << 8) | message[complete + 7]) > message.Length))
                            break;
                        else
                            complete += 10 + ((message[complete + 6] << 8) | message[complete + 7]);
                    }
                    // Everything from the first incomplete frame onward, or nothing, is carried to
                    // the next event; stray bytes before it stay in the processed part, where
                    // ProcessUSBData skips them.
                    usbRxPending = new byte[message.Length - complete];
                    Array.Copy(message, complete, usbRxPending, 0, usbRxPending.Length);
                    // Cuts the array down to the complete frames. The result may be empty, which
                    // ProcessUSBData accepts because its loop does not run for length 0.
                    Array.Resize(ref message, complete);

                    // Make sure the message is not empty...
                    if (message != null)
                    {
                        ProcessUSBData(message);
                        message = null;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}
		
		/// <summary>
		/// Scans a block of complete frames with the AccyUtils buffer readers, which advance index
		/// and shrink length through their ref arguments, as the length &gt; 0 loop relies on. Only
		/// command 0xF800 is decoded, rebuilt into rmessage (cmd at 0, ver 2, err 3, cont 4-5, size
		/// 6-7, payload from 8, CRC at 8 + size) and checked against its CRC. A good frame with an
		/// ACK or NACK code becomes deviceInfo, the listed error codes clear it, and any other code
		/// leaves it as it was.
		/// </summary>
		private void ProcessUSBData(byte[] message)
		{
            try
            {
                // Parse received data from USB...
                byte id = 0;
                byte ver = 0;
                byte err = 0;
                ushort cmd = 0;
                ushort cont = 0;
                ushort size = 0;
                ushort crc = 0xFFFF;
                ushort crcRes = 0;

                int index = 0;
                int length = message.Length;

                // Runs until every byte is consumed; each pass either decodes one frame, passes
                // over a two-byte command that is not 0xF800, or drops one byte.
                while (length > 0)
                {
                    // Peeks without consuming, so a byte that starts no frame is dropped by the
                    // single read at the bottom of the loop.
                    if (AccyUtils.buffer_peek_u8(message, ref index, ref length, ref id) == 0)
                    {
                        if ((id == 0xF8) || (id == 0xFB))
                        {
                            // For an FB start byte the command read includes FB itself, so it can
                            // never equal 0xF800, and those two bytes are simply passed over.
                            AccyUtils.buffer_read_u16(message, ref index, ref length, ref cmd);
                            if (cmd == 0xF800)
                            {
                                AccyUtils.buffer_read_u8(message, ref index, ref length, ref ver);
                                AccyUtils.buffer_read_u8(message, ref index, ref length, ref err);
                                AccyUtils.buffer_read_u16(message, ref index, ref length, ref cont);
                                AccyUtils.buffer_read_u16(message, ref index, ref length, ref size);

                                // The frame is rebuilt into its own array of 10 + size bytes, so
                                // the CRC runs over one contiguous span and deviceInfo gets a copy
                                // apart from the read buffer. Example: size 3 gives a 13-byte
                                // array with the CRC in bytes 11 and 12.
                                byte[] rmessage = new byte[10 + size];
                                AccyUtils.writeUInt16(rmessage, 0, cmd);
                                AccyUtils.writeByte(rmessage, 2, ver);
                                AccyUtils.writeByte(rmessage, 3, err);
                                AccyUtils.writeUInt16(rmessage, 4, cont);
                                AccyUtils.writeUInt16(rmessage, 6, size);

                                for (int i = 0; i < size; i++)
                                {
                                    AccyUtils.buffer_read_u8(message, ref index, ref length, ref id);
                                    AccyUtils.writeByte(rmessage, i + 8, id);
                                }

                                AccyUtils.buffer_read_u16(message, ref index, ref length, ref crcRes);
                                AccyUtils.writeUInt16(rmessage, size + 8, crcRes);

                                // The CRC covers the first 8 + size bytes, header and payload,
                                // seeded with 0xFFFF; a mismatch drops the frame without touching
                                // deviceInfo.
                                crc = AccyUtils.CalculateCRC(rmessage, size + 8, 0xFFFF);
                                if (crc == crcRes)
                                {
                                    // ACK and NACK replies both count as an answer; callers tell
                                    // them apart by reading the bytes of deviceInfo.
                                    switch (err)
                                    {
                                        case (byte)AccyUtils.TestCommands.AccsMode.NACK:
                                        case (byte)AccyUtils.TestCommands.AccsMode.ACK:
                                            deviceInfo = new byte[rmessage.Length];
                                            Array.Copy(rmessage, 0, deviceInfo, 0, rmessage.Length);
                                            break;
                                        case 1:
                                        case 2:
                                        case 3:
                                        case 4:
                                        case 5:
                                        case 6:
                                        case 7:
                                        case 8:
                                        case 9:
                                        case 11:
                                        case 13:
                                        case 14:
                                        case 15:
                                        case 16:
                                        case 17:
                                        case 18:
                                        case 19:
                                            // These error codes clear the mailbox, so a waiting
                                            // caller keeps polling and then reports a failure once
                                            // its retries run out.
                                            deviceInfo = null;
                                            break;
                                    }
                                }
                            }

                            // Skips the single-byte read below, because the command read has
                            // already moved past this frame's first bytes.
                            continue;
                        }
                    }

                    // Drops one byte that does not start a frame.
                    AccyUtils.buffer_read_u8(message, ref index, ref length, ref id);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}
		
		/// <summary>
		/// Bluetooth receive callback given to BluetoothConnect; it is called by the Bluetooth
		/// layer while the UI thread sleeps and polls accyState or deviceInfo. Each call advances
		/// the handshake by at most one step: START waits for RING and answers CKPD, CKPD sends the
		/// version query, VER checks for NIBBLER+XCMP and starts XCMP, XCMP_OK and NIBL_OK wait for
		/// OK, XCMP_AUTH relays authentication traffic, and COMM stores replies for the waiting
		/// request. Exceptions, including a null message in the later states, end in an error box.
		/// </summary>
		private void ProcessBluetoothData(byte[] message)
		{
            try
            {
                switch (accyState)
                {
                    case AccyUtils.Bluetooth.States.START:
                        if (message != null && AccyUtils.ByteArrayToString(message, 0, message.Length).Contains("RING"))
                        {
                            // Send CKPD...
                            accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.AT_CKPD);
                            accyState = AccyUtils.Bluetooth.States.CKPD;
                        }
                        break;
                    // Sends the version query whatever the message holds, which is why connect can
                    // call this with null on the APX path to start the handshake without waiting
                    // for data.
                    case AccyUtils.Bluetooth.States.CKPD:
                        // Send Version...
                        accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.AT_CGMM);
                        accyState = AccyUtils.Bluetooth.States.VER;
                        break;
                    // The trimmed reply must contain NIBBLER+XCMP; any other reply leaves the
                    // state at VER so a later message can still match.
                    case AccyUtils.Bluetooth.States.VER:
                        if (message.Length != 0 && AccyUtils.ByteArrayToString(message, 0, message.Length).Trim().Contains("NIBBLER+XCMP"))
                        {
                            if (radioType == "APX")
                            {
                                accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.AT_XCMP_0);
                                accyState = AccyUtils.Bluetooth.States.XCMP_OK;
                            }
                            else
                            {
                                // Acknowledges with OK, then asks the radio to switch to Nibbler
                                // framing; from then on the handshake's outgoing XCMP data is
                                // Nibbler-encoded.
                                accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.OK);
                                accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.AT_NIBBLER_0);
                                accyState = AccyUtils.Bluetooth.States.NIBL_OK;
                            }
                        }
                        break;
                    // Only the first OK.Length bytes are turned into text, so OK must open the
                    // message; authentication then begins with the radio's next data.
                    case AccyUtils.Bluetooth.States.XCMP_OK:
                        if (message.Length != 0 && AccyUtils.ByteArrayToString(message, 0, AccyUtils.Bluetooth.OK.Length).Trim().Contains("OK"))
                        {
                            accyState = AccyUtils.Bluetooth.States.XCMP_AUTH;
                        }
                        break;
                    // After OK the XCMP start command is sent Nibbler-encoded, since the radio has
                    // switched framing.
                    case AccyUtils.Bluetooth.States.NIBL_OK:
                        if (message.Length != 0 && AccyUtils.ByteArrayToString(message, 0, AccyUtils.Bluetooth.OK.Length).Trim().Contains("OK"))
                        {
                            accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.NiblerEncode(AccyUtils.Bluetooth.AT_XCMP_0));
                            accyState = AccyUtils.Bluetooth.States.XCMP_AUTH;
                        }
                        break;
                    case AccyUtils.Bluetooth.States.XCMP_AUTH:
                        // Decode bluetooth data peice by peice...
                        if (radioType == "Belize")
                        {
                            // Decoding comes first so that the OK test and the parser both see
                            // plain bytes.
                            message = AccyUtils.Bluetooth.NiblerDecode(message);
                        }

                        // A reply that opens with OK has those bytes cut off, and if nothing
                        // follows the message is ignored. Example: if OK is n bytes long, a
                        // message of n + 10 bytes leaves 10 bytes for the parser.
                        if (message != null && AccyUtils.ByteArrayToString(message, 0, AccyUtils.Bluetooth.OK.Length).Contains("OK"))
                        {
                            if (message.Length > AccyUtils.Bluetooth.OK.Length)
                            {
                                byte[] rMessage = new byte[message.Length - AccyUtils.Bluetooth.OK.Length];
                                System.Buffer.BlockCopy(message, AccyUtils.Bluetooth.OK.Length, rMessage, 0, (message.Length - AccyUtils.Bluetooth.OK.Length));
                                message = rMessage;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // Send the bluetooth data to the accy data parser to process it...
                        xnl_component.xnl_xcmp_data_parser(message, (ushort)message.Length);

                        // Send the data from radio to bluetooth mini to perform authentication...
                        lock (xnl_device.device.hw_tx_buffer)
                        {
                            // Drained under the lock every part of this control takes on the list,
                            // so all entries the XNL layer queued in answer to the parsed data go
                            // out in order and are cleared once.
                            foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                            {
                                // Each queued entry becomes one array and is sent as its own
                                // Bluetooth message.
                                byte[] message_to_send = hw_tx_message.ToArray();

                                if (radioType == "APX")
                                {
                                    accyBluetooth.SendBluetoothMessage(message_to_send);
                                }
                                else
                                {
                                    accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.NiblerEncode(message_to_send));
                                }
                            }

                            // Clear the buffer...
                            xnl_device.device.hw_tx_buffer.Clear();
                        }

                        // Check if the authentication is complete...
                        if (xnl_device.device.is_xcmp_authentication_complete)
                        {
                            // COMM is the state connect polls for; until the XNL layer reports
                            // authentication complete, further data keeps going to the parser.
                            accyState = AccyUtils.Bluetooth.States.COMM;
                        }
                        break;
                    case AccyUtils.Bluetooth.States.COMM:
                        // Empty messages are ignored so deviceInfo is not replaced by nothing.
                        if (message.Length != 0)
                        {
                            if (radioType == "Belize")
                            {
                                message = AccyUtils.Bluetooth.NiblerDecode(message);
                            }
                            
                            // The reply is kept only when its hex text contains currentMessage, so
                            // once a new request has set a different pattern, late replies to an
                            // earlier request are dropped.
                            if (AccyUtils.ByteArrayToHexString(message).Contains(currentMessage))
                            {
                                // A copy is stored; RequestInfoFromRadio and EnableAccess copy it
                                // again before parsing, so a later callback cannot change bytes
                                // they are reading.
                                deviceInfo = new byte[message.Length];
                                System.Buffer.BlockCopy(message, 0, deviceInfo, 0, message.Length);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}

        /// <summary>
        /// Runs on the UI thread after authentication and builds accessoryInfoList and
        /// radioInfoList by asking for one item at a time and blocking until the Bluetooth callback
        /// fills deviceInfo. Each item waits up to 100 sleeps of 10 ms, about a second, and an item
        /// with no matching reply is recorded as N/A, so an unanswering device costs about a second
        /// per item. It ends by calling DisplayInfo.
        /// </summary>
        private void RequestInfoFromRadio()
        {
            try
            {
                byte[] message = null;

                // Clear the list...
                accessoryInfoList.Clear();
                radioInfoList.Clear();

                // Get accessories firmware information...
                for (int i = 0; i < xnl_device.device.sysmap_info.Count; i++)
                {
                    // Accessories are taken from the XNL system map by the high byte of the
                    // logical identifier: 0x0905 has high byte 0x09 and is queried, while 0x0A05
                    // is skipped.
                    if (((xnl_device.device.sysmap_info[i].logical_identifier >> 8) == 0x09) || ((xnl_device.device.sysmap_info[i].logical_identifier >> 8) == 0x0B))
                    {
                        // Skips the radio's own entry, which is queried separately below.
                        if (xnl_device.device.address != xnl_device.device.sysmap_info[i].xnl_address)
                        {
                            AccyUtils.AccessoryInfo accyInfo = new AccyUtils.AccessoryInfo();
                            accyInfo.xnl_address = xnl_device.device.sysmap_info[i].xnl_address;

                            // One query per version item: the key is the item code sent, and the
                            // value is the label stored in the result.
                            foreach (var infoItem in AccyUtils.Bluetooth.VerInfoAccyDict)
                            {
                                // Reset device information...
                                deviceInfo = null;

                                // Builds the query from hex text: for a key of 3 the text is
                                // "000F03", which becomes three bytes.
                                message = AccyUtils.HexStringToByteArray("000F" + string.Format("{0:X2}", infoItem.Key));
                                // Accessory replies are matched on the 800F response code alone.
                                currentMessage = "800F";

                                // Send data to device...
                                xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x01, message, (ushort)message.Length, xnl_device.device.sysmap_info[i].xnl_address);

                                // Send the tx data to the radio...
                                lock (xnl_device.device.hw_tx_buffer)
                                {
                                    foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                                    {
                                        byte[] message_to_send = hw_tx_message.ToArray();

                                        if (radioType == "APX")
                                        {
                                            accyBluetooth.SendBluetoothMessage(message_to_send);
                                        }
                                        else
                                        {
                                            accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.NiblerEncode(message_to_send));
                                        }
                                    }

                                    // Clear the buffer...
                                    xnl_device.device.hw_tx_buffer.Clear();
                                }

                                // Reset the message...
                                message = null;

                                // Wait for response...
                                for (int j = 0; j < 100; j++)
                                {
                                    // deviceInfo is copied before parsing because the Bluetooth
                                    // callback may replace it at any moment.
                                    if (deviceInfo != null)
                                    {
                                        message = new byte[deviceInfo.Length];
                                        System.Buffer.BlockCopy(deviceInfo, 0, message, 0, deviceInfo.Length);
                                        break;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                    }
                                }

                                // Evaluate data...
                                if (message != null && AccyUtils.ByteArrayToHexString(message).Contains(currentMessage))
                                {
                                    // Check status of the message...
                                    if (message[14] == 0)
                                    {
                                        // Byte 14 of the reply is its status and the item's data
                                        // starts at byte 15; a 20-byte reply therefore gives 5
                                        // data bytes.
                                        byte[] data = new byte[message.Length - 15];
                                        System.Buffer.BlockCopy(message, 15, data, 0, data.Length);

                                        string productName = string.Empty;

                                        // make a copy of the product info and try to match it with the list of known product...
                                        foreach (var product in AccyUtils.Bluetooth.ProductNamesDict)
                                        {
                                            // The leading bytes of the data are compared with each
                                            // known product key; the first key that matches
                                            // supplies the display name.
                                            if (data.Length >= product.Key.Length && AccyUtils.ByteArrayToString(data, 0, product.Key.Length) == product.Key)
                                            {
                                                productName = product.Value;
                                                break;
                                            }
                                        }

                                        if (productName != string.Empty)
                                            accyInfo.info.Add(infoItem.Value, productName);
                                        else
                                        {
                                            // If we can't find the product and item string is matches. then just use it...
                                            if (infoItem.Value == "SW Version" && data.Length == 4)
                                            {
                                                // Example: four data bytes whose first converts to
                                                // "R", followed by 1, 2 and 3, give "R01.02.03",
                                                // each number padded to two digits.
                                                accyInfo.info.Add(infoItem.Value, (AccyUtils.ByteArrayToString(data, 0, 1) + data[1].ToString("D2") + "." + data[2].ToString("D2") + "." + data[3].ToString("D2")));
                                            }
                                            else
                                            {
                                                // Any other data is shown as text with outer spaces
                                                // trimmed; DisplayInfo later strips NUL characters.
                                                accyInfo.info.Add(infoItem.Value, AccyUtils.ByteArrayToString(data, 0, data.Length).Trim());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A non-zero status still records the item, as N/A.
                                        accyInfo.info.Add(infoItem.Value, "N/A");
                                    }
                                }
                                else
                                {
                                    accyInfo.info.Add(infoItem.Value, "N/A");
                                }
                            }

                            // Add device information to the list...
                            accessoryInfoList.Add(accyInfo);
                        }
                    }
                }

                // Get radio firmware information...
                AccyUtils.RadioInfo radioInfo = new AccyUtils.RadioInfo();

                // Get information from the radio...
                foreach (var infoItem in AccyUtils.Bluetooth.VerInfoRadioDict)
                {
                    // Reset device information...
                    deviceInfo = null;

                    // Radio version items go to the local radio through xnl_tx_data_msg, with no
                    // accessory address.
                    message = AccyUtils.HexStringToByteArray("000F" + string.Format("{0:X2}", infoItem.Key));
                    // The radio's reply text must contain 80 0F followed by a zero byte.
                    currentMessage = "800F00";

                    // Send data to device...
                    xnl_msg_data_msg.xnl_tx_data_msg(0x01, message, (ushort)message.Length);

                    // Send the tx data to the radio...
                    lock (xnl_device.device.hw_tx_buffer)
                    {
                        foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                        {
                            byte[] message_to_send = hw_tx_message.ToArray();

                            if (radioType == "APX")
                            {
                                accyBluetooth.SendBluetoothMessage(message_to_send);
                            }
                            else
                            {
                                accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.NiblerEncode(message_to_send));
                            }
                        }

                        // Clear the buffer...
                        xnl_device.device.hw_tx_buffer.Clear();
                    }

                    // Reset the message...
                    message = null;

                    // Wait for response...
                    for (int j = 0; j < 100; j++)
                    {
                        if (deviceInfo != null)
                        {
                            message = new byte[deviceInfo.Length];
                            System.Buffer.BlockCopy(deviceInfo, 0, message, 0, deviceInfo.Length);
                            break;
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }

                    // Evaluate data...
                    if (message != null && AccyUtils.ByteArrayToHexString(message).Contains(currentMessage))
                    {
                        // Check status of the message...
                        if (message[14] == 0)
                        {
                            byte[] data = new byte[message.Length - 15];
                            System.Buffer.BlockCopy(message, 15, data, 0, data.Length);

                            // For radio version items a non-zero status adds no entry for that
                            // item, whereas the accessory loop records N/A.
                            radioInfo.info.Add(infoItem.Value, AccyUtils.ByteArrayToString(data, 0, data.Length).Trim());
                        }
                    }
                    else
                    {
                        radioInfo.info.Add(infoItem.Value, "N/A");
                    }
                }

                // Get information from the radio...
                foreach (var infoItem in AccyUtils.Bluetooth.RadioStatusRadioDict)
                {
                    // Reset device information...
                    deviceInfo = null;

                    // Status queries use the 000E code, and the expected reply text includes the
                    // key, so a reply for another status item is not taken. Example: key 0x21
                    // expects "800E0021".
                    message = AccyUtils.HexStringToByteArray("000E" + string.Format("{0:X2}", infoItem.Key));
                    currentMessage = "800E00" + string.Format("{0:X2}", infoItem.Key);

                    // Send data to device...
                    xnl_msg_data_msg.xnl_tx_data_msg(0x01, message, (ushort)message.Length);

                    // Send the tx data to the radio...
                    lock (xnl_device.device.hw_tx_buffer)
                    {
                        foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                        {
                            byte[] message_to_send = hw_tx_message.ToArray();

                            if (radioType == "APX")
                            {
                                accyBluetooth.SendBluetoothMessage(message_to_send);
                            }
                            else
                            {
                                accyBluetooth.SendBluetoothMessage(AccyUtils.Bluetooth.NiblerEncode(message_to_send));
                            }
                        }

                        // Clear the buffer...
                        xnl_device.device.hw_tx_buffer.Clear();
                    }

                    // Reset the message...
                    message = null;

                    // Wait for response...
                    for (int j = 0; j < 100; j++)
                    {
                        if (deviceInfo != null)
                        {
                            message = new byte[deviceInfo.Length];
                            System.Buffer.BlockCopy(deviceInfo, 0, message, 0, deviceInfo.Length);
                            break;
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }

                    // Evaluate data...
                    if (message != null && AccyUtils.ByteArrayToHexString(message).Contains(currentMessage))
                    {
                        // Check status of the message...
                        if (message[14] == 0)
                        {
                            // Status data starts at byte 16, one byte later than version data,
                            // just past the echoed key.
                            byte[] data = new byte[message.Length - 16];
                            System.Buffer.BlockCopy(message, 16, data, 0, data.Length);

                            if (infoItem.Value == "Battery Capacity")
                            {
                                // Battery capacity is the first data byte as a decimal percent:
                                // 0x4B shows as 75%.
                                radioInfo.info.Add(infoItem.Value, data[0].ToString() + "%");
                            }
                            else
                            {
                                radioInfo.info.Add(infoItem.Value, AccyUtils.ByteArrayToString(data, 0, data.Length).Trim());
                            }
                        }
                        else
                        {
                            radioInfo.info.Add(infoItem.Value, "N/A");
                        }
                    }
                    else
                    {
                        radioInfo.info.Add(infoItem.Value, "N/A");
                    }
                }

                // Add device information to the list...
                radioInfoList.Add(radioInfo);

                // DisplayInfo runs on this same thread, which is the UI thread when called from
                // connect.
                DisplayInfo();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Appends an Accessory Information block and a Radio Information block to displayInfoSpl,
        /// each after an empty spacer line. It does not clear the panel first; only the Bluetooth
        /// disconnect does that. Only the first entry of each list is shown, one line per item,
        /// with NUL characters and outer spaces removed.
        /// </summary>
        private void DisplayInfo()
        {
            try
            {
                if (accessoryInfoList.Count > 0)
                {
                    TextBlock placeHolder = new TextBlock();
                    placeHolder.Text = "";
                    displayInfoSpl.Children.Add(placeHolder);

                    TextBlock heading = new TextBlock();
                    heading.TextAlignment = TextAlignment.Center;
                    heading.FontSize = 20;
                    heading.Foreground = Brushes.Blue;
                    heading.Text = "Accessory Information";
                    displayInfoSpl.Children.Add(heading);

                    // Convert dictionary...
                    foreach (KeyValuePair<string, string> entry in accessoryInfoList[0].info)
                    {
                        // Create and populate textblock...
                        TextBlock newInfo = new TextBlock();
                        newInfo.TextAlignment = TextAlignment.Center;
                        newInfo.FontSize = 13;
                        newInfo.Text = entry.Key + ": " + entry.Value.Replace("\0", string.Empty).Trim();
                        displayInfoSpl.Children.Add(newInfo);
                    }
                }

                if (radioInfoList.Count > 0)
                {
                    TextBlock placeHolder = new TextBlock();
                    placeHolder.Text = "";
                    displayInfoSpl.Children.Add(placeHolder);

                    TextBlock heading = new TextBlock();
                    heading.TextAlignment = TextAlignment.Center;
                    heading.Foreground = Brushes.Blue;
                    heading.FontSize = 20;
                    heading.Text = "Radio Information";
                    displayInfoSpl.Children.Add(heading);

                    foreach (KeyValuePair<string, string> entry in radioInfoList[0].info)
                    {
                        // Create and populate textblock...
                        TextBlock newInfo = new TextBlock();
                        newInfo.TextAlignment = TextAlignment.Center;
                        newInfo.FontSize = 13;
                        newInfo.Text = entry.Key + ": " + entry.Value.Replace("\0", string.Empty).Trim();
                        displayInfoSpl.Children.Add(newInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
		
		/// <summary>
		/// Switches the button pair for a live connection. Dispatcher.Invoke blocks until the UI
		/// thread has run the change, so this can be called from any thread and the change is done
		/// on return.
		/// </summary>
		private void DisableConnectItems()
		{
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate 
			{
				connectBtn.IsEnabled = false;
				disconnectBtn.IsEnabled = true;
			}));
		}
		
		/// <summary>
		/// Reverse of DisableConnectItems: connect on, disconnect off.
		/// </summary>
		private void EnableConnectItems()
		{
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate 
			{
				connectBtn.IsEnabled = true;
				disconnectBtn.IsEnabled = false;
			}));
		}
		
		/// <summary>
		/// Turns on every audio-profile control together; DisableConfigItems turns off the same
		/// nine controls.
		/// </summary>
		private void EnableConfigItems()
		{
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate 
			{
                audioProfileLbl.IsEnabled = true;
				audioProfileCbo.IsEnabled = true;
				setBtn.IsEnabled = true;
				getBtn.IsEnabled = true;
				customProfileLbl.IsEnabled = true;
				customFileNameEdr.IsEnabled = true;
				browseBtn.IsEnabled = true;
				uploadBtn.IsEnabled = true;
				eraseBtn.IsEnabled = true;
			}));
		}
		
		/// <summary>
		/// Called from the constructor, from disconnect and when N/A is selected, so no profile
		/// operation can start without a usable accessory.
		/// </summary>
		private void DisableConfigItems()
		{
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate 
			{
                audioProfileLbl.IsEnabled = false;
				audioProfileCbo.IsEnabled = false;
				setBtn.IsEnabled = false;
				getBtn.IsEnabled = false;
				customProfileLbl.IsEnabled = false;
				customFileNameEdr.IsEnabled = false;
				browseBtn.IsEnabled = false;
				uploadBtn.IsEnabled = false;
				eraseBtn.IsEnabled = false;
			}));
		}
		
		#endregion
		
		#region Events...
		
		/// <summary>
		/// Opens the chosen transport and brings the control to a usable state. Both branches run
		/// inside Dispatcher.Invoke, so a return inside one ends only that delegate and the status
		/// bar is still cleared below. Serial: open the port, reset usbRxPending, subscribe
		/// ReadUSBData, and for products flagged sendFactoryTest enter test mode and switch the
		/// buttons. Bluetooth: connect with ProcessBluetoothData as callback, run the handshake
		/// until COMM, read device information and fill the accessory list.
		/// </summary>
		private void connectBtn_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                UpdateStatusBar("CONNECTING TO THE DEVICE ...", Brushes.Green);

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        // usbNode is null when no serial device is chosen; the user is told and
                        // nothing is opened.
                        if (usbNode != null)
                        {
                            if (AccyUtils.ConnectRS232(ref rs232Device, usbNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One) == true)
                            {
                                UpdateStatusBar(string.Empty, null);

                                // Add the data events for the RS232 device...
                                usbRxPending = new byte[0];
                                // The pending buffer is emptied just before subscribing, so bytes
                                // left from a previous session cannot be joined to the first new
                                // frame.
                                rs232Device.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);

                                // Only products flagged sendFactoryTest enter test mode and get
                                // enabled configuration controls; otherwise the port stays open
                                // with the buttons unchanged.
                                if (Main.configInfo[usbNode.Product.ProductID].sendFactoryTest == true)
                                {
                                    deviceInfo = null;
                                    AccyUtils.EnterAtmelTestMode(rs232Device);

                                    DisableConnectItems();
                                    EnableConfigItems();
                                }
                            }
                            else
                            {
                                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to connect to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }
                        else
                        {
                            CustomMessageBox.Show("Selected device is not valid or no longer connected." + System.Environment.NewLine +
                                "Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }));
                }
                else
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        // Bluetooth - Connect to the device...
                        accyBluetooth.BluetoothConnect(btNode.BtAddress, ProcessBluetoothData);

                        UpdateStatusBar(string.Empty, null);

                        // Success is judged from the client socket alone; a failed connect shows
                        // an error and leaves the buttons as they were.
                        if (accyBluetooth.Client != null && accyBluetooth.Client.Connected == true)
                        {
                            DisableConnectItems();

                            UpdateStatusBar("COMMUNICATING WITH THE RADIO ...", Brushes.Green);

                            // Initialize xnl component...
                            xnl_component.xnl_init_component();

                            // Reset the state...
                            accyState = AccyUtils.Bluetooth.States.CKPD;

                            // For APX the version query goes out at once by running the CKPD step
                            // directly; for other radios the CKPD step waits for the first data
                            // from the radio.
                            if (radioType == "APX")
                            {
                                ProcessBluetoothData(null);
                            }

                            // Wait for the device to confirm the state...
                            for (int i = 1; i <= 50; i++)
                            {
                                // Waits up to 50 sleeps of AppConstants.TENTH_OF_A_SECOND while
                                // the callback advances the state; the UI thread is blocked for
                                // that time.
                                if (accyState == AccyUtils.Bluetooth.States.COMM)
                                {
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                }
                            }

                            // If the state is confirmed then continue...
                            if (accyState != AccyUtils.Bluetooth.States.COMM)
                            {
                                // Without COMM the handshake is abandoned, but the Bluetooth link
                                // stays open and the disconnect button stays enabled.
                                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to authenticate with the radio.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            UpdateStatusBar("REQUESTING INFORMATION FROM THE RADIO ...", Brushes.Green);

                            // Request information from the radio...
                            RequestInfoFromRadio();

                            // Clearing raises SelectionChanged with no items, which that handler
                            // ignores.
                            selectAccyCbo.Items.Clear();

                            if (accessoryInfoList.Count > 0)
                            {
                                foreach (var accyInfo in accessoryInfoList)
                                {
                                    // Each accessory is listed by its Product value, so two
                                    // accessories with the same product name show as two equal
                                    // entries.
                                    selectAccyCbo.Items.Add(accyInfo.info["Product"]);
                                }
                            }
                            else
                            {
                                // A placeholder keeps the list non-empty; SelectionChanged matches
                                // it to no accessory. Setting SelectedIndex below raises
                                // SelectionChanged, which sets xnlAddress for the first entry
                                // before the check that enables the configuration controls.
                                selectAccyCbo.Items.Add("No Accessories Attached");
                            }

                            // Select first item in the combo box...
                            selectAccyCbo.SelectedIndex = 0;

                            // Enable and show accessory info box...
                            selectAccyCbo.Visibility = Visibility.Visible;

                            // Check if the selected item is valid...
                            if (selectAccyCbo.SelectedItem.ToString() != "No Accessories Attached" && selectAccyCbo.SelectedItem.ToString() != "N/A")
                            {
                                // Enable configuration items...
                                EnableConfigItems();
                            }
                        }
                        else
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to connect to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }));
                }

                // Runs after either branch, including their early returns, and clears the status
                // text.
                UpdateStatusBar(string.Empty, null);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}
		
		/// <summary>
		/// Closes whichever transport is selected and resets the control to its unconnected state;
		/// the device information panel is cleared only on the Bluetooth path. The other handlers
		/// also raise this button's Click when access fails or the Bluetooth link is lost.
		/// </summary>
		private void disconnectBtn_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // Check if the RS232 device is connected...
                    if (rs232Device != null && rs232Device.isDeviceConnected())
                    {
                        // Remove the data events for the RS232 device...
                        rs232Device.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);

                        // Disconnect from the device...
                        AccyUtils.DisconnectRS232(ref rs232Device);
                    }
                }
                else
                {
                    // Disconnect from the device...
                    accyBluetooth.BTConnectionCleanup();

                    // Clear device information...
                    displayInfoSpl.Children.Clear();
                }

                // Reset USB device...
                rs232Device = null;

                // Reset access granted
                accessGranted = false;

                // Disable accessory list box...
                selectAccyCbo.Visibility = Visibility.Hidden;

                // Disable configuration items...
                DisableConfigItems();

                // Enable connection items...
                EnableConnectItems();

                UpdateStatusBar(string.Empty, null);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}

        /// <summary>
        /// Maps the chosen product name back to an accessory: the first accessory whose Product
        /// equals the selection supplies xnlAddress and enables configuration. N/A disables
        /// configuration, and the No Accessories Attached placeholder matches nothing and changes
        /// nothing.
        /// </summary>
        private void selectAccyCbo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Guards the empty list, as when connect clears the items.
                if (selectAccyCbo.Items.Count > 0)
                {
                    if (selectAccyCbo.SelectedItem.ToString() == "N/A")
                    {
                        // Disable configuration items...
                        DisableConfigItems();
                    }
                    else
                    {
                        foreach(var accyInfo in accessoryInfoList)
                        {
                            // First match wins, so duplicate product names all resolve to the
                            // first such accessory's address.
                            if (accyInfo.info["Product"] == selectAccyCbo.SelectedItem.ToString())
                            {
                                // Enable configuration items...
                                EnableConfigItems();

                                // Every later Bluetooth profile request and access request goes to
                                // this address.
                                xnlAddress = accyInfo.xnl_address;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
		
		/// <summary>
		/// Sends the selected audio profile index to the accessory and reports the answer. Order:
		/// check the link, obtain access if not yet granted, build an ACMP request with payload FB
		/// 01 index, send it by serial or wrapped for XNL over Bluetooth, then wait for deviceInfo.
		/// ACK means the profile was set, NACK means a custom profile is in use, and anything else
		/// or silence is reported as a failure.
		/// </summary>
		private void setBtn_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                UpdateStatusBar(string.Empty, null);

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // Make sure the device is connected...
                    if (rs232Device == null)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Make sure the device is connected...
                    if (accyBluetooth.Client == null || accyBluetooth.Client.Connected != true)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Serial access counts as granted once any reply frame arrives; on Bluetooth,
                // EnableAccess must see an ACK. A failure shows an error and raises the disconnect
                // button's Click to tear the link down.
                if (accessGranted == false)
                {
                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // Reset device information...
                        deviceInfo = null;
                        AccyUtils.EnableAccessUSB(rs232Device,
                            AccyUtils.TestCommands.Access_Types.ENABLE_ACCYS, "Public");

                        // About two seconds: 200 sleeps of 10 ms.
                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;
                            else
                                Thread.Sleep(10);
                        }

                        if (deviceInfo == null)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                    else
                    {
                        EnableAccess(xnlAddress);

                        if (accessGranted == false)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                }

                // First payload byte FB, then 01 for set; get sends FB 00 instead.
                byte[] payload = new byte[3];
                AccyUtils.writeByte(payload, 0, 0xFB);
                AccyUtils.writeByte(payload, 1, 0x01);
                // With nothing selected, SelectedIndex is -1 and the cast gives 0xFF.
                AccyUtils.writeByte(payload, 2, (byte)audioProfileCbo.SelectedIndex);

                // ConstructACMPRequest adds 9 bytes of framing, so the 3-byte payload makes a
                // 12-byte request.
                byte[] message = new byte[9 + payload.Length];
                AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, payload);

                // Cleared after access is settled, so the access reply is not taken as the answer
                // to this request.
                deviceInfo = null;

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    rs232Device.writeData(message);
                }
                else
                {
                    // Bluetooth wraps the request in a 6-byte header of 0xB41D, the MODE_ACCY_RW
                    // byte, a zero byte and the request length, here 6 + 12 = 18 bytes. It is sent
                    // as is, without the Nibbler encoding used during connect.
                    byte[] btMessage = new byte[6 + message.Length];

                    AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                    AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                    AccyUtils.writeByte(btMessage, 3, 0x00);
                    AccyUtils.writeUInt16(btMessage, 4, (ushort)message.Length);
                    AccyUtils.copyByteArr(btMessage, 6, message, 0, message.Length);

                    // Replies are matched on the B41D text, so deviceInfo receives the whole
                    // wrapped answer.
                    currentMessage = "B41D";

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                    // Send the tx data to the radio...
                    lock (xnl_device.device.hw_tx_buffer)
                    {
                        foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                        {
                            byte[] message_to_send = hw_tx_message.ToArray();

                            // Send XCMP request bytes...
                            accyBluetooth.SendBluetoothMessage(message_to_send);
                        }

                        // Clear the buffer...
                        xnl_device.device.hw_tx_buffer.Clear();
                    }
                }

                // Shared wait for both transports: up to 200 sleeps of 10 ms.
                for (int i = 0; i < 200; i++)
                {
                    if (deviceInfo != null)
                        break;
                    else
                        Thread.Sleep(10);
                }

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    if (deviceInfo != null)
                    {
                        // A serial answer of 13 bytes is a frame with a 3-byte payload (10 + 3);
                        // byte 8, the first payload byte, must echo FB, and byte 2 is compared
                        // with the ACK and NACK values.
                        if (deviceInfo.Length == 13 && deviceInfo[2] == (byte)AccyUtils.TestCommands.AccsMode.ACK && deviceInfo[8] == 0xFB)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The audio profile is set successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (deviceInfo.Length == 13 && deviceInfo[2] == (byte)AccyUtils.TestCommands.AccsMode.NACK && deviceInfo[8] == 0xFB)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The audio profile can not be set because the custom audio profile is being used.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    if (deviceInfo != null)
                    {
                        // The Bluetooth answer carries the same frame 18 bytes further in: 31 = 13
                        // + 18, so the ACK test moves from byte 2 to 20 and FB from byte 8 to 26.
                        if (deviceInfo.Length == 31 && deviceInfo[20] == (byte)AccyUtils.TestCommands.AccsMode.ACK && deviceInfo[26] == 0xFB)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The audio profile is set successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (deviceInfo.Length == 31 && deviceInfo[20] == (byte)AccyUtils.TestCommands.AccsMode.NACK && deviceInfo[26] == 0xFB)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The audio profile can not be set because the custom audio profile is being used.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A lost Bluetooth socket is recognised by its exception text and handled by
                // showing a message and running disconnect.
                if (ex.Message.Contains("established connection was aborted"))
                {
                    CustomMessageBox.Show("Bluetooth connection lost.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
		
		/// <summary>
		/// Reads the current audio profile with payload FB 00 and shows it by name. It shares the
		/// link check, access, wrapping and wait of setBtn_Click; only the request and the reading
		/// of the answer differ. The profile byte is at 10 on serial and 28 on Bluetooth: 0xFF
		/// means custom, and 0 to 6 index the combo box items.
		/// </summary>
		private void getBtn_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                UpdateStatusBar(string.Empty, null);

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // Make sure the device is connected...
                    if (rs232Device == null)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Make sure the device is connected...
                    if (accyBluetooth.Client == null || accyBluetooth.Client.Connected != true)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (accessGranted == false)
                {
                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // Reset device information...
                        deviceInfo = null;
                        AccyUtils.EnableAccessUSB(rs232Device,
                            AccyUtils.TestCommands.Access_Types.ENABLE_ACCYS, "Public");

                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;
                            else
                                Thread.Sleep(10);
                        }

                        if (deviceInfo == null)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                    else
                    {
                        EnableAccess(xnlAddress);

                        if (accessGranted == false)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                }

                byte[] payload = new byte[2];
                AccyUtils.writeByte(payload, 0, 0xFB);
                AccyUtils.writeByte(payload, 1, 0x00);

                // Two payload bytes give an 11-byte request.
                byte[] message = new byte[9 + payload.Length];
                AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, payload);

                deviceInfo = null;

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    rs232Device.writeData(message);
                }
                else
                {
                    byte[] btMessage = new byte[6 + message.Length];

                    AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                    AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                    AccyUtils.writeByte(btMessage, 3, 0x00);
                    AccyUtils.writeUInt16(btMessage, 4, (ushort)message.Length);
                    AccyUtils.copyByteArr(btMessage, 6, message, 0, message.Length);

                    currentMessage = "B41D";

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                    // Send the tx data to the radio...
                    lock (xnl_device.device.hw_tx_buffer)
                    {
                        foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                        {
                            byte[] message_to_send = hw_tx_message.ToArray();

                            // Send XCMP request bytes...
                            accyBluetooth.SendBluetoothMessage(message_to_send);
                        }

                        // Clear the buffer...
                        xnl_device.device.hw_tx_buffer.Clear();
                    }
                }

                for (int i = 0; i < 200; i++)
                {
                    if (deviceInfo != null)
                        break;
                    else
                        Thread.Sleep(10);
                }

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    if (deviceInfo != null && deviceInfo.Length == 13 && deviceInfo[2] == (byte)AccyUtils.TestCommands.AccsMode.ACK && deviceInfo[8] == 0xFB)
                    {
                        // Byte 10 is the third payload byte. On serial, values from 7 to 0xFE show
                        // no message at all.
                        if (deviceInfo[10] == 0xFF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Audio Profile is Custom.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (deviceInfo[10] >= 0x00 && deviceInfo[10] <= 0x06)
                        {
                            // Find item and set it accordingly...
                            string[] profile = audioProfileCbo.Items[deviceInfo[10]].ToString().Split("{}:".ToCharArray(),
                                StringSplitOptions.RemoveEmptyEntries);

                            // The item text is split on braces and colons and the second piece is
                            // shown. Example: "Profile: Quiet" splits into "Profile" and " Quiet",
                            // shown as Quiet.
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The current audio profile is: " + System.Environment.NewLine + profile[1].Trim() + ".", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    if (deviceInfo != null && deviceInfo.Length == 31 && deviceInfo[20] == (byte)AccyUtils.TestCommands.AccsMode.ACK && deviceInfo[26] == 0xFB)
                    {
                        if (deviceInfo[28] == 0xFF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The current audio profile is Custom.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (deviceInfo[28] >= 0x00 && deviceInfo[28] <= 0x06)
                        {
                            // Find item and set it accordingly...
                            string[] profile = audioProfileCbo.Items[deviceInfo[28]].ToString().Split("{}:".ToCharArray(),
                                StringSplitOptions.RemoveEmptyEntries);

                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The current audio profile is: " + System.Environment.NewLine + profile[1].Trim() + ".", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // On Bluetooth, values from 7 to 0xFE are reported as invalid.
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Invalid audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to communicate with the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("established connection was aborted"))
                {
                    CustomMessageBox.Show("Bluetooth connection lost.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick the profile file; only AudioProfileName changes and nothing is sent.
        /// The dialog opens in the process's current directory, and with RestoreDirectory false,
        /// picking a file can leave that directory changed, so the next dialog opens there.
        /// </summary>
        private void browseBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.InitialDirectory = System.Environment.CurrentDirectory;
                dlg.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
                dlg.RestoreDirectory = false;

                if (dlg.ShowDialog() == true)
                {
                    // The property setter notifies listeners; SaveLastDirectory is given the
                    // chosen path.
                    AudioProfileName = dlg.FileName;
                    AccyUtils.SaveLastDirectory(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
		
		/// <summary>
		/// Writes the custom profile file into the accessory in 128-byte records. Four 0xFF bytes
		/// are written at 0xF608 first, then records 2 onward at 0xF680, 0xF700 and so on, and last
		/// the first record's bytes 8 to 127 at 0xF608, so file byte k lands at 0xF600 + k and the
		/// first 8 bytes are never sent. Each write waits for an ACK echoing EF, and any failure
		/// stops the upload. The finally block closes the file and clears accessGranted.
		/// </summary>
		private void uploadBtn_Click(object sender, RoutedEventArgs e)
		{
            // The profile file; finally closes it whatever the outcome
            FileStream file = null;
            try
            {
                UpdateStatusBar(string.Empty, null);

                // An unset path also fails File.Exists, so without a file nothing is sent.
                if (!File.Exists(audioProfileName))
                {
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The file is either not specified or not found!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                    // Exit function...
                    return;
                }

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // Make sure the device is connected...
                    if (rs232Device == null)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Make sure the device is connected...
                    if (accyBluetooth.Client == null || accyBluetooth.Client.Connected != true)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (accessGranted == false)
                {
                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // Reset device information...
                        deviceInfo = null;
                        AccyUtils.EnableAccessUSB(rs232Device,
                            AccyUtils.TestCommands.Access_Types.ENABLE_ACCYS, "Public");

                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;
                            else
                                Thread.Sleep(10);
                        }

                        if (deviceInfo == null)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                    else
                    {
                        EnableAccess(xnlAddress);

                        if (accessGranted == false)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                }

                // Open the file...
                file = new FileStream(audioProfileName, FileMode.Open, FileAccess.Read);

                // Reset local variables...
                ushort length = 0;
                // Holds the first record; a file shorter than 128 bytes leaves the rest zero, and
                // those zeros are written in the final step. Example: a 100-byte file sends its
                // bytes 8 to 99 followed by 28 zero bytes.
                Byte[] defaultRecord = new byte[128];
                Byte[] defaultRecordRead = new byte[128];
                // Total size for the progress figure, cut to 16 bits.
                ushort fileSize = (ushort)file.Length;

                byte[] msg = null;

                // Read data from the file...
                if ((length = (ushort)file.Read(defaultRecord, 0, defaultRecord.Length)) != 0)
                {
                    byte[] psidMsg = null;

                    // Create the XCMP message to grab the current CPS...
                    // XCMP Opcode(1 byte), group ID(2 bytes), Command ID(2 bytes), Payload Length(2 bytes), Payload
                    byte[] recoveryMsg = Enumerable.Repeat((byte)0xFF, 4).ToArray<byte>();
                    // Opcode EF, a 16-bit address and a 16-bit length, then the data: 4 + 5 = 9
                    // bytes.
                    msg = new byte[recoveryMsg.Length + 5];
                    AccyUtils.writeByte(msg, 0, 0xEF); //XCMP Opcode
                    AccyUtils.writeUInt16(msg, 1, 0xF608);		//group ID
                    AccyUtils.writeUInt16(msg, 3, (ushort)recoveryMsg.Length);        //Payload Length
                    AccyUtils.copyByteArr(msg, 5, recoveryMsg, 0, recoveryMsg.Length);   //CPS Block ID

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    psidMsg = new byte[9 + msg.Length];
                    // Write requests use 0x03 as the first ACMP argument, where set and get use
                    // 0x00.
                    AccyUtils.ConstructACMPRequest(psidMsg, 0x03, 0x00, 0x00, msg);

                    deviceInfo = null;

                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        rs232Device.writeData(psidMsg);
                    }
                    else
                    {
                        byte[] btMessage = new byte[6 + psidMsg.Length];

                        AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                        AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                        AccyUtils.writeByte(btMessage, 3, 0x00);
                        AccyUtils.writeUInt16(btMessage, 4, (ushort)psidMsg.Length);
                        AccyUtils.copyByteArr(btMessage, 6, psidMsg, 0, psidMsg.Length);

                        currentMessage = "B41D";

                        // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                        xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                        // Send the tx data to the radio...
                        lock (xnl_device.device.hw_tx_buffer)
                        {
                            foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                            {
                                byte[] message_to_send = hw_tx_message.ToArray();

                                // Send XCMP request bytes...
                                accyBluetooth.SendBluetoothMessage(message_to_send);
                            }

                            // Clear the buffer...
                            xnl_device.device.hw_tx_buffer.Clear();
                        }
                    }

                    // Make a copy of the first 128-8 for later...
                    Array.Copy(defaultRecord, defaultRecordRead, defaultRecordRead.Length);

                    // Waits up to 200 sleeps of 10 ms for the first write's answer.
                    for (int i = 0; i < 200; i++)
                    {
                        if (deviceInfo != null)
                            break;
                        else
                            Thread.Sleep(10);
                    }

                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // The serial answer to a write is 15 bytes (10 + a 5-byte payload), and
                        // byte 8 must echo the EF opcode; the Bluetooth form is 18 bytes longer,
                        // with the same fields at 20 and 26.
                        if (deviceInfo == null || deviceInfo.Length != 15 || deviceInfo[2] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[8] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Close the file...
                            file.Close();

                            UpdateStatusBar(string.Empty, null);
                            return;
                        }
                    }
                    else
                    {
                        if (deviceInfo == null || deviceInfo.Length != 33 || deviceInfo[20] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[26] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Close the file...
                            file.Close();

                            return;
                        }
                    }
                }
                else
                {
                    // An empty file fails here, before anything is sent.
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error reading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                    // Close the file...
                    file.Close();

                    return;
                }

                UpdateStatusBar("UPLOADING CUSTOM AUDIO PROFILE ... 0%", Brushes.Green);

                // Read the rest of the file...
                Byte[] record = new byte[128];
                // Body records start one record past 0xF600, the place of the held-back first
                // record.
                UInt16 addr = 0xF680;

                // A short last record is sent at its real length and moves addr on by that much.
                while ((length = (ushort)file.Read(record, 0, record.Length)) != 0)
                {
                    // Create the XCMP message to write the CPS...
                    // XCMP Opcode(1 byte), group ID(2 bytes), Command ID(2 bytes), Payload Length(2 bytes), Payload
                    byte[] psidMsg = null;
                    msg = new byte[length + 5];
                    AccyUtils.writeByte(msg, 0, 0xEF);  //XCMP Opcode
                    // This field carries the address the record is written to; it advances by each
                    // record's length.
                    AccyUtils.writeUInt16(msg, 1, addr);		//group ID
                    AccyUtils.writeUInt16(msg, 3, length);		//Payload Length
                    AccyUtils.copyByteArr(msg, 5, record, 0, length);	//CPS Block ID

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    psidMsg = new byte[9 + msg.Length];
                    AccyUtils.ConstructACMPRequest(psidMsg, 0x03, 0x00, 0x00, msg);

                    deviceInfo = null;

                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        rs232Device.writeData(psidMsg);
                    }
                    else
                    {
                        byte[] btMessage = new byte[6 + psidMsg.Length];

                        AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                        AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                        AccyUtils.writeByte(btMessage, 3, 0x00);
                        AccyUtils.writeUInt16(btMessage, 4, (ushort)psidMsg.Length);
                        AccyUtils.copyByteArr(btMessage, 6, psidMsg, 0, psidMsg.Length);

                        currentMessage = "B41D";

                        // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                        xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                        // Send the tx data to the radio...
                        lock (xnl_device.device.hw_tx_buffer)
                        {
                            foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                            {
                                byte[] message_to_send = hw_tx_message.ToArray();

                                // Send XCMP request bytes...
                                accyBluetooth.SendBluetoothMessage(message_to_send);
                            }

                            // Clear the buffer...
                            xnl_device.device.hw_tx_buffer.Clear();
                        }
                    }

                    // Increment address...
                    addr += UInt16.Parse(length.ToString());

                    // Each record gets the same two-second wait before its answer is checked.
                    for (int i = 0; i < 200; i++)
                    {
                        if (deviceInfo != null)
                            break;
                        else
                            Thread.Sleep(10);
                    }

                    // A failed record stops the upload with the earlier records already written.
                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        if (deviceInfo == null || deviceInfo.Length != 15 || deviceInfo[2] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[8] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Close the file...
                            file.Close();

                            UpdateStatusBar(string.Empty, null);
                            return;
                        }
                    }
                    else
                    {
                        if (deviceInfo == null || deviceInfo.Length != 33 || deviceInfo[20] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[26] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Close the file...
                            file.Close();

                            UpdateStatusBar(string.Empty, null);
                            return;
                        }
                    }

                    // Calculate percentage...
                    ushort percentage = (ushort)((((double)(ushort)(addr - defaultRecord.Length - 0xF600)) / (double)fileSize) * 100);

                    // The percentage leaves out the first record, which is not sent until the
                    // commit. Example for a 1024-byte file: after the second body record addr =
                    // 0xF780, and (0xF780 - 128 - 0xF600) / 1024 = 25%. The last body record gives
                    // 87%, and 100% is shown only after the commit. The distance is taken in 16
                    // bits, so a 2560-byte file, whose last record wraps addr to 0, shows 95%.
                    UpdateStatusBar("UPLOADING CUSTOM AUDIO PROFILE ... " + percentage.ToString() + "%", Brushes.Green);
                }

                // Close the file...
                file.Close();

                // Commit the read version of default record...
                msg = new byte[defaultRecordRead.Length - 8 + 5];
                // The held-back record goes last, after every body record has been acknowledged;
                // if the upload stops earlier, the four bytes at 0xF608 keep the 0xFF written at
                // the start.
                AccyUtils.writeByte(msg, 0, 0xEF);  //XCMP Opcode
                AccyUtils.writeUInt16(msg, 1, 0xF608);		//group ID
                AccyUtils.writeUInt16(msg, 3, (ushort)(defaultRecordRead.Length - 8));		//Payload Length
                // Bytes 8 to 127 of the first record: 128 - 8 = 120 bytes, making a 125-byte
                // message.
                AccyUtils.copyByteArr(msg, 5, defaultRecordRead, 8, defaultRecordRead.Length - 8);	//CPS Block ID

                // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                byte[] finalMsg = new byte[9 + msg.Length];
                AccyUtils.ConstructACMPRequest(finalMsg, 0x03, 0x00, 0x00, msg);

                deviceInfo = null;

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    rs232Device.writeData(finalMsg);
                }
                else
                {
                    byte[] btMessage = new byte[6 + finalMsg.Length];

                    AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                    AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                    AccyUtils.writeByte(btMessage, 3, 0x00);
                    AccyUtils.writeUInt16(btMessage, 4, (ushort)finalMsg.Length);
                    AccyUtils.copyByteArr(btMessage, 6, finalMsg, 0, finalMsg.Length);

                    currentMessage = "B41D";

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                    // Send the tx data to the radio...
                    lock (xnl_device.device.hw_tx_buffer)
                    {
                        foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                        {
                            byte[] message_to_send = hw_tx_message.ToArray();

                            // Send XCMP request bytes...
                            accyBluetooth.SendBluetoothMessage(message_to_send);
                        }

                        // Clear the buffer...
                        xnl_device.device.hw_tx_buffer.Clear();
                    }
                }

                for (int i = 0; i < 200; i++)
                {
                    if (deviceInfo != null)
                        break;
                    else
                        Thread.Sleep(10);
                }

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // A failed final write is reported like any other record, and the area at
                    // 0xF608 holds whatever the last successful write left there.
                    if (deviceInfo == null || deviceInfo.Length != 15 || deviceInfo[2] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[8] != 0xEF)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        UpdateStatusBar(string.Empty, null);
                        return;
                    }
                }
                else
                {
                    if (deviceInfo == null || deviceInfo.Length != 33 || deviceInfo[20] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[26] != 0xEF)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error uploading custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        UpdateStatusBar(string.Empty, null);
                        return;
                    }
                }

                UpdateStatusBar("UPLOADING CUSTOM AUDIO PROFILE ... 100%", Brushes.Green);

                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Custom audio profile has been uploaded successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);

                UpdateStatusBar(string.Empty, null);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("established connection was aborted"))
                {
                    CustomMessageBox.Show("Bluetooth connection lost.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Access is dropped after every upload, whatever the outcome, so the next
                // operation asks again; the file is closed even after an exception.
                accessGranted = false;
                if (file != null)
                {
                    file.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites the custom profile area with 0xFF: 20 blocks of 128 bytes from 0xF600, 2560
        /// bytes in all, the range an upload writes for files of up to 2560 bytes. Each block waits
        /// for an ACK echoing EF, and a failure stops the erase with the earlier blocks already
        /// erased. Access is dropped at the end in every case.
        /// </summary>
        private void eraseBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatusBar(string.Empty, null);

                if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                {
                    // Make sure the device is connected...
                    if (rs232Device == null)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Make sure the device is connected...
                    if (accyBluetooth.Client == null || accyBluetooth.Client.Connected != true)
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Device is not connected!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (accessGranted == false)
                {
                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // Reset device information...
                        deviceInfo = null;
                        AccyUtils.EnableAccessUSB(rs232Device,
                            AccyUtils.TestCommands.Access_Types.ENABLE_ACCYS, "Public");

                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;
                            else
                                Thread.Sleep(10);
                        }

                        if (deviceInfo == null)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                    else
                    {
                        EnableAccess(xnlAddress);

                        if (accessGranted == false)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to gain access to the device.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            return;
                        }
                    }
                }

                byte[] psidMsg = null;

                // Create the XCMP message to clear the custom profile area...
                // XCMP Opcode(1 byte), group ID(2 bytes), Command ID(2 bytes), Payload Length(2 bytes), Payload
                byte[] recoveryMsg = Enumerable.Repeat((byte)0xFF, 128).ToArray<byte>();
                UInt16 addr = 0xF600;
                byte[] msg = null;

                for (int i = 0; i < 20; i++)
                {
                    // Each block message is 128 + 5 = 133 bytes before ACMP framing.
                    msg = new byte[recoveryMsg.Length + 5];
                    AccyUtils.writeByte(msg, 0, 0xEF); //XCMP Opcode
                    AccyUtils.writeUInt16(msg, 1, addr);		//group ID
                    AccyUtils.writeUInt16(msg, 3, (ushort)recoveryMsg.Length);        //Payload Length
                    AccyUtils.copyByteArr(msg, 5, recoveryMsg, 0, recoveryMsg.Length);   //CPS Block ID

                    // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                    psidMsg = new byte[9 + msg.Length];
                    AccyUtils.ConstructACMPRequest(psidMsg, 0x03, 0x00, 0x00, msg);

                    deviceInfo = null;

                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        rs232Device.writeData(psidMsg);
                    }
                    else
                    {
                        byte[] btMessage = new byte[6 + psidMsg.Length];

                        AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                        AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                        AccyUtils.writeByte(btMessage, 3, 0x00);
                        AccyUtils.writeUInt16(btMessage, 4, (ushort)psidMsg.Length);
                        AccyUtils.copyByteArr(btMessage, 6, psidMsg, 0, psidMsg.Length);

                        currentMessage = "B41D";

                        // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                        xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnlAddress);

                        // Send the tx data to the radio...
                        lock (xnl_device.device.hw_tx_buffer)
                        {
                            foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                            {
                                byte[] message_to_send = hw_tx_message.ToArray();

                                // Send XCMP request bytes...
                                accyBluetooth.SendBluetoothMessage(message_to_send);
                            }

                            // Clear the buffer...
                            xnl_device.device.hw_tx_buffer.Clear();
                        }
                    }

                    // Increment memory location...
                    addr += 128;

                    for (int j = 0; j < 200; j++)
                    {
                        if (deviceInfo != null)
                            break;
                        else
                            Thread.Sleep(10);
                    }

                    if (connectionType == AccyUtils.ConnectionType.TYPE_RS232)
                    {
                        // Blocks written before a failure stay erased; nothing is rolled back.
                        if (deviceInfo == null || deviceInfo.Length != 15 || deviceInfo[2] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[8] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error erasing custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            UpdateStatusBar(string.Empty, null);
                            return;
                        }
                    }
                    else
                    {
                        if (deviceInfo == null || deviceInfo.Length != 33 || deviceInfo[20] != (byte)AccyUtils.TestCommands.AccsMode.ACK || deviceInfo[26] != 0xEF)
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Error erasing custom audio profile!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            UpdateStatusBar(string.Empty, null);
                            return;
                        }
                    }

                    // Calculate percentage...
                    ushort percentage = (ushort)((((double)(ushort)(addr - 0xF600)) / 2560) * 100);

                    // Example: after the fifth block addr = 0xF880, and (0xF880 - 0xF600) / 2560 =
                    // 25%. After the last block addr wraps to 0, which is 2560 past 0xF600 in 16
                    // bits: 100%.
                    UpdateStatusBar("ERASING CUSTOM AUDIO PROFILE... " + percentage.ToString() + "%", Brushes.Green);
                }

                UpdateStatusBar("ERASING CUSTOM AUDIO PROFILE ... 100%", Brushes.Green);

                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Custom audio profile has been erased successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);

                UpdateStatusBar(string.Empty, null);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("established connection was aborted"))
                {
                    CustomMessageBox.Show("Bluetooth connection lost.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                accessGranted = false;
            }
        }

        /// <summary>
        /// Requests "Public" access to the accessory at xnl_address over Bluetooth and sets
        /// accessGranted when an ACK comes back. It never sets the flag to false, so callers clear
        /// or check it themselves. It waits up to 20 sleeps of AppConstants.TENTH_OF_A_SECOND, and
        /// a lost connection runs disconnect.
        /// </summary>
        private void EnableAccess(ushort xnl_address)
        {
            byte[] payload = null;
            byte[] message = null;
            byte[] btMessage = null;
            byte[] response = null;

            try
            {
                string accessStr = "Public";

                // Payload: 0x81, 0x03, the string length, then the string. For "Public" that is 3
                // + 6 = 9 bytes, an 18-byte ACMP request and a 24-byte Bluetooth message.
                payload = new byte[3 + accessStr.Length];
                AccyUtils.writeByte(payload, 0, 0x81);
                AccyUtils.writeByte(payload, 1, 0x03);
                AccyUtils.writeByte(payload, 2, (byte)accessStr.Length);
                AccyUtils.copyByteArr(payload, 3, AccyUtils.StrToByteArray(accessStr), 0, accessStr.Length);

                message = new byte[9 + payload.Length];
                AccyUtils.ConstructACMPRequest(message, 0x03, 0x00, 0x00, payload);

                btMessage = new byte[6 + message.Length];
                AccyUtils.writeUInt16(btMessage, 0, 0xB41D);
                AccyUtils.writeByte(btMessage, 2, (byte)AccyUtils.Mode.MODE_ACCY_RW);
                AccyUtils.writeByte(btMessage, 3, 0x00);
                AccyUtils.writeUInt16(btMessage, 4, (ushort)message.Length);
                AccyUtils.copyByteArr(btMessage, 6, message, 0, message.Length);

                // Reset device information...
                deviceInfo = null;

                currentMessage = "B41D";

                // Construct CMP message to send to the xnl layer to pass off to the transceiver...
                xnl_msg_data_msg.xnl_tx_data_msg_to_accy(0x00, btMessage, (ushort)btMessage.Length, xnl_address);

                // Send the tx data to the radio...
                lock (xnl_device.device.hw_tx_buffer)
                {
                    foreach (var hw_tx_message in xnl_device.device.hw_tx_buffer)
                    {
                        byte[] message_to_send = hw_tx_message.ToArray();

                        // Send XCMP request bytes...
                        accyBluetooth.SendBluetoothMessage(message_to_send);
                    }

                    // Clear the buffer...
                    xnl_device.device.hw_tx_buffer.Clear();
                }

                response = null;
                for (int i = 0; i < 20; i++)
                {
                    if (deviceInfo != null)
                    {
                        response = new byte[deviceInfo.Length];
                        System.Buffer.BlockCopy(deviceInfo, 0, response, 0, deviceInfo.Length);
                        break;
                    }
                    else
                    {
                        Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                    }
                }

                // Byte 20 is the same ACK position the other Bluetooth answers use; the B41D match
                // rules out replies to other requests.
                if (response != null && AccyUtils.ByteArrayToHexString(response).Contains(currentMessage) && response[20] == (byte)AccyUtils.TestCommands.AccsMode.ACK)
                {
                    accessGranted = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("established connection was aborted"))
                {
                    CustomMessageBox.Show("Bluetooth connection lost.  Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    disconnectBtn.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the status text and, when color is not null, its colour; null keeps the previous
        /// colour. Invoke waits until the UI thread has applied both.
        /// </summary>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
            {
                if (color != null)
                    sbControl.Foreground = color;

                sbControl.Text = text;
            }));
        }

        #endregion
    }
}
