/*
 * Drives firmware upgrades for a group of connected accessories from a WPF control.
 * refreshBtn_Click fills the firmware list for ProductNode, and startBtn_Click queues
 * upgradeProcess on a thread-pool thread. That method walks the DeviceNodes in GroupListBox
 * through whichever of the NXP KU84, Atmel, DSP and CSR stages the product's configInfo enables,
 * in that order. The worker talks to each device over an rs232Device, while ReadUSBData and
 * ProcessUSBData parse replies on the receive side and report back through the transferComplete
 * and deviceInfo fields, which the worker polls in sleep loops. Two System.Timers timers animate
 * per-device progress and a blinking status bar, and both stop themselves once overallUpgraded
 * turns true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using accyUtils;
using rs232;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.MainProcessor;
using apsUtils;
using Timer = System.Timers.Timer;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for Upgrade.xaml
    /// </summary>
    public partial class Upgrade : UserControl, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// True once a run has ended or no package applies. Both timer handlers stop their timer
        /// when they see it, and refreshBtn_Click sets it back to false only when at least one
        /// package is listed.
        /// </summary>
        private bool overallUpgraded = false;
        /// <summary>
        /// Static, so it is one flag shared by every Upgrade instance. It is set true when Start is
        /// clicked and false when the run ends, a precheck fails or a timer stops itself;
        /// getOverallUpgradeStatus exposes it.
        /// </summary>
        private static bool overallUpgrading = false;
        /// <summary>
        /// Set by cancelBtn_Click and read only at the top of each device's turn in upgradeProcess,
        /// so the device being flashed always finishes first. No code in this control sets it back
        /// to false.
        /// </summary>
        private bool cancelRemaining = false;
        /// <summary>
        /// Handshake flag between threads. ProcessUSBData sets it on the receive side when a DFU
        /// mode reply or an accepted write memory reply arrives; the worker clears it before each
        /// request and polls it to detect the reply.
        /// </summary>
        private bool transferComplete = false;
        /// <summary>
        /// Expected duration of one device's whole upgrade, in the same millisecond units passed to
        /// Thread.Sleep. It is the progress denominator in upgradeTimer_Elapsed and is recomputed
        /// for each device.
        /// </summary>
        private double totalUpgradeTime = 0;
        /// <summary>
        /// Milestone total that the worker builds up as stages finish. Each time it is copied into
        /// device.TimeElapsed it overrides what upgradeTimer_Elapsed accumulated, so progress snaps
        /// to the milestone.
        /// </summary>
        private ulong totalTimeElapsed = 0;
        /// <summary>
        /// The one serial connection in use at a time; ConnectRS232, DisconnectRS232 and
        /// ResetConnection all replace it by ref, and ReadUSBData is attached to and detached from
        /// whichever object it currently holds.
        /// </summary>
        private rs232Device upgradeDevice = null;
        /// <summary>
        /// Status bar TextBlock supplied from outside this control. UpdateStatusBar writes to it
        /// without a null check, so it must be assigned before a refresh or an upgrade starts.
        /// </summary>
        public TextBlock sbControl = null;
        /// <summary>
        /// Tick count for statusBarTimer_Elapsed: even values show the warning and odd values blank
        /// it.
        /// </summary>
        private int sbCounter = 0;
        /// <summary>
        /// Reply data set by ProcessUSBData: the checksum bytes of a 0x86 reply, a one-byte marker
        /// for a 0xC1 reply, or null for the listed non-zero packet types. The worker nulls it
        /// before a request and then polls for a non-null value.
        /// </summary>
        private byte[] deviceInfo = null;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Builds the XAML-defined controls; ProductNode should be set only after this runs,
        /// because its setter raises Click on refreshBtn.
        /// </summary>
        public Upgrade()
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Lets other code ask, without an instance, whether an upgrade run is in progress; the
        /// flag is true from the Start click until the run ends or a precheck fails.
        /// </summary>
        public static bool getOverallUpgradeStatus()
        {
            return overallUpgrading;
        }
        #endregion Methods

        #region Properties
        private GroupNode productNode;
        /// <summary>
        /// Product whose packages and configuration drive everything here; its ProductID is the key
        /// into Main.upakList and Main.configInfo. Assigning it runs a full package refresh through
        /// OnPropertyChanged.
        /// </summary>
        public GroupNode ProductNode
        {
            get { return productNode; }
            set
            {
                productNode = value;
                OnPropertyChanged("ProductNode");
            }
        }

        private string groupName;
        /// <summary>
        /// Raises change notification only; no other code in this control reads it.
        /// </summary>
        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        private List<DeviceNode> devicelist;
        /// <summary>
        /// Read by refreshBtn_Click only for its first entry's Version, and only when the product
        /// filters packages by hardware revision. The upgrade itself iterates GroupListBox.Items
        /// instead.
        /// </summary>
        public List<DeviceNode> DeviceList
        {
            get { return devicelist; }
            set
            {
                devicelist = value;
                OnPropertyChanged("DeviceList");
            }
        }
        #endregion Properties

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bindings, then for ProductNode alone raises Click on refreshBtn. RaiseEvent
        /// runs refreshBtn_Click synchronously on this thread, so the ProductNode setter does not
        /// return until the package search has finished. Exceptions are shown with their stack
        /// trace instead of reaching the setter's caller.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            try
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }

                if (propertyName == "ProductNode")
                {
                    refreshBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
        #endregion Event

        #region Serial Port Handling
        /// <summary>
        /// Handler attached to upgradeDevice.dataReceivedEvent. It reads exactly the number of
        /// bytes available when BytesToRead is sampled and hands them to ProcessUSBData; bytes that
        /// arrive later are left for the next event. Errors are marshalled to the UI thread through
        /// the dispatcher.
        /// </summary>
        private void ReadUSBData(object sender, EventArgs ea)
        {
            try
            {
                int dataLength = 0;
                byte[] buffer = null;
                if ((dataLength = ((SerialPort)sender).BytesToRead) > 0)
                {
                    buffer = new byte[dataLength];
                    ((SerialPort)sender).Read(buffer, 0, dataLength);
                    if (buffer != null)
                    {
                        ProcessUSBData(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Scans one received block for ACMP packets, rebuilds each packet, checks its CRC and
        /// turns recognised replies into the transferComplete and deviceInfo signals that
        /// upgradeProcess waits on. Only the bytes of this one read are parsed, and no bytes are
        /// kept between calls.
        /// </summary>
        private void ProcessUSBData(byte[] rxBuffer)
        {
            try
            {
                byte byteData = 0x00;
                byte transactionID = 0x00;
                byte packetType = 0x00;
                UInt16 ACMPId = 0;
                UInt16 ACMPTransId = 0;
                UInt16 ACMPLength = 0;
                UInt16 RxCRC = 0x0000;
                UInt16 CRC = 0xFFFF;
                int recvBufferIdx = 0;
                int recvBufferLen = rxBuffer.Length;

                // The read helpers take the index and the remaining length by ref, and the loop
                // ends as they bring recvBufferLen down. A matched packet consumes all of its
                // bytes, and any other byte is dropped by the single read at the bottom.
                while (recvBufferLen > 0)
                {
                    if (AccyUtils.buffer_peek_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData) == 0) // If peek byte succeeds
                    {
                        if ((byteData == 0xF8) || (byteData == 0xFB)) // If byte is a 2 or 5 byte ACMP ID
                        {
                            AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPId); // Read 2 byte ACMP ID

                            // Only the two-byte ID 0xF800 is handled. For any other ID the two
                            // bytes just read are skipped and scanning resumes with the next byte.
                            if (ACMPId != 0xF800)
                            {
                                continue;
                            }

                            AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref packetType);    // Read byte packet Type
                            AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref transactionID); // Read byte transaction ID
                            AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPTransId); // Read 2 byte ACMP transaction ID
                            AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref ACMPLength);  // Read 2 byte ACMP length

                            // Create packet to store ACMP information
                            byte[] recvDataPacket = new byte[10 + ACMPLength];
                            AccyUtils.writeUInt16(recvDataPacket, 0, ACMPId);       // Store 2 byte ACMP ID
                            AccyUtils.writeByte(recvDataPacket, 2, packetType);     // Store byte packet Type
                            AccyUtils.writeByte(recvDataPacket, 3, transactionID);  // Store byte transaction ID
                            AccyUtils.writeUInt16(recvDataPacket, 4, ACMPTransId);  // Store 2 byte ACMP transaction ID
                            AccyUtils.writeUInt16(recvDataPacket, 6, ACMPLength);   // Store 2 byte ACMP length

                            // Copies the ACMPLength payload bytes to offsets 8 onward. Example:
                            // ACMPLength 3 gives a 13-byte packet with the header at 0–7, the
                            // payload at 8–10 and the CRC at 11–12.
                            for (int idx = 0; idx < ACMPLength; idx++)
                            {
                                AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData);     // Read remaining ACMP bytes
                                AccyUtils.writeByte(recvDataPacket, idx + 8, byteData);         // Store remaining ACMP bytes
                            }

                            AccyUtils.buffer_read_u16(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref RxCRC);        // Read 2 byte CRC
                            AccyUtils.writeUInt16(recvDataPacket, ACMPLength + 8, RxCRC);                                   // Store 2 byte CRC
                            // The CRC is seeded with 0xFFFF and covers the 8 header bytes and the
                            // payload, but not the two received CRC bytes; in the 13-byte example
                            // it covers bytes 0–10. A mismatch drops the packet without touching
                            // either signal.
                            CRC = AccyUtils.CalculateCRC(recvDataPacket, ACMPLength + 8, 0xFFFF); // Calculate CRC

                            // Drop the packet if the CRCs don't match
                            if (CRC != RxCRC)
                            {
                                continue;
                            }

                            // Only packet type 0x00 carries replies that the worker uses.
                            // recvDataPacket[8] is the first payload byte and selects the kind of
                            // reply.
                            switch (packetType)
                            {
                                case 0x00:
                                    switch (recvDataPacket[8])
                                    {
                                        case (byte)0x81: // Test mode reply
                                            break;
                                        case (byte)0x86: // Firmware checksum query reply
                                            // Byte 14 gives the count of checksum bytes that
                                            // follow from byte 15. The worker turns them into a
                                            // hex string and matches it against each
                                            // atmelFWChecksum. A count that runs past the end of
                                            // the packet makes Array.Copy throw, which the catch
                                            // below reports.
                                            deviceInfo = new byte[recvDataPacket[14]];
                                            Array.Copy(recvDataPacket, 15, deviceInfo, 0, recvDataPacket[14]);
                                            break;
                                        case (byte)0xC1: // DFU mode reply
                                            // Sets both signals. transferComplete ends the DFU
                                            // waits of the built-in Atmel transfer and the DSP
                                            // stage. The non-null one-byte deviceInfo, copied from
                                            // the packet-type byte at index 2 (0x00 in this
                                            // branch), ends the CSR enter-mode retry loop.
                                            transferComplete = true;
                                            deviceInfo = new byte[1];
                                            Array.Copy(recvDataPacket, 2, deviceInfo, 0, 1);
                                            break;
                                        case (byte)0xFD: // Write memory reply
                                            // recvDataPacket[9] is the status byte that follows
                                            // the 0xFD reply code. Any status outside the listed
                                            // ones leaves transferComplete false, so the worker's
                                            // five-second wait runs out and counts as a failure.
                                            if ((recvDataPacket[9] == (byte)0x00) || // OK
                                                (recvDataPacket[9] == (byte)0x02) || // DATA8
                                                (recvDataPacket[9] == (byte)0x03) || // DATA16
                                                (recvDataPacket[9] == (byte)0x04) || // DATA32
                                                (recvDataPacket[9] == (byte)0x05) || // DATA64
                                                (recvDataPacket[9] == (byte)0x06))   // CHECKSUM
                                            {
                                                transferComplete = true;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    break;
                                // Packet types 0x01–0x13, except 0x0A, discard any stored
                                // deviceInfo, so a pending checksum or CSR wait keeps polling.
                                // 0x0A and types above 0x13 are ignored.
                                case 0x01:
                                case 0x02:
                                case 0x03:
                                case 0x04:
                                case 0x05:
                                case 0x06:
                                case 0x07:
                                case 0x08:
                                case 0x09:
                                case 0x0B:
                                case 0x0C:
                                case 0x0D:
                                case 0x0E:
                                case 0x0F:
                                case 0x10:
                                case 0x11:
                                case 0x12:
                                case 0x13:
                                    deviceInfo = null;
                                    break;
                                default:
                                    break;
                            }

                            // The whole packet has been consumed, so scanning restarts at the byte
                            // after its CRC without the single-byte skip below.
                            continue;
                        }
                    }
                    // Drops one byte that did not start a packet, or that the peek could not read,
                    // so the scan resynchronises byte by byte.
                    AccyUtils.buffer_read_u8(rxBuffer, ref recvBufferIdx, ref recvBufferLen, ref byteData);
                }
            }
            catch (Exception ex)
            {
                // The "device is not connected" error is silenced by comparing its trimmed message
                // text. Every other error is shown on the UI thread.
                if (ex.Message.Trim() != "The device is not connected.")
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            }
        }

        #endregion Serial Port Handling

        #region Upgrade Controls
        /// <summary>
        /// Button event to search for upgrade packages
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds fwVersionCbo from Main.upakList for this product and puts the buttons into
            // either the Start or the Close state. It runs on the UI thread, also when triggered
            // by setting ProductNode, so the window waits while Main.SearchUpgradePackages runs
            // inline.
            try
            {
                // Clear out list of supported versions
                if (productNode.UpakList != null)
                {
                    productNode.UpakList.Clear();
                }
                UpdateStatusBar("SEARCHING FOR UPGRADE PACKAGES", Brushes.Green);
                // The search message stays on the status bar for the whole search and is cleared
                // as soon as the search returns; Main.upakList is read for this product only
                // afterwards.
                Main.SearchUpgradePackages();
                UpdateStatusBar(string.Empty, null);

                // Get supported versions for this product from the supported versions dictionary
                productNode.UpakList = Main.upakList[productNode.ProductID];

                // Clear previous versions
                fwVersionCbo.Items.Clear();

                // Two cases lead to the same Close state: no package list at all (the else branch
                // below), or a list in which every entry fails the hardware-revision filter.
                if (productNode.UpakList != null && productNode.UpakList.Count > 0)
                {
                    // Populate firmware versions combobox
                    foreach (PackageInfo upakInfo in productNode.UpakList)
                    {
                        // With hwRev set, a package is listed only when getHardwareRevision of its
                        // version equals that of DeviceList[0].Version. If DeviceList is null,
                        // nothing matches, so the Close state follows even though packages exist.
                        if (Main.configInfo[productNode.ProductID].hwRev == true)
                        {
                            if (DeviceList != null && Main.getHardwareRevision(DeviceList[0].Version) == Main.getHardwareRevision(upakInfo.version))
                            {
                                fwVersionCbo.Items.Add(upakInfo.upakName);
                            }
                        }
                        else
                        {
                            fwVersionCbo.Items.Add(upakInfo.upakName);
                        }
                    }

                    // Show that no upgrade packages were found if none matched
                    if (fwVersionCbo.Items.Count > 0)
                    {
                        // Selecting the first entry gives startBtn_Click a SelectedItem to pass
                        // on. Setting overallUpgraded to false re-arms the timers' stop condition
                        // for the next run.
                        fwVersionCbo.SelectedIndex = 0;
                        fwVersionCbo.IsEnabled = true;
                        startBtn.Content = "Start";
                        startBtn.ToolTip = "Start upgrading device firmware";
                        overallUpgraded = false;
                    }
                    else
                    {
                        // With the combobox disabled and startBtn showing Close, the placeholder
                        // text can never be started as a package name. Main.EnableClose then lets
                        // the window be closed.
                        fwVersionCbo.Items.Add("No upgrade packages found");
                        fwVersionCbo.SelectedIndex = 0;
                        fwVersionCbo.IsEnabled = false;
                        startBtn.Content = "Close";
                        startBtn.ToolTip = "Close the current window";
                        cancelBtn.IsEnabled = false;
                        overallUpgraded = true;
                        Main.EnableClose();
                    }
                }
                else
                {
                    if (!fwVersionCbo.Items.Contains("No upgrade packages found"))
                    {
                        fwVersionCbo.Items.Add("No upgrade packages found");
                        fwVersionCbo.SelectedIndex = 0;
                    }
                    fwVersionCbo.IsEnabled = false;
                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    Main.EnableClose();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Button event to start/close upgrade packages
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void startBtn_Click(object sender, RoutedEventArgs e)
        {
            // One button serves two roles, chosen by its Content text: "Start" begins a run and
            // any other text closes everything through Main.CloseAll. Start, the version list and
            // Refresh are disabled before the work is queued, so a second click cannot start
            // another run.
            try
            {
                // Check if Start button is enabled
                if (((Button)sender).Content.ToString() == "Start")
                {
                    startBtn.IsEnabled = false;
                    fwVersionCbo.IsEnabled = false;
                    refreshBtn.IsEnabled = false;

                    // Cancelling only takes effect between devices, so it is offered only when the
                    // group holds more than one device.
                    if (this.GroupListBox.Items.Count > 1)
                    {
                        cancelBtn.IsEnabled = true;
                    }

                    // Start upgrading all devices in group asynchronously
                    overallUpgrading = true;
                    // upgradeProcess runs on a thread-pool thread; the selected package name is
                    // passed as text.
                    ThreadPool.QueueUserWorkItem(upgradeProcess, fwVersionCbo.SelectedItem.ToString(), false);
                }
                else // Close button
                {
                    Main.CloseAll();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Button event to cancel remaining devices upgrade
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation, then only raises cancelRemaining. The current device keeps
            // running, and upgradeProcess stops before the next one. The button is then disabled,
            // since the request cannot be withdrawn.
            try
            {
                if (CustomMessageBox.Show(Main.MainHandler.WPFHandler, "A device is currently being upgraded.\nAre you sure you want to finish upgrading the current device \nand then cancel upgrading of the remaining devices?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    cancelRemaining = true;
                    cancelBtn.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
        #endregion Upgrade Controls

        #region Timers
        /// <summary>
        /// Used for refreshing the progress bar in the APS form
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void upgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread at the 500 ms Interval set in upgradeProcess. Each tick adds
            // the interval to every listed device's TimeElapsed. For the device that is upgrading,
            // it sets progress to TimeElapsed / totalUpgradeTime × 100; for example, 45,000 of
            // 90,000 gives 50. Because the worker overwrites TimeElapsed at milestones, progress
            // follows the ticks between milestones and jumps at them.
            try
            {
                // Go through each device in the list
                foreach (DeviceNode device in this.GroupListBox.Items)
                {
                    // Devices that are not upgrading still accumulate time here, but their
                    // progress and status are left unchanged.
                    device.TimeElapsed += (ulong)((Timer)sender).Interval;

                    if (device.IsDeviceUpgrading == true)
                    {
                        device.ProgressValue = (device.TimeElapsed / totalUpgradeTime) * 100;
                        device.ImagePath = @"Images\Hourglass.png";
                        device.StatusMessage = "The device is currently upgrading.  Please DO NOT interrupt or the device will become inoperable.";
                    }
                }

                // The timer is stopped from inside its own handler, not by the worker. The final
                // tick of a run also clears overallUpgrading and refreshes Main's tree view.
                if (overallUpgraded == true)
                {
                    ((Timer)sender).Stop();
                    overallUpgrading = false;
                    Main.UpdateTreeView();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Used to reset status bar timer in the APS form
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void statusBarTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Blinks the warning once a second while a run is active: even ticks show it and odd
            // ticks clear it. statusBarTimer is never stopped per device, only here once
            // overallUpgraded is true, and that last tick also clears the text.
            try
            {
                // Stop timer if device is done upgrading
                if (overallUpgraded == true)
                {
                    ((Timer)sender).Stop();
                    overallUpgrading = false;
                    UpdateStatusBar(string.Empty, null);
                }
                else
                {
                    if (sbCounter % 2 == 0)
                    {
                        UpdateStatusBar("UPGRADING DEVICE...DO NOT CONNECT OR DISCONNECT ANY USB CABLES!!!", Brushes.Green);
                    }
                    else
                    {
                        UpdateStatusBar(string.Empty, null);
                    }
                    // The modulo keeps the counter below int.MaxValue: from int.MaxValue − 1 the
                    // next value is 0, so the parity pattern restarts without overflow.
                    sbCounter = (sbCounter + 1) % int.MaxValue;
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Used to check if SPI driver wizard needs to be restarted
        /// 
        /// </summary>
        /// <param name="sender"></param>
        private static void csrDriverTimer_Elapsed(object sender)
        {
            // Polls every 250 ms while CSR upgrade attempts run. If a window with that title
            // exists and any of its child controls shows the "No USB BlueCore modules" text, it
            // stops its own timer and kills every DFUWizard process. Being static, it uses only
            // its arguments, and it shows errors directly from the timer thread.
            try
            {
                IntPtr mainWindow = AccyUtils.FindWindow(null, "BlueCore Device Firmware Upgrade Wizard");
                if (mainWindow != IntPtr.Zero)
                {
                    // The child handles are collected with a limit argument of 100, and the text
                    // of each one is checked; the first match ends the scan.
                    List<IntPtr> firstAllChildrenWindows = AccyUtils.GetAllChildrenWindowHandles(mainWindow, 100);

                    for (int i = 0; i < firstAllChildrenWindows.Count; i++)
                    {
                        if (AccyUtils.GetControlText(firstAllChildrenWindows[i]).Contains("No USB BlueCore modules could be found connected to your computer"))
                        {
                            ((Timer)sender).Stop();

                            foreach (Process driverProcess in Process.GetProcessesByName("DFUWizard"))
                            {
                                driverProcess.Kill();
                            }

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Used to check manual reset message
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        private static void csrManualResetTimer_Elapsed(object sender, DeviceNode device)
        {
            // Attached only when csrManualReset is configured. It reads the last child of the
            // wizard's first child panel; when that text reports the return to run-time mode, it
            // stops the timer, marks the captured device upgraded and kills DFUWizard. The CSR
            // retry loop in upgradeProcess breaks once IsDeviceUpgraded is true and fails the
            // device if it is still false afterwards.
            try
            {
                IntPtr mainWindow = AccyUtils.FindWindow(null, "BlueCore Device Firmware Upgrade Wizard");
                if (mainWindow != IntPtr.Zero)
                {
                    List<IntPtr> firstAllChildrenWindows = AccyUtils.GetAllChildrenWindowHandles(mainWindow, 100);

                    //searching for main panel in mainwindow
                    if (firstAllChildrenWindows != null && firstAllChildrenWindows.Count > 0)
                    {
                        List<IntPtr> secondAllChildrenWindows = AccyUtils.GetAllChildrenWindowHandles(firstAllChildrenWindows[0], 100);

                        if (secondAllChildrenWindows != null && secondAllChildrenWindows.Count > 0)
                        {
                            string labelText = AccyUtils.GetControlText(secondAllChildrenWindows[secondAllChildrenWindows.Count - 1]);

                            if (labelText.Contains("Attempting to return to run-time mode."))
                            {
                                ((Timer)sender).Stop();
                                device.IsDeviceUpgraded = true;

                                foreach (Process driverProcess in Process.GetProcessesByName("DFUWizard"))
                                {
                                    driverProcess.Kill();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Upgrade Process
        /// <summary>
        /// Determines correct upgrade procedure for specific device
        /// 
        /// </summary>
        /// <param name="fwVersion">Target firmware version</param>
        public void upgradeProcess(string fwVersion)
        {
            // Worker for one run, queued by startBtn_Click with the selected package name. It
            // first validates the environment and the package files, returning with the Close
            // state at the first failure. It then upgrades each DeviceNode in GroupListBox in turn
            // through the enabled stages. A stage failure marks that device and moves on to the
            // next; an FZapExceptionClass from the NXP stage ends the whole run.
            DeviceNode selectedDevice = null;

            // Only the first device is looked up in advance; the error details of the early checks
            // below are attached to it.
            if (GroupListBox.Items.Count > 0)
            {
                selectedDevice = GroupListBox.Items[0] as DeviceNode;
            }
            else
            {
                // Dispatcher.Invoke waits for the UI thread to run the block, so the Close state
                // and flags are in place before this worker returns.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The selected device is not valid or no longer connected.\nPlease disconnect and reconnect the USB cable, \nselect the device to upgrade, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    startBtn.IsEnabled = true;
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    overallUpgrading = false;
                    Main.EnableClose();
                }));
                return;
            }

            // Check that Atmel Flip is installed for Atmel devices
            if (Main.configInfo[productNode.ProductID].atmel == true)
            {
                // Atmel products need Atmel Flip. The first FLIP_PATHS key found under
                // HKEY_LOCAL_MACHINE supplies its install path, and batchisp.exe must exist in
                // that path's bin folder; either failure shows the same message.
                RegistryKey rk = null;
                // Check Flip registry if it exists
                foreach (string path in AppConstants.FLIP_PATHS)
                {
                    rk = Registry.LocalMachine.OpenSubKey(path);

                    if (rk != null) break;
                }

                if (rk == null)
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                        selectedDevice.ErrorNumber = (int)Errors.FLIP_NOT_INSTALLED;
                        selectedDevice.ImagePath = @"Images\Error.png";
                        selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.";
                        startBtn.Content = "Close";
                        startBtn.ToolTip = "Close the current window";
                        startBtn.IsEnabled = true;
                        cancelBtn.IsEnabled = false;
                        overallUpgraded = true;
                        overallUpgrading = false;
                        Main.EnableClose();
                    }));
                    return;
                }
                else
                {
                    string flipPath = (string)rk.GetValue("Path");
                    rk.Close();
                    if (!File.Exists(flipPath + @"\bin\batchisp.exe"))
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            selectedDevice.ErrorNumber = (int)Errors.FLIP_NOT_INSTALLED;
                            selectedDevice.ImagePath = @"Images\Error.png";
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }
            }

            // Update install environment to proper location, this application might run as a different user
            Environment.CurrentDirectory = AppConstants.DEFAULT_INSTALL_DIR;

            // The package is found by matching its upakName against the combobox text that
            // startBtn_Click passed in.
            PackageInfo fwUpak = null;

            // Find the correct package from the user selection
            foreach (PackageInfo upak in productNode.UpakList)
            {
                if (fwVersion == upak.upakName)
                {
                    fwUpak = upak;
                    break;
                }
            }

            // Verify that the upgrade files are available
            if (Main.configInfo[productNode.ProductID].atmel == true && fwUpak.atmelInfo.Length > 0)
            {
                // Every Atmel firmware file must exist, and its MD5 from
                // Main.RetrieveMD5HashFromFile must equal the package's atmelFileChecksum. A
                // single mismatch rejects the whole package before any device is touched.
                for (int i = 0; i < fwUpak.atmelInfo.Length; i++)
                {
                    string file = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.atmelInfo[i].atmelFWName;

                    if (!File.Exists(file) || Main.RetrieveMD5HashFromFile(file) != fwUpak.atmelInfo[i].atmelFileChecksum)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            selectedDevice.ErrorNumber = (int)Errors.UPGRADE_PACKAGE_NOT_VALID;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }
            }

            // With the external tool, each Atmel file must also pass AccyUtils.HexFileIsValid, in
            // addition to the MD5 test above.
            if (Main.configInfo[productNode.ProductID].atmel == true && Main.configInfo[productNode.ProductID].atmelExtTool == true)
            {
                for (int j = 0; j < fwUpak.atmelInfo.Length; j++)
                {
                    if (!AccyUtils.HexFileIsValid(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.atmelInfo[j].atmelFWName))
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Firmware file is either corrupted or in the wrong format!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            selectedDevice.ErrorNumber = (int)Errors.ATMEL_FIRMWARE_INVALID;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Firmware file is either corrupted or in the wrong format!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }
            }

            // The CSR, DSP and NXP files are checked only when the package names one; a null file
            // name skips the check for that kind.
            if (Main.configInfo[productNode.ProductID].csr == true)
            {
                if (fwUpak.csrFWName != null)
                {
                    if (!File.Exists(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.csrFWName) || Main.RetrieveMD5HashFromFile(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.csrFWName) != fwUpak.csrChecksum)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            selectedDevice.ErrorNumber = (int)Errors.UPGRADE_PACKAGE_NOT_VALID;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }
            }

            if (Main.configInfo[productNode.ProductID].dsp == true)
            {
                if (fwUpak.dspFWName != null)
                {
                    if (!File.Exists(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.dspFWName) || Main.RetrieveMD5HashFromFile(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.dspFWName) != fwUpak.dspChecksum)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                            selectedDevice.ErrorNumber = (int)Errors.UPGRADE_PACKAGE_NOT_VALID;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }
            }

            // Unlike the other checks, this failure leaves the device's error fields unset and
            // shows only the message box and the Close state.
            if (Main.configInfo[productNode.ProductID].nxpku84 == true)
            {
                if (fwUpak.nxpku84FWName != null &&
                    (!File.Exists(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.nxpku84FWName) ||
                    Main.RetrieveMD5HashFromFile(AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.nxpku84FWName) != fwUpak.nxpku84Checksum))
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);

                        startBtn.Content = "Close";
                        startBtn.ToolTip = "Close the current window";
                        startBtn.IsEnabled = true;
                        cancelBtn.IsEnabled = false;
                        overallUpgraded = true;
                        overallUpgrading = false;
                        Main.EnableClose();
                    }));
                    return;
                }
            }

            // Create Timers
            Timer upgradeTimer = new System.Timers.Timer();
            // The upgrade timer ticks every 500 ms, and its Interval is also the amount each tick
            // adds to TimeElapsed.
            upgradeTimer.Interval = 500;
            upgradeTimer.Elapsed += new ElapsedEventHandler(upgradeTimer_Elapsed);

            Timer statusBarTimer = new System.Timers.Timer();
            statusBarTimer.Interval = AppConstants.ONE_SECOND;
            statusBarTimer.Elapsed += new ElapsedEventHandler(statusBarTimer_Elapsed);

            // The two 250 ms timers get their Elapsed handlers only inside the CSR stage, where
            // the handlers are attached and removed around each attempt.
            Timer csrDriverTimer = new System.Timers.Timer();
            csrDriverTimer.Interval = 250;

            Timer manualResetTimer = new System.Timers.Timer();
            manualResetTimer.Interval = 250;

            upgradeDevice = null;

            string fwPath = string.Empty;

            // timeKeeper and retryCount are shared by every stage's wait and retry loops. Several
            // failure tests read the value a loop left behind, so each loop sets them to zero
            // before use.
            int timeKeeper = 0;

            int retryCount = 0;

            // The firmware file being sent; the device's catch closes it
            FileStream fs = null;

            // Iterate through group listbox to upgrade
            foreach (DeviceNode device in this.GroupListBox.Items)
            {
                try
                {
                    // Both flags are cleared first, so a device from an earlier run starts
                    // unmarked. IsDeviceUpgrading becomes true only once the device is found in
                    // CDC mode.
                    device.IsDeviceUpgrading = false;
                    device.IsDeviceUpgraded = false;

                    // Check if upgrades should be cancelled
                    if (cancelRemaining == true)
                    {
                        // Leaves this device and all later ones unstarted, with no error status
                        // set on them.
                        break;
                    }

                    // Get list of serial devices before connecting to the device
                    Dictionary<string, string> portsListBefore = new Dictionary<string, string>();
                    // This snapshot is taken before the device is touched. The Atmel external-tool
                    // stage compares it later with a new one to find a port the device may have
                    // moved to.
                    AccyUtils.GetUSBDevicesList(Main.supDevicesDict, ref portsListBefore);

                    // Wait for holding down back button to timeout
                    Thread.Sleep((int)AppConstants.ONE_SECOND);

                    // If device is in atmel mode, start upgrading device
                    // For multiple devices, the atmap device may not have switched to ATMEL CDC Mode yet.
                    if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName) == true)
                    {
                        // The per-device counters restart here, so each device's progress runs
                        // from zero.
                        upgradeDevice = null;
                        totalTimeElapsed = 0;
                        device.TimeElapsed = 0;
                        // Both timers are started again for each device. Calling Start on a timer
                        // that is already running leaves it running.
                        upgradeTimer.Start();
                        statusBarTimer.Start();

                        device.IsDeviceUpgrading = true;
                        totalUpgradeTime = 0;

                        // Add up expected upgrade timer for each device
                        if (Main.configInfo[productNode.ProductID].atmel == true)
                        {
                            // Each enabled stage adds a fixed entry time, its configured upgrade
                            // time and 40 s for the reset. Example, taking ONE_SECOND as 1000,
                            // with Atmel and CSR enabled, atmelUpgradeTime 30,000 and
                            // csrUpgradeTime 60,000: 90,000 + 120,000 = 210,000 ms.
                            totalUpgradeTime += AppConstants.ONE_SECOND * 20 + Main.configInfo[productNode.ProductID].atmelUpgradeTime + AppConstants.ONE_SECOND * 40;
                        }

                        if (Main.configInfo[productNode.ProductID].csr == true)
                        {
                            totalUpgradeTime += AppConstants.ONE_SECOND * 20 + Main.configInfo[productNode.ProductID].csrUpgradeTime + AppConstants.ONE_SECOND * 40;
                        }

                        if (Main.configInfo[productNode.ProductID].dsp == true)
                        {
                            totalUpgradeTime += AppConstants.ONE_SECOND * 5 + Main.configInfo[productNode.ProductID].dspUpgradeTime + AppConstants.ONE_SECOND * 40;
                        }

                        if (Main.configInfo[productNode.ProductID].nxpku84 == true)
                        {
                            totalUpgradeTime += AppConstants.ONE_SECOND * 20 + Main.configInfo[productNode.ProductID].nxpku84UpgradeTime + AppConstants.ONE_SECOND * 40;
                        }

                        // Test for NXP KU84 upgrade first
                        if (Main.configInfo[productNode.ProductID].nxpku84 == true)
                        {
                            // NXP KU84 stage: the device is sent the same enter-DFU command as the
                            // Atmel stage, then disconnected, then flashed through FZapProcessor
                            // using its port name.
                            upgradeDevice = null;

                            Queue<string> fwPaths = new Queue<string>();

                            // Connect to device on serial port
                            bool connected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, Parity.None, StopBits.One);
                            // The two-second pause after connecting is taken whether or not the
                            // connection succeeded.
                            Thread.Sleep((int)AppConstants.TWO_SECONDS);

                            if (connected == true)
                            {
                                try
                                {
                                    // The handler is attached only while the DFU command is sent.
                                    // No reply is waited for here; success is judged by polling
                                    // IsDeviceInNxpDFUMode below.
                                    upgradeDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                                    fwPath = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.nxpku84FWName;
                                    fwPaths.Enqueue(fwPath);

                                    // Send Atmel enter DFU mode command
                                    AccyUtils.EnterAtmelDFUMode(upgradeDevice);

                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);

                                    Thread.Sleep((int)AppConstants.ONE_SECOND / 2);

                                    AccyUtils.DisconnectRS232(ref upgradeDevice);

                                    // Polls once a second, at most 20 times. Example: if the mode
                                    // is seen on the third check, the loop leaves timeKeeper at 2
                                    // seconds and the failure branch is skipped.
                                    timeKeeper = 0;

                                    while (timeKeeper < AppConstants.ONE_SECOND * 20)
                                    {
                                        if (AccyUtils.IsDeviceInNxpDFUMode() == true)
                                        {
                                            break;
                                        }

                                        Thread.Sleep((int)AppConstants.ONE_SECOND);

                                        timeKeeper += (int)AppConstants.ONE_SECOND;
                                    }

                                    // If timekeeper reaches max, this means the device didn't switch over in time
                                    if (AccyUtils.IsDeviceInNxpDFUMode() == false || timeKeeper == AppConstants.ONE_SECOND * 20)
                                    {
                                        // Fails when the device is not in NXP DFU mode now or the
                                        // loop used up all 20 polls. A device that appears after
                                        // the last poll still fails, because timeKeeper is then at
                                        // the limit.
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = @"Images\Error.png";
                                        device.ErrorNumber = (int)Errors.NOT_IN_NXP_KU84_DFU_MODE;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        continue;
                                    }
                                    else
                                    {
                                        // Add a fixed time for sending the DFU mode command
                                        totalTimeElapsed += AppConstants.ONE_SECOND * 20;
                                        device.TimeElapsed = totalTimeElapsed;

                                        // Each attempt builds a new FZapProcessor on the same
                                        // port, and a status of 0 means success. On failure, a
                                        // device still in DFU mode is retried after 5 s with
                                        // progress wound back to the 20-second mark. A device that
                                        // has left DFU mode ends the loop, and the check after the
                                        // loop reports it.
                                        for (retryCount = 0; retryCount < AppConstants.MAX_UPGRADE_RETRIES; retryCount++)
                                        {
                                            // Create FZapProcessor for upgrading
                                            FZapProcessor fProcessor = new FZapProcessor(Platform.LogicalChannelCOM, device.PortName, null, null);

                                            int flashStatus = fProcessor.FlashRadio(null, fwPaths);
                                            Thread.Sleep((int)AppConstants.ONE_SECOND * 2);

                                            if (flashStatus == 0)
                                            {
                                                // Completely upgraded
                                                totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].nxpku84UpgradeTime;
                                                device.TimeElapsed = totalTimeElapsed;
                                                device.IsDeviceUpgraded = true;

                                                // Add a fixed time to take account for device reset
                                                totalTimeElapsed += AppConstants.ONE_SECOND * 40;
                                                device.TimeElapsed = totalTimeElapsed;

                                                // Send manual reset command
                                                fProcessor.ResetRadio(null);

                                                // Always true here, because it was set just above,
                                                // so a successful flash ends the retries.
                                                if (device.IsDeviceUpgraded == true)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                if (AccyUtils.IsDeviceInNxpDFUMode() == false)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    Thread.Sleep((int)AppConstants.ONE_SECOND * 5);

                                                    totalTimeElapsed = AppConstants.ONE_SECOND * 20;
                                                    device.TimeElapsed = totalTimeElapsed;
                                                }
                                            }
                                        }

                                        // retryCount reaches MAX_UPGRADE_RETRIES only when every
                                        // attempt failed. A break on success leaves it lower, and
                                        // a break after leaving DFU mode leaves IsDeviceUpgraded
                                        // false, so one of the two tests catches each failure.
                                        if (retryCount == AppConstants.MAX_UPGRADE_RETRIES || device.IsDeviceUpgraded == false)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = @"Images\Error.png";
                                            device.ErrorNumber = (int)Errors.NXP_KU84_NOT_SUCCESSFULLY_UPGRADED;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.If the device is not recognized by the APS, then it's unrecoverable and in need of repair.";
                                            continue;
                                        }
                                        // If device was successfully upgraded, continue with the next firmware
                                    }
                                }
                                catch (FZapExceptionClass upgradeException)
                                {
                                    upgradeTimer.Stop();
                                    device.ImagePath = @"Images\Error.png";
                                    // Error code 254 gets its own message, and any other FZap code
                                    // shows the exception's message. The break that follows ends
                                    // the run for all remaining devices, and IsDeviceUpgrading is
                                    // left as it was.
                                    if (upgradeException.ErrorCode == 254)
                                    {
                                        device.StatusMessage = "Error #" + upgradeException.ErrorCode.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade process is not licensed ";
                                    }
                                    else
                                    {
                                        device.StatusMessage = "Error #" + upgradeException.ErrorCode.ToString() + Environment.NewLine + "The device failed to upgrade!!!\n" + upgradeException.Message;
                                    }
                                    break; // Internal error, skip upgrading other devices
                                }
                            }
                            else
                            {
                                // A failed connection at the start of the NXP stage ends this
                                // device's turn before any other stage runs.
                                upgradeTimer.Stop();
                                device.IsDeviceUpgrading = false;
                                device.ImagePath = @"Images\Error.png";
                                device.ErrorNumber = (int)Errors.UNABLE_TO_CONNECT_FOR_NXP_KU84_UPGRADE;
                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                continue;
                            }
                        }

                        // Test for Atmel upgrade next
                        if (Main.configInfo[productNode.ProductID].atmel == true)
                        {
                            // Atmel stage: the port is opened again, and the same connection is
                            // used to choose the firmware file before either the external tool or
                            // the built-in transfer runs.
                            upgradeDevice = null;

                            // Connect to device on serial port
                            bool connected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, Parity.None, StopBits.One);
                            Thread.Sleep((int)AppConstants.TWO_SECONDS);

                            if (connected == true)
                            {
                                upgradeDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                                // With sendFactoryTest, the test mode command goes first and is
                                // given two seconds; its 0x81 reply is parsed but not used.
                                if (Main.configInfo[productNode.ProductID].sendFactoryTest)
                                {
                                    // Send Atmel enter test mode command
                                    AccyUtils.EnterAtmelTestMode(upgradeDevice);

                                    Thread.Sleep((int)AppConstants.ONE_SECOND * 2);
                                }

                                fwPath = string.Empty;

                                // Need to find the correct firmware to use for the device
                                if (Main.configInfo[productNode.ProductID].multipleVersions == true)
                                {
                                    // Send checksum request command
                                    deviceInfo = null;
                                    // deviceInfo was nulled just before this request, so a
                                    // non-null value below can only come from a reply parsed after
                                    // this point. The request carries the product's csCommand.
                                    AccyUtils.GetDeviceFWChecksum(upgradeDevice, Main.configInfo[productNode.ProductID].csCommand);

                                    // Wait 2 seconds for the response
                                    for (int idx = 0; idx < AppConstants.ONE_SECOND * 2; idx += 10)
                                    {
                                        // Polls every 10 ms for up to two seconds, stopping at the
                                        // first non-null deviceInfo.
                                        if (deviceInfo != null)
                                        {
                                            break;
                                        }
                                        Thread.Sleep(10);
                                    }

                                    // Search for correct firmware path
                                    if (deviceInfo != null)
                                    {
                                        // The device's checksum bytes are turned into a hex string
                                        // and matched by substring against each atmelFWChecksum;
                                        // the first file whose checksum text contains it is used.
                                        // No reply, or no match, leaves fwPath empty and fails the
                                        // device below.
                                        for (int i = 0; i < fwUpak.atmelInfo.Length; i++)
                                        {
                                            if (fwUpak.atmelInfo[i].atmelFWChecksum.Contains(AccyUtils.ByteArrayToHexString(deviceInfo)))
                                            {
                                                fwPath = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.atmelInfo[i].atmelFWName;
                                                break;
                                            }
                                        }
                                    }

                                    // A comparison result of 0 means fwPath is still empty, so no
                                    // firmware file matched. The connection is closed before
                                    // moving on to the next device.
                                    if (string.Compare(fwPath, string.Empty) == 0)
                                    {
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = @"Images\Error.png";
                                        device.ErrorNumber = (int)Errors.UNABLE_TO_DETERMINE_CHECKSUM;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade package is not supported for this device.\nPlease obtain a new upgrade package for this device and try again.";

                                        if (upgradeDevice != null)
                                        {
                                            upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            Thread.Sleep((int)AppConstants.ONE_SECOND);
                                        }

                                        continue;
                                    }
                                }
                                else
                                {
                                    // Without multipleVersions, the package's first Atmel file is
                                    // always used.
                                    fwPath = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.atmelInfo[0].atmelFWName;
                                }

                                // Check if device should be upgraded using Atmel tools or our own programming software
                                if (Main.configInfo[productNode.ProductID].atmelExtTool == true)
                                {
                                    // Send Atmel enter DFU mode command
                                    AccyUtils.EnterAtmelDFUMode(upgradeDevice);

                                    // In the external-tool path this connection is not used after
                                    // the DFU command: the handler is detached and the port
                                    // closed. Flashing goes through AccyUtils.UpgradeAtmel, and
                                    // leftover batchisp processes are killed on failure.
                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);

                                    Thread.Sleep((int)AppConstants.ONE_SECOND / 2);

                                    AccyUtils.DisconnectRS232(ref upgradeDevice);

                                    // Uses the same 20-poll wait and the same double test as the
                                    // NXP stage, with IsDeviceInAtmelDFUMode.
                                    timeKeeper = 0;

                                    // Check to see if device is into DFUmode
                                    while (timeKeeper < AppConstants.ONE_SECOND * 20)
                                    {
                                        if (AccyUtils.IsDeviceInAtmelDFUMode() == true)
                                        {
                                            break;
                                        }

                                        Thread.Sleep((int)AppConstants.ONE_SECOND);

                                        timeKeeper += (int)AppConstants.ONE_SECOND;
                                    }

                                    if (AccyUtils.IsDeviceInAtmelDFUMode() == false || timeKeeper == AppConstants.ONE_SECOND * 20)
                                    {
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = @"Images\Error.png";
                                        device.ErrorNumber = (int)Errors.NOT_IN_ATMEL_DFU_MODE;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        continue;
                                    }
                                    else
                                    {
                                        // Add a fixed time for sending the DFU mode command
                                        totalTimeElapsed += AppConstants.ONE_SECOND * 20;
                                        device.TimeElapsed = totalTimeElapsed;

                                        //Run upgrading process 5 times before giving up
                                        for (retryCount = 0; retryCount < AppConstants.MAX_UPGRADE_RETRIES; retryCount++)
                                        {
                                            // memSize is taken from the device's own product
                                            // entry, the other values from productNode's entry;
                                            // the configured atmelUpgradeTime is passed as well.
                                            bool atmelResult = AccyUtils.UpgradeAtmel(fwPath, Main.configInfo[device.Product.ProductID].memSize, Main.configInfo[productNode.ProductID].atmelUpgradeTime);
                                            Thread.Sleep((int)AppConstants.TWO_SECONDS);

                                            if (atmelResult == true)
                                            {
                                                totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime;
                                                device.TimeElapsed = totalTimeElapsed;

                                                // With atmelManualReset, the flash result alone
                                                // counts as success. Otherwise the device must
                                                // reappear in CDC mode on its port within 40
                                                // one-second polls.
                                                if (Main.configInfo[productNode.ProductID].atmelManualReset == true)
                                                {
                                                    device.IsDeviceUpgraded = true;
                                                }
                                                else
                                                {
                                                    timeKeeper = 0;

                                                    // Wait for device to switch back to atmel CDC mode
                                                    while (timeKeeper < AppConstants.ONE_SECOND * 40)
                                                    {
                                                        if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName) == true)
                                                        {
                                                            device.IsDeviceUpgraded = true;
                                                            break;
                                                        }

                                                        Thread.Sleep((int)AppConstants.ONE_SECOND);

                                                        timeKeeper += (int)AppConstants.ONE_SECOND;
                                                    }
                                                }

                                                // Add a fixed time to take account for device reset
                                                totalTimeElapsed += AppConstants.ONE_SECOND * 40;
                                                device.TimeElapsed = totalTimeElapsed;

                                                // Secondary check of reset, if the device still hasn't been found after a timeout, then it means it lost its com port during the reset
                                                if (device.IsDeviceUpgraded == false && timeKeeper == AppConstants.ONE_SECOND * 40)
                                                {
                                                    // Get list of serial devices after connecting to the device
                                                    Dictionary<string, string> portsListAfter = new Dictionary<string, string>();
                                                    // Reached only when every CDC poll missed. A second
                                                    // port list is taken and compared with the one
                                                    // recorded before the device was touched.
                                                    AccyUtils.GetUSBDevicesList(Main.supDevicesDict, ref portsListAfter);

                                                    // Compare the before/after dictionaries
                                                    List<string> newDevices = new List<string>();
                                                    CompareDevicesBeforeAndAfter(portsListBefore, portsListAfter, ref newDevices);

                                                    // Somehow the device switched over to a new com port, update necessary variables
                                                    if (newDevices.Count == 1)
                                                    {
                                                        // Exactly one new port is taken as the device's new
                                                        // port: its deviceNumDict entry moves from the old
                                                        // port name to the new one under device.Text, and
                                                        // the device counts as upgraded. With zero or
                                                        // several new ports the device stays not upgraded
                                                        // and fails after the loop.
                                                        if (Main.deviceNumDict.ContainsKey(device.PortName))
                                                        {
                                                            Main.deviceNumDict.Remove(device.PortName);
                                                        }

                                                        if (!Main.deviceNumDict.ContainsKey(newDevices[0]))
                                                        {
                                                            Main.deviceNumDict.Add(newDevices[0], device.Text);
                                                        }

                                                        device.IsDeviceUpgraded = true;
                                                    }
                                                }

                                                // A successful flash ends the retries whether or not
                                                // the device came back; the check after the loop
                                                // turns a missing device into a failure.
                                                break;
                                            }
                                            else
                                            {
                                                //Kill the process if the upgrade fails
                                                foreach (Process ps in Process.GetProcessesByName("batchisp"))
                                                {
                                                    // Any batchisp process left from the failed attempt
                                                    // is killed before the next decision.
                                                    ps.Kill();
                                                }

                                                // A device no longer in DFU mode is not retried, so
                                                // the loop ends and the check below reports the
                                                // failure. Otherwise the code waits 5 s and winds
                                                // progress back to the 20-second mark.
                                                if (AccyUtils.IsDeviceInAtmelDFUMode() == false)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    Thread.Sleep((int)AppConstants.ONE_SECOND * 5);

                                                    totalTimeElapsed = AppConstants.ONE_SECOND * 20;
                                                    device.TimeElapsed = totalTimeElapsed;
                                                }
                                            }
                                        }

                                        if (retryCount == AppConstants.MAX_UPGRADE_RETRIES || device.IsDeviceUpgraded == false)
                                        {
                                            // Kills the upgrade process if it's running 
                                            foreach (Process ps in Process.GetProcessesByName("batchisp"))
                                            {
                                                ps.Kill();
                                            }

                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = @"Images\Error.png";
                                            device.ErrorNumber = (int)Errors.ATMEL_NOT_SUCCESSFULLY_UPGRADED;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.If the device is not recognized by the APS, then it's unrecoverable and in need of repair.";
                                            continue;
                                        }
                                        // If device was successfully upgraded, continue with the next firmware
                                    }
                                }
                                else // Upgrade using our own programming code
                                {
                                    // Built-in path: the device is driven over this connection
                                    // with ACMP requests, and replies return through
                                    // ProcessUSBData as transferComplete. Each attempt repeats the
                                    // whole sequence: the DFU command, a first memory request at
                                    // address 0, the file in 128-byte writes with a CRC request
                                    // every 4096 bytes, then a final request. fs is the
                                    // method-level stream so that the device's catch can close it.
                                    fs = null;
                                    byte[] ACMP;
                                    bool retryUpgrade = false;

                                    // Run upgrading process 5 times before giving up
                                    retryCount = 0;
                                    // Each failure adds one to retryCount and, while attempts
                                    // remain, reconnects through ResetConnection and restarts from
                                    // the DFU command. A failed reconnect or the last allowed
                                    // failure ends the loop with retryUpgrade true.
                                    while (retryCount < AppConstants.MAX_UPGRADE_RETRIES)
                                    {
                                        retryUpgrade = false;

                                        transferComplete = false;

                                        // Send Atmel enter DFU mode command
                                        AccyUtils.EnterAtmelDFUMode(upgradeDevice);

                                        // It takes up to 20 seconds for the Atmel CDC device to jump to DFU mode
                                        // Check to see if device is into DFUmode
                                        for (timeKeeper = 0; timeKeeper < AppConstants.ONE_SECOND * 20; timeKeeper += (int)AppConstants.ONE_SECOND)
                                        {
                                            if (transferComplete == true)
                                            {
                                                break;
                                            }

                                            Thread.Sleep((int)AppConstants.ONE_SECOND);
                                        }

                                        // The wait runs on this worker thread, so the window
                                        // keeps repainting; transferComplete is set from the
                                        // serial receive thread. The value the loop leaves in
                                        // timeKeeper is what this test reads.
                                        if (timeKeeper == AppConstants.ONE_SECOND * 20)
                                        {
                                            retryUpgrade = true;

                                            retryCount++;

                                            if (retryCount < AppConstants.MAX_UPGRADE_RETRIES)
                                            {
                                                // Reset the connection to the radio
                                                if (!ResetConnection(device.PortName))
                                                {
                                                    break;
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // Add a fixed time for sending the DFU mode command
                                            totalTimeElapsed = AppConstants.ONE_SECOND * 20;
                                            device.TimeElapsed = totalTimeElapsed;
                                        }

                                        // Erase memory before flashing
                                        UInt32 addr = 0;

                                        // Request layout: 0xFD, 0x03, a 32-bit address and a
                                        // 16-bit length. Here it is address 0 and length 4096,
                                        // sent before any file data. ConstructACMPRequest is given
                                        // 9 bytes of room beyond the payload.
                                        ACMP = new byte[8];
                                        AccyUtils.writeByte(ACMP, 0, 0xFD);
                                        AccyUtils.writeByte(ACMP, 1, 0x03);
                                        AccyUtils.writeUInt32(ACMP, 2, addr);
                                        AccyUtils.writeUInt16(ACMP, 6, (UInt16)4096);
                                        byte[] message = new byte[9 + ACMP.Length];
                                        AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                        transferComplete = false;

                                        upgradeDevice.writeData(message);

                                        int idx = 0;
                                        // Waits up to five seconds in tenth-second steps; a reply
                                        // clears transferComplete and breaks early, leaving idx
                                        // below the limit. The test idx == 5 s detects a timeout
                                        // only because five seconds is a whole number of
                                        // TENTH_OF_A_SECOND steps.
                                        for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                        {
                                            if (transferComplete == true)
                                            {
                                                transferComplete = false;
                                                break;
                                            }
                                            Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                        }

                                        if (idx == AppConstants.ONE_SECOND * 5)
                                        {
                                            retryUpgrade = true;
                                            retryCount++;
                                            if (retryCount < AppConstants.MAX_UPGRADE_RETRIES)
                                            {
                                                // Reset the connection to the radio
                                                if (!ResetConnection(device.PortName))
                                                {
                                                    break;
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        // The file is reopened on every attempt and closed after
                                        // the read loop, including when a chunk fails partway.
                                        fs = new FileStream(fwPath, FileMode.Open, FileAccess.Read);

                                        byte[] buffer = new byte[128];
                                        byte[] send_buffer;
                                        AccyUtils.BytesBuilder builder = new AccyUtils.BytesBuilder();

                                        // fileLength and data_transferred decide when the last
                                        // chunk closes. send_chunk counts the bytes since the last
                                        // acknowledged CRC and returns to 0 only when that CRC is
                                        // acknowledged.
                                        UInt32 fileLength = (UInt32)fs.Length;
                                        UInt32 flash_addr = addr;
                                        UInt32 data_transferred = 0;

                                        UInt16 bytesread = 0;
                                        UInt16 send_chunk = 0;
                                        UInt16 chksm = 0;

                                        // Each read of up to 128 bytes is written straight to the
                                        // device and also added to builder, which holds the
                                        // current chunk for its CRC.
                                        while ((bytesread = (UInt16)fs.Read(buffer, 0, buffer.Length)) != 0)
                                        {
                                            send_buffer = new byte[bytesread];
                                            Array.Copy(buffer, send_buffer, bytesread);

                                            upgradeDevice.writeData(send_buffer);

                                            send_chunk += bytesread;
                                            data_transferred += bytesread;
                                            builder.Add(send_buffer);

                                            // A chunk closes after 32 full 128-byte reads (4096
                                            // bytes) or when the file has been read to its end.
                                            // Example: a 10,000-byte file closes chunks of 4096,
                                            // 4096 and 1808 bytes; the last one is 14 full reads
                                            // plus a 16-byte read. A 4352-byte file closes 4096
                                            // and 256 bytes.
                                            if (send_chunk == 4096 || data_transferred == fileLength)
                                            {
                                                // Include any bytes that have overflowed the chunk size
                                                chksm = AccyUtils.CalculateCRC(builder.GetBytes(), send_chunk, chksm);

                                                // The CRC request carries a running value: chksm
                                                // starts at 0 and each chunk's CRC is seeded with
                                                // the previous one, so the value sent after the
                                                // second chunk depends on both chunks. The device
                                                // must answer with an accepted write memory status
                                                // before the address moves on.
                                                ACMP = new byte[4];
                                                AccyUtils.writeByte(ACMP, 0, 0xFD);
                                                AccyUtils.writeByte(ACMP, 1, 0x04);
                                                AccyUtils.writeUInt16(ACMP, 2, chksm);
                                                message = new byte[9 + ACMP.Length];
                                                AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                                transferComplete = false;

                                                upgradeDevice.writeData(message);

                                                for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                                {
                                                    if (transferComplete == true)
                                                    {
                                                        transferComplete = false;
                                                        // Only an acknowledged chunk advances flash_addr and
                                                        // empties builder. Without the reply, the attempt is
                                                        // abandoned and later restarted from the beginning.
                                                        flash_addr += send_chunk;
                                                        send_chunk = 0;
                                                        builder.Clear();
                                                        break;
                                                    }
                                                    Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                                }

                                                if (idx == AppConstants.ONE_SECOND * 5)
                                                {
                                                    // This timeout also closes the connection before the
                                                    // read loop ends; the retry handling after fs.Close
                                                    // then reconnects through ResetConnection.
                                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                                    retryUpgrade = true;
                                                    break;
                                                }

                                                // The next memory request announces the following
                                                // chunk at flash_addr, with a length of 4096 or the
                                                // bytes left, whichever is smaller. Example for a
                                                // 10,000-byte file: after the first CRC it asks for
                                                // 4096 at 4096, and after the second for 1808 at
                                                // 8192.
                                                if (data_transferred < fileLength)
                                                {
                                                    ACMP = new byte[8];
                                                    AccyUtils.writeByte(ACMP, 0, 0xFD);
                                                    AccyUtils.writeByte(ACMP, 1, 0x03);
                                                    AccyUtils.writeUInt32(ACMP, 2, flash_addr);
                                                    if ((fileLength - data_transferred) >= 4096)
                                                    {
                                                        AccyUtils.writeUInt16(ACMP, 6, (UInt16)4096);
                                                    }
                                                    else
                                                    {
                                                        AccyUtils.writeUInt16(ACMP, 6, (UInt16)(fileLength - data_transferred));
                                                    }
                                                    message = new byte[9 + ACMP.Length];
                                                    AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                                    transferComplete = false;

                                                    upgradeDevice.writeData(message);

                                                    for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                                    {
                                                        if (transferComplete == true)
                                                        {
                                                            transferComplete = false;
                                                            break;
                                                        }
                                                        Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                                    }

                                                    if (idx == AppConstants.ONE_SECOND * 5)
                                                    {
                                                        retryUpgrade = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            // Pauses 5 ms between writes of up to 128 bytes.
                                            Thread.Sleep(5);
                                        }

                                        fs.Close();
                                        // A chunk or memory-request timeout retries the whole
                                        // attempt, from the DFU command onward, with a newly
                                        // opened file.
                                        if (retryUpgrade == true)
                                        {
                                            retryCount++;
                                            if (retryCount < AppConstants.MAX_UPGRADE_RETRIES)
                                            {
                                                // Reset the connection to the radio
                                                if (!ResetConnection(device.PortName))
                                                {
                                                    break;
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        // The final request is 0xFD, 0x02, sent after the whole
                                        // file is acknowledged. An accepted reply ends the retry
                                        // loop with retryUpgrade false.
                                        ACMP = new byte[2];
                                        AccyUtils.writeByte(ACMP, 0, 0xFD);
                                        AccyUtils.writeByte(ACMP, 1, 0x02);
                                        message = new byte[9 + ACMP.Length];
                                        AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                        transferComplete = false;

                                        upgradeDevice.writeData(message);

                                        for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                        {
                                            if (transferComplete == true)
                                            {
                                                transferComplete = false;
                                                break;
                                            }
                                            Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                        }

                                        // If performing multiple retries, then we can't exit on first retry
                                        if (idx == AppConstants.ONE_SECOND * 5)
                                        {
                                            retryUpgrade = true;
                                            retryCount++;
                                            if (retryCount < AppConstants.MAX_UPGRADE_RETRIES)
                                            {
                                                // Reset the connection to the radio
                                                if (!ResetConnection(device.PortName))
                                                {
                                                    break;
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // Success: the loop is left with retryUpgrade still
                                            // false, so the reset wait below follows.
                                            break;
                                        }
                                    }

                                    // Add a fixed time for sending the reset command
                                    totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime;
                                    device.TimeElapsed = totalTimeElapsed;

                                    // "Throw" the error
                                    if (retryUpgrade == true)
                                    {
                                        // On final failure, the stream and the connection are
                                        // closed and the handler is detached before the device is
                                        // marked. The continue then skips the DSP and CSR stages
                                        // for this device.
                                        if (fs != null)
                                        {
                                            fs.Close();
                                        }
                                        upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                        AccyUtils.DisconnectRS232(ref upgradeDevice);
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = @"Images\Error.png";
                                        device.ErrorNumber = (int)Errors.ATMEL_NOT_SUCCESSFULLY_UPGRADED;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        continue;
                                    }
                                    // Disconnect to flash file requires 10 seconds to reset
                                    AccyUtils.DisconnectRS232(ref upgradeDevice);

                                    // Catch the reset message to prevent the APS from initiating another auto reset
                                    Main.currentDeviceReset = false;

                                    // Wait until the reset message is caught
                                    timeKeeper = 0;
                                    // The wait for Main.currentDeviceReset has no failure branch:
                                    // after TWENTY_SECONDS the stage simply moves on to the CDC
                                    // poll.
                                    while (timeKeeper < AppConstants.TWENTY_SECONDS)
                                    {
                                        if (Main.currentDeviceReset == true)
                                        {
                                            break;
                                        }
                                        Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                        timeKeeper += AppConstants.TENTH_OF_A_SECOND;
                                    }

                                    // Check to see if device is back in run mode
                                    // It may take up to 40 seconds for the Atmel CDC device to come back.  The APS software needs to wait for this much time
                                    //     before trying to find it.
                                    for (timeKeeper = 0; timeKeeper < AppConstants.ONE_SECOND * 40; timeKeeper += (int)AppConstants.ONE_SECOND)
                                    {
                                        // Success here needs the device back in CDC mode on its
                                        // original port within 40 one-second polls; the loop
                                        // leaves timeKeeper at exactly 40 s only when every poll
                                        // missed.
                                        if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName) == true)
                                        {
                                            device.IsDeviceUpgraded = true;
                                            break;
                                        }
                                        Thread.Sleep((int)AppConstants.ONE_SECOND);
                                    }

                                    // Add a fixed time to take account for device reset
                                    totalTimeElapsed += AppConstants.ONE_SECOND * 40;
                                    device.TimeElapsed = totalTimeElapsed;

                                    if (timeKeeper == AppConstants.ONE_SECOND * 40)
                                    {
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = @"Images\Error.png";
                                        device.ErrorNumber = (int)Errors.ATMEL_NOT_SUCCESSFULLY_UPGRADED;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // A failed connection at the start of the Atmel stage ends this
                                // device's turn, and no later stage runs.
                                upgradeTimer.Stop();
                                device.IsDeviceUpgrading = false;
                                device.ImagePath = @"Images\Error.png";
                                device.ErrorNumber = (int)Errors.UNABLE_TO_CONNECT_FOR_ATMEL_UPGRADE;
                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                continue;
                            }
                        }

                        // Syncs the device to the milestone total before the DSP stage; this also
                        // runs when the Atmel stage was skipped.
                        device.TimeElapsed = totalTimeElapsed;

                        // Test for DSP upgrade
                        if (Main.configInfo[productNode.ProductID].dsp == true)
                        {
                            // Connect to device on serial port
                            bool connected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, Parity.None, StopBits.One);
                            // DSP stage: the same request pattern as the built-in Atmel transfer,
                            // but without retries, so any timeout fails the device at once.
                            Thread.Sleep((int)AppConstants.TWO_SECONDS);

                            if (connected == true)
                            {
                                upgradeDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                                fwPath = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.dspFWName;

                                if (string.Compare(fwPath, string.Empty) == 0)
                                {
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = 1016;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade package is not supported for this device.\nPlease obtain a new upgrade package for this device and try again.";

                                    if (upgradeDevice != null)
                                    {
                                        upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                        AccyUtils.DisconnectRS232(ref upgradeDevice);
                                        Thread.Sleep((int)AppConstants.ONE_SECOND);
                                    }

                                    continue;
                                }

                                // DSP DFU mode is confirmed by transferComplete from a reply,
                                // within five one-second polls, and only five seconds are credited
                                // for this entry.
                                transferComplete = false;

                                // Send DSP enter DFU mode command
                                AccyUtils.EnterDspDFUMode(upgradeDevice);

                                // Wait up to 5 seconds for the device to enter DFU mode
                                for (timeKeeper = 0; timeKeeper < AppConstants.ONE_SECOND * 5; timeKeeper += (int)AppConstants.ONE_SECOND)
                                {
                                    if (transferComplete == true)
                                    {
                                        break;
                                    }
                                    Thread.Sleep((int)AppConstants.ONE_SECOND);
                                }

                                if (timeKeeper == AppConstants.ONE_SECOND * 5)
                                {
                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.NOT_IN_DSP_DFU_MODE;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }
                                else
                                {
                                    // Add a fixed time for sending the DFU mode command
                                    totalTimeElapsed += AppConstants.ONE_SECOND * 5;
                                    device.TimeElapsed = totalTimeElapsed;
                                }

                                UInt32 addr = 0;
                                byte[] ACMP = new byte[8];
                                AccyUtils.writeByte(ACMP, 0, 0xFD);
                                AccyUtils.writeByte(ACMP, 1, 0x03);
                                AccyUtils.writeUInt32(ACMP, 2, addr);
                                AccyUtils.writeUInt16(ACMP, 6, (UInt16)4096);
                                byte[] message = new byte[9 + ACMP.Length];
                                // Unlike the other requests here, this first memory request is
                                // built with 0x04 as the first ConstructACMPRequest argument; the
                                // later DSP requests use 0x00.
                                AccyUtils.ConstructACMPRequest(message, 0x04, 0x00, 0x00, ACMP);
                                transferComplete = false;

                                upgradeDevice.writeData(message);

                                int idx = 0;
                                for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                {
                                    if (transferComplete == true)
                                    {
                                        transferComplete = false;
                                        break;
                                    }
                                    Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                }

                                if (idx == AppConstants.ONE_SECOND * 5)
                                {
                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.DSP_NOT_SUCCESSFULLY_UPGRADED;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }

                                fs = new FileStream(fwPath, FileMode.Open, FileAccess.Read);

                                byte[] buffer = new byte[128];
                                byte[] send_buffer;

                                AccyUtils.BytesBuilder builder = new AccyUtils.BytesBuilder();

                                UInt32 fileLength = (UInt32)fs.Length;
                                UInt32 flash_addr = addr;
                                UInt32 data_transferred = 0;

                                UInt16 bytesread = 0;
                                UInt16 send_chunk = 0;
                                UInt16 chksm = 0;

                                // errorFlag takes the place of retries. A CRC or memory-request
                                // timeout marks the device at once and breaks the read loop; the
                                // code after the loop then disconnects and moves on.
                                bool errorFlag = false;

                                while ((bytesread = (UInt16)fs.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    send_buffer = new byte[bytesread];
                                    Array.Copy(buffer, send_buffer, bytesread);

                                    upgradeDevice.writeData(send_buffer);

                                    send_chunk += bytesread;
                                    data_transferred += bytesread;
                                    builder.Add(send_buffer);

                                    if (send_chunk == 4096 || data_transferred == fileLength)
                                    {
                                        // Include any bytes that have overflowed the chunk size
                                        chksm = AccyUtils.CalculateCRC(builder.GetBytes(), send_chunk, chksm);

                                        ACMP = new byte[4];
                                        AccyUtils.writeByte(ACMP, 0, 0xFD);
                                        AccyUtils.writeByte(ACMP, 1, 0x04);
                                        AccyUtils.writeUInt16(ACMP, 2, chksm);
                                        message = new byte[9 + ACMP.Length];
                                        AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                        transferComplete = false;

                                        upgradeDevice.writeData(message);

                                        for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                        {
                                            if (transferComplete == true)
                                            {
                                                transferComplete = false;
                                                flash_addr += send_chunk;
                                                send_chunk = 0;
                                                builder.Clear();

                                                break;
                                            }
                                            Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                        }

                                        if (idx == AppConstants.ONE_SECOND * 5)
                                        {
                                            errorFlag = true;
                                            // Causes file to be unlocked
                                            fs.Close();
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = @"Images\Error.png";
                                            device.ErrorNumber = (int)Errors.DSP_NOT_SUCCESSFULLY_UPGRADED;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            break;
                                        }

                                        if (data_transferred < fileLength)
                                        {
                                            ACMP = new byte[8];
                                            AccyUtils.writeByte(ACMP, 0, 0xFD);
                                            AccyUtils.writeByte(ACMP, 1, 0x03);
                                            AccyUtils.writeUInt32(ACMP, 2, flash_addr);
                                            if ((fileLength - data_transferred) >= 4096)
                                            {
                                                AccyUtils.writeUInt16(ACMP, 6, (UInt16)4096);
                                            }
                                            else
                                            {
                                                AccyUtils.writeUInt16(ACMP, 6, (UInt16)(fileLength - data_transferred));
                                            }
                                            message = new byte[9 + ACMP.Length];
                                            AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                            transferComplete = false;

                                            upgradeDevice.writeData(message);

                                            for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                            {
                                                if (transferComplete == true)
                                                {
                                                    transferComplete = false;
                                                    break;
                                                }
                                                Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                            }

                                            if (idx == AppConstants.ONE_SECOND * 5)
                                            {
                                                errorFlag = true;
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = @"Images\Error.png";
                                                device.ErrorNumber = (int)Errors.DSP_NOT_SUCCESSFULLY_UPGRADED;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                break;
                                            }
                                        }
                                    }

                                    Thread.Sleep(5);
                                }

                                // Force file to unlock if error flag set
                                fs.Close();

                                // File transfer error, continue to next device
                                if (errorFlag == true)
                                {
                                    // The file was closed just above; here the handler is detached
                                    // and the connection closed before the next device.
                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                    continue;
                                }

                                // Final request, as in the Atmel transfer; only an accepted reply
                                // lets the stage go on to the reset wait.
                                ACMP = new byte[2];
                                AccyUtils.writeByte(ACMP, 0, 0xFD);
                                AccyUtils.writeByte(ACMP, 1, 0x02);
                                message = new byte[9 + ACMP.Length];
                                AccyUtils.ConstructACMPRequest(message, 0x00, 0x00, 0x00, ACMP);
                                transferComplete = false;

                                upgradeDevice.writeData(message);

                                for (idx = 0; idx < AppConstants.ONE_SECOND * 5; idx += AppConstants.TENTH_OF_A_SECOND)
                                {
                                    if (transferComplete == true)
                                    {
                                        transferComplete = false;
                                        break;
                                    }
                                    Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                }

                                if (idx == AppConstants.ONE_SECOND * 5)
                                {
                                    upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.DSP_NOT_SUCCESSFULLY_UPGRADED;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }
                                else
                                {
                                    // The configured DSP upgrade time is credited only after the
                                    // final reply has been accepted.
                                    totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].dspUpgradeTime;
                                    device.TimeElapsed = totalTimeElapsed;
                                }

                                // Doesn't need to wait because the packet is sent by the PC
                                AccyUtils.DisconnectRS232(ref upgradeDevice);

                                // Catch the reset message to prevent the APS from initiating another auto reset
                                Main.currentDeviceReset = false;

                                // Wait until the reset message is caught
                                timeKeeper = 0;
                                // As in the Atmel stage, the reset-message wait ends by time
                                // without failing the device.
                                while (timeKeeper < AppConstants.TWENTY_SECONDS)
                                {
                                    if (Main.currentDeviceReset == true)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                    timeKeeper += AppConstants.TENTH_OF_A_SECOND;
                                }

                                // Check to see if device is back in run mode
                                // It may take up to 40 seconds for the Atmel CDC device to come back.  The APS software needs to wait for this much time
                                //     before trying to find it.
                                for (timeKeeper = 0; timeKeeper < AppConstants.ONE_SECOND * 40; timeKeeper += (int)AppConstants.ONE_SECOND)
                                {
                                    // The DSP stage also judges success by the device reappearing
                                    // in Atmel CDC mode on its original port.
                                    if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName) == true)
                                    {
                                        device.IsDeviceUpgraded = true;
                                        break;
                                    }
                                    Thread.Sleep((int)AppConstants.ONE_SECOND);
                                }

                                // Add a fixed time to take account for device reset
                                totalTimeElapsed += AppConstants.ONE_SECOND * 40;
                                device.TimeElapsed = totalTimeElapsed;

                                if (timeKeeper == AppConstants.ONE_SECOND * 40)
                                {
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.DSP_NOT_SUCCESSFULLY_UPGRADED;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }
                            }
                            else
                            {
                                // A failed connection at the start of the DSP stage marks the
                                // device failed, and CSR is not attempted.
                                upgradeTimer.Stop();
                                device.IsDeviceUpgrading = false;
                                device.ImagePath = @"Images\Error.png";
                                device.ErrorNumber = 1006;
                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                continue;
                            }
                        }

                        // Test for CSR upgrade next
                        if (Main.configInfo[productNode.ProductID].csr == true)
                        {
                            // Needed to reset flag
                            device.IsDeviceUpgraded = false;

                            // Connect to device on serial port
                            bool connected = accyUtils.AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, Parity.None, StopBits.One);

                            // Wait for device to switch over from atmel before enabling serial data handler
                            Thread.Sleep((int)AppConstants.TWO_SECONDS);

                            // Both the connect result and upgradeDevice are checked before the
                            // handler is attached.
                            if (connected == true && upgradeDevice != null)
                            {
                                upgradeDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                                // Cleared so that the non-null value the retry loop waits for can
                                // only come from a reply parsed after this point, such as the 0xC1
                                // reply.
                                deviceInfo = null;

                                // Send CSR enter DFU mode command
                                for (retryCount = 0; retryCount < AppConstants.MAX_DFU_RETRIES; retryCount++)
                                {
                                    // Sends the CSR mode command up to MAX_DFU_RETRIES times, two
                                    // seconds apart, stopping at the first reply. The stage goes
                                    // on even when no reply came; the boot-mode poll below
                                    // decides.
                                    accyUtils.AccyUtils.EnterCSRMode(upgradeDevice);
                                    Thread.Sleep((int)AppConstants.TWO_SECONDS);

                                    if (deviceInfo != null)
                                    {
                                        break;
                                    }
                                }

                                upgradeDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);

                                // Disconnect to flash file requires 10 seconds to reset, wait until device stops sending data
                                accyUtils.AccyUtils.DisconnectRS232(ref upgradeDevice);

                                timeKeeper = 0;

                                // Give CSR 20 seconds to jump to boot mode
                                while (timeKeeper < AppConstants.ONE_SECOND * 20)
                                {
                                    // Add checking if it is in boot loader mode
                                    if (accyUtils.AccyUtils.IsDeviceInCSRMode() == true)
                                    {
                                        break;
                                    }

                                    Thread.Sleep((int)AppConstants.ONE_SECOND);

                                    timeKeeper += (int)AppConstants.ONE_SECOND;
                                }

                                // The 20-second entry allowance is credited before the timeout
                                // test, so a failing device also shows it in its progress.
                                totalTimeElapsed += AppConstants.ONE_SECOND * 20;
                                device.TimeElapsed = totalTimeElapsed;

                                if (timeKeeper == AppConstants.ONE_SECOND * 20)
                                {
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.NOT_IN_CSR_MODE;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }

                                retryCount = 0;

                                // The CSR file path is built from the package's csrFWName and used
                                // unchanged by every attempt below.
                                fwPath = AppConstants.DEFAULT_UPGRADE_DIR + @"\" + fwVersion + @"\" + fwUpak.csrFWName;

                                // One handler each, so that the same one is removed again
                                ElapsedEventHandler csrDriverHandler = (sender, args) => csrDriverTimer_Elapsed(sender);
                                // manualResetHandler captures the device of this iteration, so the
                                // timer marks that device and no other.
                                ElapsedEventHandler manualResetHandler = (sender, args) => csrManualResetTimer_Elapsed(sender, device);

                                // Upgrade the SPI driver if necessary
                                for (retryCount = 0; retryCount < AppConstants.MAX_UPGRADE_RETRIES; retryCount++)
                                {
                                    // Attempt to load the driver wizard
                                    csrDriverTimer.Elapsed -= csrDriverHandler;
                                    // Removing before adding keeps exactly one subscription per
                                    // attempt. Both timers run while UpgradeCSR runs and are
                                    // stopped only after the retry loop ends.
                                    csrDriverTimer.Elapsed += csrDriverHandler;
                                    csrDriverTimer.Start();

                                    // Wait for reset timer to elapse
                                    if (Main.configInfo[productNode.ProductID].csrManualReset == true)
                                    {
                                        manualResetTimer.Elapsed -= manualResetHandler;
                                        manualResetTimer.Elapsed += manualResetHandler;
                                        manualResetTimer.Start();
                                    }

                                    // Upgrade the device
                                    if (accyUtils.AccyUtils.UpgradeCSR(AppConstants.DEFAULT_INSTALL_DIR, fwPath, Main.configInfo[productNode.ProductID].csrUpgradeTime))
                                    {
                                        //Increment total time elasped
                                        totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].csrUpgradeTime;
                                        device.TimeElapsed = totalTimeElapsed;

                                        // Wait for device to switch back to atmel CDC mode
                                        timeKeeper = 0;

                                        // Success needs the device back in CDC mode within 40
                                        // polls, or IsDeviceUpgraded set in the meantime by the
                                        // manual reset timer; either way, the break below ends the
                                        // retries.
                                        while (timeKeeper < AppConstants.ONE_SECOND * 40)
                                        {
                                            if (accyUtils.AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName) == true)
                                            {
                                                device.IsDeviceUpgraded = true;
                                                break;
                                            }

                                            Thread.Sleep((int)AppConstants.ONE_SECOND);

                                            timeKeeper += (int)AppConstants.ONE_SECOND;
                                        }

                                        // Add a fixed time to take account for device reset
                                        totalTimeElapsed += AppConstants.ONE_SECOND * 40;
                                        device.TimeElapsed = totalTimeElapsed;

                                        if (device.IsDeviceUpgraded == true)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Kill Driver Wizard if upgrade fails for any reason, it is found in csr boot mode 
                                        foreach (Process ps in Process.GetProcessesByName("DFUWizard"))
                                        {
                                            ps.Kill();
                                        }
                                    }

                                    // Stop retrying once the device has left CSR boot mode
                                    if (accyUtils.AccyUtils.IsDeviceInCSRMode() == false)
                                    {
                                        // Any attempt, successful or not, ends the loop once the
                                        // device has left CSR boot mode. A device that left
                                        // without IsDeviceUpgraded being true fails below.
                                        break;
                                    }

                                    // Increment time elapsed for another attempt
                                    totalTimeElapsed += AppConstants.ONE_SECOND * 20 + (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime + AppConstants.ONE_SECOND * 40 + AppConstants.ONE_SECOND * 20;
                                    // Each retry credits 80 seconds plus the configured
                                    // atmelUpgradeTime to the milestone total, taking ONE_SECOND
                                    // as one second.
                                    device.TimeElapsed = totalTimeElapsed;
                                }

                                // Stop the driver timer if it is running
                                if (csrDriverTimer.Enabled == true)
                                {
                                    // Both timers are stopped and their handlers removed after
                                    // every outcome of the retry loop, so no wizard polling
                                    // outlasts this device.
                                    csrDriverTimer.Stop();
                                }
                                csrDriverTimer.Elapsed -= csrDriverHandler;

                                // Stop the manual reset timer if it is running
                                if (manualResetTimer.Enabled == true)
                                {
                                    manualResetTimer.Stop();
                                }
                                manualResetTimer.Elapsed -= manualResetHandler;

                                // Upgrade failed
                                if (retryCount == AppConstants.MAX_UPGRADE_RETRIES || device.IsDeviceUpgraded == false)
                                {
                                    // Kill Driver Wizard if upgrade fails after 5 times
                                    foreach (Process ps in Process.GetProcessesByName("DFUWizard"))
                                    {
                                        // After the final failure, any DFUWizard process still
                                        // running is killed before the device is marked.
                                        ps.Kill();
                                    }
                                    upgradeTimer.Stop();
                                    device.IsDeviceUpgrading = false;
                                    device.ImagePath = @"Images\Error.png";
                                    device.ErrorNumber = (int)Errors.CSR_NOT_SUCCESSFULLY_UPGRADED;
                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                    continue;
                                }
                            }
                            else
                            {
                                upgradeTimer.Stop();
                                device.IsDeviceUpgrading = false;
                                device.ImagePath = @"Images\Error.png";
                                device.ErrorNumber = (int)Errors.UNABLE_TO_CONNECT_FOR_CSR_UPGRADE;
                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                continue;
                            }
                        }

                        // If device has gotten to this point, then we know the device has been upgraded
                        upgradeTimer.Stop();
                        // Reached only when every enabled stage succeeded. A device whose product
                        // enables no stage also ends here, marked upgraded.
                        device.IsDeviceUpgrading = false;
                        device.IsDeviceUpgraded = true;
                        device.ProgressValue = 100;
                        device.ImagePath = @"Images\CheckMark.png";

                        // IsDeviceUpgraded was set true just above, so csrManualReset alone
                        // chooses the message.
                        if (Main.configInfo[productNode.ProductID].csrManualReset == true && device.IsDeviceUpgraded == true)
                        {
                            device.StatusMessage = "The device has been upgraded successfully." + Environment.NewLine + "Disconnect and reconnect the USB cable to reset the device";
                        }
                        else
                        {
                            device.StatusMessage = "The device has been upgraded successfully.";
                        }
                        continue;
                    }
                    else // Device that slipped into test boot mode
                    {
                        // The device was not in Atmel CDC mode at the start of its turn. It is
                        // marked failed without any connection attempt, and IsDeviceUpgrading
                        // stays false.
                        upgradeTimer.Stop();
                        device.ImagePath = @"Images\Error.png";
                        device.ErrorNumber = (int)Errors.NOT_IN_CDC_MODE_INITIALLY;
                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside one device's turn is confined to that device. The shared
                    // stream is closed if it was ever opened (closing a FileStream again is
                    // harmless), the error text includes the exception message, and the loop goes
                    // on.
                    if (fs != null)
                    {
                        fs.Close();
                    }
                    upgradeTimer.Stop();
                    device.ImagePath = @"Images\Error.png";
                    device.ErrorNumber = (int)Errors.EXCEPTION;
                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.\n" + ex.Message;
                    continue;
                }
            }

            // overallUpgraded lets upgradeTimer and statusBarTimer stop themselves on their next
            // tick; upgradeTimer, stopped after each device, is started again for that tick,
            // which updates the tree view.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                startBtn.Content = "Close";
                startBtn.ToolTip = "Close the current window";
                startBtn.IsEnabled = true;
                cancelBtn.IsEnabled = false;
                overallUpgraded = true;
                overallUpgrading = false;
                Main.EnableClose();
            }));
            upgradeTimer.Start();
        }

        /// <summary>
        /// Resets the connection to device during Atmel mode
        /// 
        /// </summary>
        /// <param name="portName">Port name of the device</param>
        private bool ResetConnection(string portName)
        {
            // Used by the built-in Atmel transfer between attempts. It waits TEN_SECONDS +
            // FIVE_SECONDS, then makes up to 10 tries, two seconds apart, to close and reopen the
            // port. On success it attaches ReadUSBData to the new connection and sends the test
            // mode command. It returns false after 10 failed connects or on any exception, which
            // makes the caller give up on the device.
            try
            {
                bool connected = false;

                // The whole reconnect, at least TEN_SECONDS + FIVE_SECONDS, runs on the calling
                // worker thread, so the window is not blocked.
                // Wait a few seconds for the radio to reset
                Thread.Sleep((int)AppConstants.TEN_SECONDS + (int)AppConstants.FIVE_SECONDS);

                int retryAttempts = 10;

                for (int attempts = 0; attempts < retryAttempts; attempts++)
                {
                    // Closing first means each try starts from a closed port, even when the
                    // previous connection is still open.
                    AccyUtils.DisconnectRS232(ref upgradeDevice);

                    // Connect to device on serial port
                    connected = AccyUtils.ConnectRS232(ref upgradeDevice, portName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, Parity.None, StopBits.One);

                    if (connected == true)
                    {
                        upgradeDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                        // Send Atmel enter test mode command
                        AccyUtils.EnterAtmelTestMode(upgradeDevice);

                        break;
                    }

                    // Time between attempts
                    Thread.Sleep((int)AppConstants.TWO_SECONDS);
                }

                return connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the status bar
        /// 
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="color">Brush color</param>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            // Runs synchronously on the UI thread, so it can be called from the worker and timer
            // threads. A null color keeps the current foreground, which is how the blink and clear
            // calls change only the text.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                if (color != null)
                {
                    sbControl.Foreground = color;
                }
                sbControl.Text = text;
            }));
        }

        /// <summary>
        /// Compares the list of active serial devices before the device is connected to the APS, to the list after it's been connected
        ///  in order to return a list of what serial port the device switched to when it was put into atmel mode.
        /// 
        ///  The portsListAfter list must be a bigger or equal list than portsListBefore to ensure a valid compare.
        ///  Atmel mode upgrading looks for device in atmel serial port mode after programming.  If there is only one other serial 
        ///  device connected, when the device switches over after programming, this method cannot determine the new serial port since
        ///  the other serial device will be considered a match.  Not a problem for more than one other serial device and never a problem
        ///  for bt511tube when upgrading from 5.9 to KEN or later.
        /// </summary>
        /// <param name="beforeDict">Serial devices before connecting</param>
        /// <param name="afterDict">Serial devices after connecting</param>
        /// <param name="newDevices">Ports found only in the after list</param>
        private void CompareDevicesBeforeAndAfter(Dictionary<string, string> beforeDict, Dictionary<string, string> afterDict, ref List<string> newDevices)
        {
            // Collects the ports present only in the after list; for example, before {COM3, COM5}
            // and after {COM3, COM5, COM7} gives [COM7]. Only keys are compared. A null dictionary
            // or a shorter after list leaves newDevices unchanged, and entries already in
            // newDevices are kept.
            if (beforeDict == null || afterDict == null || afterDict.Count < beforeDict.Count)
            {
                return;
            }

            // Iterate through the after dictionary looking for any match in the before dictionary, return any after port that is not in the before list
            foreach (var item in afterDict)
            {
                if (beforeDict.ContainsKey(item.Key) == false)
                {
                    newDevices.Add(item.Key);
                }
            }
        }
        #endregion Upgrade Process

    }
}
