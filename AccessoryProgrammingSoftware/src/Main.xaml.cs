using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Threading;
using System.IO.Ports;
using System.Collections.ObjectModel;
using InTheHand.Net.Sockets;
using apsUtils;
using rs232;
using accyUtils;
using accyBluetooth;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        /// <summary>
        /// Single root of the device tree, labelled with the machine name. Every refresh empties
        /// and refills its Types instead of creating a new root, so the bound collection always
        /// holds the same object.
        /// </summary>
        private RootNode rootNode = new RootNode();
        /// <summary>
        /// Bound source for the main tree view. The setter replaces only the static backing field,
        /// so every Main instance sees the same list. The refresh code clears it and re-adds
        /// rootNode rather than assigning a new collection.
        /// </summary>
        public ObservableCollection<RootNode> DeviceTypeList
        {
            get { return _DeviceTypeList; }
            set { _DeviceTypeList = value; }
        }
        private static ObservableCollection<RootNode> _DeviceTypeList = new ObservableCollection<RootNode>();
        /// <summary>
        /// Set near the end of the constructor, once the window is fully built; it is static so
        /// that other classes can reach the running window.
        /// </summary>
        public static Main MainWindow = null;
        /// <summary>
        /// Static workers, each created once, with handlers attached in the constructor.
        /// RunWorkerAsync throws while a worker is still busy. UpdateTreeView, EnableControls,
        /// EnableClose and CloseAll catch that exception and drop it, so a request made while the
        /// same worker runs merges with the one already running.
        /// </summary>
        private static BackgroundWorker updateTreeviewWorker = new BackgroundWorker();
        private static BackgroundWorker disableControlsWorker = new BackgroundWorker();
        private static BackgroundWorker enableControlsWorker = new BackgroundWorker();
        private static BackgroundWorker enableCloseWorker = new BackgroundWorker();
        private static BackgroundWorker closeWorker = new BackgroundWorker();
        /// <summary>
        /// Run the Identify and Information requests off the UI thread. Each DoWork talks to the
        /// device through currentDevice, then queues a tree refresh and re-enables the controls in
        /// its finally block.
        /// </summary>
        private static BackgroundWorker deviceIdentifyWorker = new BackgroundWorker();
        private static BackgroundWorker deviceInformationWorker = new BackgroundWorker();

        /// <summary>
        /// Per-product settings from the configuration file, indexed directly by product ID, so
        /// every ID in the file must be below MAX_PRODUCTS. The array is created when the
        /// MAX_PRODUCTS row is parsed.
        /// </summary>
        public static ProductInfo[] configInfo;
        /// <summary>
        /// Upgrade packages found on disk, one list per product ID. A slot stays null until
        /// SearchUpgradePackages adds the first package for that product.
        /// </summary>
        public static List<PackageInfo>[] upakList;
        /// <summary>
        /// Read from the MAX_PRODUCTS row of the configuration file. It sizes configInfo, upakList,
        /// codeplug.cpItemsCount and the productAdded flags used during a refresh.
        /// </summary>
        private int MAX_PRODUCTS;
        /// <summary>
        /// Root of the small tree shown inside the Configuration tab. It is added to ConfigList
        /// once, and configurationMain refills it with one child per codeplug component each time
        /// it opens the tab.
        /// </summary>
        private GroupNode configNode = new GroupNode();
        /// <summary>
        /// Product number that, when given as a worksheet's product in the resource file, makes
        /// CreateCodeplugFields count the element for every product instead of for one.
        /// </summary>
        private byte ALL_PRODUCTS = 254;
        /// <summary>
        /// Next number handed to a port seen for the first time. It only grows, so a port keeps its
        /// DeviceN label through every later refresh.
        /// </summary>
        private int deviceNum = 1;
        /// <summary>
        /// Set from the byte after the model number in a type 0, opcode 15 reply. When it is 0 for
        /// models 1 to 5, UpdateCodeplugControls hides the Send Channel Control Powerup checkbox.
        /// </summary>
        public byte channel_knob_support = 0;
        private Dictionary<string, PSKey> pskeyDict = new Dictionary<string, PSKey>();
        /// <summary>
        /// Help bubble shown at the mouse when the pointer enters a codeplug label. configHelpText
        /// is its only content and is rewritten with the field description each time it opens.
        /// </summary>
        private Popup configHelpPopup = new Popup();
        private TextBlock configHelpText = new TextBlock();

        /// <summary>
        /// Items source for the Configuration tab's tree; it holds only configNode.
        /// </summary>
        public ObservableCollection<GroupNode> ConfigList
        {
            get { return _ConfigList; }
            set { _ConfigList = value; }
        }
        private static ObservableCollection<GroupNode> _ConfigList = new ObservableCollection<GroupNode>();

        /// <summary>
        /// Static slot for the window reference passed as the owner of message boxes.
        /// </summary>
        public static class MainHandler
        {
            public static Main WPFHandler;
        }

        /// <summary>
        /// Context menu entries built once by CreateContextMenuItems and re-added on each
        /// right-click. Each item's Tag is set to the clicked node's Text so that its handler can
        /// find the node again.
        /// </summary>
        MenuItem miUpgradeAll = null, miUpgrade = null, miRetrieveLog = null, miIdentify = null, miInformation = null, miConfiguration = null, miAudio = null;
        
        /// <summary>
        /// Radio model taken from an opcode 15 reply; 0xFF means no answer yet.
        /// UpdateCodeplugControls resets it to 0xFF before sending its request and polls until it
        /// changes.
        /// </summary>
        public byte rt_model = 0xFF;

        /// <summary>
        /// Shared request state. product holds the product ID of the device being configured.
        /// cpRead and cpWrite are cleared before a codeplug request and set by ProcessUSBData when
        /// the matching reply arrives.
        /// </summary>
        public static APSInfo apsInfo = new APSInfo();
        /// <summary>
        /// All codeplug fields parsed from the resource file. They are keyed by tag plus "_" plus
        /// product, with a field count for each product.
        /// </summary>
        public static accycp.Codeplug codeplug = new accycp.Codeplug();
        /// <summary>
        /// Maps each USB ID string from the configuration file to its product ID. The first product
        /// that lists an ID keeps it; later duplicates are ignored.
        /// </summary>
        public static Dictionary<string, byte> supDevicesDict = new Dictionary<string, byte>();
        /// <summary>
        /// Maps a port name to its DeviceN label. Entries are never removed here, so a device that
        /// reappears on the same port keeps its label.
        /// </summary>
        public static Dictionary<string, string> deviceNumDict = new Dictionary<string, string>();
        /// <summary>
        /// The single serial connection used by every operation. ConnectRS232 and DisconnectRS232
        /// take it by reference, so each operation must disconnect before the next one connects.
        /// </summary>
        public static rs232Device currentDevice = null;
        /// <summary>
        /// Set by OnDeviceChange when a supported device is removed, just before the shared
        /// connection is closed.
        /// </summary>
        public static bool currentDeviceReset = false;
        /// <summary>
        /// Reply payload written by ProcessUSBData on the serial thread and polled by the waiting
        /// caller. Callers set it to null, send a request, and wait until it becomes non-null.
        /// </summary>
        private byte[] deviceInfo;
        /// <summary>
        /// Tick count for the blinking status text; even counts show the text and odd counts clear
        /// it.
        /// </summary>
        private int sbCounter = 0;
        /// <summary>
        /// Set by the worker when its operation ends. The next timer tick then stops the timer and
        /// clears the status bar.
        /// </summary>
        private bool statusBarTimerStop = false;
        /// <summary>
        /// Bluetooth devices last listed. The list is rebuilt on every tree refresh and merged with
        /// newly discovered devices in discoverBTMain.
        /// </summary>
        private List<BluetoothDeviceInfo> btDeviceList=new List<BluetoothDeviceInfo>();
        /// <summary>
        /// Builds the window in a fixed order. The required libraries and the configuration file
        /// come first, because MAX_PRODUCTS sizes upakList and codeplug.cpItemsCount. cpItemsCount
        /// must then exist before CreateCodeplugFields increments it. A second running copy is
        /// brought to the front, and this copy shuts down before any window content is created.
        /// Worker handlers are attached only once, here, and the first tree refresh is queued last,
        /// after MainWindow is set.
        /// </summary>
        public Main()
        {
            try
            {

                // Checks that each required library exists under the install folder; a missing one
                // shows an error and calls Shutdown.
                LoadFZapdll();
                //load config file
                Boolean configLoaded = LoadConfig();
                // Without the configuration file there is no product table, so the application
                // shuts down here before any control is built.
                if (!configLoaded)
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to load configuration file!!!  Application will be aborted.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                    return;
                }
                // One slot per product ID. The slots stay null until SearchUpgradePackages fills
                // them.
                upakList = new List<PackageInfo>[MAX_PRODUCTS];

                // Single-instance check by process name. If another copy is running, its main
                // window is restored and brought to the front, then this copy shuts down.
                Process current = Process.GetCurrentProcess();
                if (Process.GetProcessesByName(current.ProcessName).Length > 1)
                {
                    foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                    {
                        if (process.Id != current.Id)
                        {
                            AccyUtils.ShowWindowAsync(process.MainWindowHandle, AccyUtils.WinWindowsShow.RESTORE);
                            AccyUtils.SetForegroundWindow(process.MainWindowHandle);
                            break;
                        }
                    }
                    Application.Current.Shutdown();
                    return;
                }

                //set driver searching order for USB Bus Controllers
                AccyUtils.SetDriverSearchingOrderInRegistry();

                // InitializeComponent comes after the checks above, so a start that is aborted
                // never builds the XAML tree.
                InitializeComponent();

                // DoWork only passes its argument through; the refresh happens in the completion
                // handler. BackgroundWorker raises that handler on the synchronization context
                // captured by RunWorkerAsync, and the handler also wraps its tree changes in
                // Dispatcher.Invoke.
                updateTreeviewWorker.DoWork += new DoWorkEventHandler(updateTreeView_DoWork);
                updateTreeviewWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateTreeView_RunWorkerCompleted);

                disableControlsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(disableControls_RunWorkerCompleted);

                // enableControlsWorker, enableCloseWorker and closeWorker have no DoWork. Starting
                // one through EnableControls, EnableClose or CloseAll only raises its completion
                // handler, which performs the UI change.
                enableControlsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(enableControls_RunWorkerCompleted);

                enableCloseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(enableClose_RunWorkerCompleted);

                closeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(close_RunWorkerCompleted);

                deviceIdentifyWorker.DoWork += new DoWorkEventHandler(deviceIdentifyWorker_DoWork);

                deviceInformationWorker.DoWork += new DoWorkEventHandler(deviceInformationWorker_DoWork);

                // A CloseableTabItem raises CloseTabEvent when its own close button is used. The
                // routed event bubbles up to this window, where CloseTab removes the tab.
                this.AddHandler(CloseableTabItem.CloseTabEvent, new RoutedEventHandler(CloseTab));

                //create context menu items
                CreateContextMenuItems();
                
                //create codeplug related controls
                codeplug.cpItemsCount = new byte[MAX_PRODUCTS];                
                // Parses the encrypted resource file into codeplug.cpDict and creates a label and
                // an input control for each shown field.
                CreateCodeplugFields();                
                ConfigList.Add(configNode);
                CreateConfigHelpPopup();

                // MainWindow is set before the first refresh, so other classes can reach the
                // window once devices appear.
                MainWindow = this;
                // Queues the first device search; the tree fills when the worker completes.
                UpdateTreeView();
            }
            catch (Exception e0)
            {
                // Most methods in this window report unexpected exceptions the same way: a message
                // box with the Errors.EXCEPTION code and the exception text, after which the
                // method returns normally.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        //config popup
        private void CreateConfigHelpPopup()
        {
            try
            {
                // Builds the description popup once: a border with rounded corners holding
                // configHelpText. The gradient runs from the top edge down to the middle, and the
                // lower half keeps the end colour under the default pad spread.
                Border border = new Border();
                border.CornerRadius = new CornerRadius(10);
                LinearGradientBrush gradientBrush = new LinearGradientBrush();
                gradientBrush.StartPoint = new Point(0, 0);
                gradientBrush.EndPoint = new Point(0, 0.5);
                GradientStopCollection gsc = new GradientStopCollection(2);
                GradientStop gs0 = new GradientStop();
                gs0.Color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF66CCFF");
                gs0.Offset = 0;
                GradientStop gs1 = new GradientStop();
                gs1.Color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFCCFFFF");
                gs1.Offset = 1;
                gsc.Add(gs0);
                gsc.Add(gs1);
                gradientBrush.GradientStops = gsc;
                border.Background = gradientBrush;                
                configHelpText.TextWrapping = TextWrapping.Wrap;
                configHelpText.FontSize = 11;
                configHelpText.FontWeight = FontWeights.Bold;
                configHelpText.Margin = new Thickness(10, 10, 10, 10);
                configHelpText.HorizontalAlignment = HorizontalAlignment.Center;
                configHelpText.VerticalAlignment = VerticalAlignment.Center;
                configHelpText.FontFamily = new System.Windows.Media.FontFamily("Arial");
                border.Child = configHelpText;

                // With mouse-point placement, each opening appears where the pointer entered the
                // label. AllowsTransparency lets the rounded corners of the border show without a
                // rectangular background behind them.
                configHelpPopup.Placement = PlacementMode.MousePoint;
                configHelpPopup.PopupAnimation = PopupAnimation.Scroll;
                configHelpPopup.AllowsTransparency = true;
                configHelpPopup.HorizontalOffset = 0;
                configHelpPopup.VerticalOffset = 0;
                configHelpPopup.Child = border;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Returns false when the configuration file is missing or any step throws, and true after
        /// the whole file has been parsed. The file is decrypted in memory, saved to a temporary
        /// file and streamed back with XmlTextReader. Only the worksheet named Products is read.
        /// </summary>
        private bool LoadConfig()
        {
            try
            {
                if (File.Exists(AppConstants.DEFAULT_CONFIG_FILE))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.Load(AppConstants.DEFAULT_CONFIG_FILE);
                    // The IV and the key come from one PasswordDeriveBytes stream. Successive
                    // GetBytes calls continue the stream, so the IV must be taken first and the
                    // key second to match the values used for encryption; swapping the two calls
                    // changes both. With RijndaelManaged defaults this takes 16 bytes for the IV
                    // and 32 bytes for the key.
                    RijndaelManaged rijAlg = new RijndaelManaged();
                    byte[] _key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
                    byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
                    PasswordDeriveBytes pdb = new PasswordDeriveBytes(_key, _salt);
                    rijAlg.IV = pdb.GetBytes(rijAlg.BlockSize / 8);
                    rijAlg.Key = pdb.GetBytes(rijAlg.KeySize / 8);

                    //Decrypt the xml
                    Decrypt(doc, rijAlg);

                    //Create another xml file
                    string xmlTempPath = Path.GetTempPath() + "config_temp.xml";
                    // The decrypted document is saved to the temp folder so that XmlTextReader can
                    // walk it node by node. The file is deleted after parsing.
                    doc.Save(xmlTempPath);

                    XmlTextReader txtReader = new XmlTextReader(xmlTempPath);
                    // WhitespaceHandling.None drops whitespace nodes, so the Read right after a
                    // Data element lands on its text.
                    txtReader.WhitespaceHandling = WhitespaceHandling.None;
                    string rowName = "";
                    int columnNum = 0;
                    byte productID = 0;
                    

                    // The outer loop only looks for the Products worksheet; every other element,
                    // text or comment node is passed over.
                    while (txtReader.Read())
                    {
                        switch (txtReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if ((txtReader.Name == "Worksheet") && (txtReader.GetAttribute("ss:Name") == "Products"))                                
                                {
                                    // Skips everything up to the end of the first Row, which is
                                    // the header row of the sheet.
                                    while (txtReader.Read())
                                    {
                                        if ((txtReader.NodeType == XmlNodeType.EndElement) && (txtReader.Name == "Row"))
                                            break;
                                    }
                                    // Reads rows until the sheet ends. columnNum holds the column
                                    // of the next Data: it restarts at 1 on each Row, jumps to
                                    // ss:Index when a Cell names its column (the spreadsheet XML
                                    // form for skipped empty cells), and moves on by one after
                                    // each Data that has text. A Data element without text does
                                    // not advance it. Example: data in columns 1 and 2, then a
                                    // Cell with ss:Index="5", fills columns 1, 2 and 5.
                                    while (txtReader.Read())
                                    {
                                        if ((txtReader.NodeType == XmlNodeType.EndElement) && (txtReader.Name == "Worksheet"))
                                            break;
                                        else
                                        {
                                            //here we read the fields of the Worksheet
                                            if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Row"))
                                                columnNum = 1;
                                            //get index attribute from xml
                                            if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Cell") && (txtReader.GetAttribute("ss:Index") != null))
                                                columnNum = Convert.ToInt16(txtReader.GetAttribute("ss:Index"));
                                            //get Data values
                                            if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Data"))
                                            {
                                                txtReader.Read();
                                                if ((txtReader.NodeType == XmlNodeType.Text) && (txtReader.HasValue))
                                                {
                                                    // The column decides which field of the current
                                                    // product receives the value. Rows are processed in
                                                    // file order, so the ProductName column must come
                                                    // before ProductID. productID keeps the previous
                                                    // row's value until the next ProductID column
                                                    // changes it.
                                                    switch (columnNum)
                                                    {
                                                        case (int)ConfigIndex.ProductName:
                                                            rowName = txtReader.Value.Trim();
                                                            break;
                                                        case (int)ConfigIndex.ProductID:
                                                            //maximum number of products
                                                            if (rowName == "MAX_PRODUCTS")
                                                            {
                                                                //get maximum number of products
                                                                MAX_PRODUCTS = Int32.Parse(txtReader.Value, System.Globalization.NumberStyles.Integer);

                                                                //create number of elements in list
                                                                configInfo = new ProductInfo[MAX_PRODUCTS];
                                                                // A row named MAX_PRODUCTS carries the table size in
                                                                // its ProductID column. It must come before any
                                                                // product row, because it allocates configInfo with
                                                                // one empty ProductInfo per ID. Example: a value of
                                                                // 30 allows product IDs 0 to 29.
                                                                for (int i = 0; i < MAX_PRODUCTS; i++)
                                                                {
                                                                    configInfo[i] = new ProductInfo();
                                                                }
                                                            }
                                                            else //the rest of config file
                                                            {
                                                                // The ProductID of any other row is parsed as a byte
                                                                // and used directly as the configInfo index. The
                                                                // row's name becomes that product's display name.
                                                                productID = Byte.Parse(txtReader.Value, System.Globalization.NumberStyles.Integer);
                                                                configInfo[productID].productName = rowName;
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.MemorySize:
                                                            // Memory size is kept as raw text.
                                                            configInfo[productID].memSize = txtReader.Value;
                                                            break;
                                                        case (int)ConfigIndex.USBID:
                                                            // A product may list several USB IDs separated by
                                                            // ';', and each is mapped to this product. An ID
                                                            // already mapped to an earlier product keeps its
                                                            // first owner. Example: "A;B" maps both A and B to
                                                            // the current product ID.
                                                            string[] usbIds = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            foreach (string usbId in usbIds)
                                                            {
                                                                if (!supDevicesDict.ContainsKey(usbId))
                                                                {
                                                                    supDevicesDict.Add(usbId, productID);
                                                                }
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.Atmel:
                                                            // Atmel column: "N" alone means no Atmel part.
                                                            // Otherwise four ';' fields are read: a presence
                                                            // flag, manual reset Y/N, external tool Y/N, and the
                                                            // upgrade time as an integer. Example: "Y;N;Y;30"
                                                            // gives atmel true, atmelManualReset false,
                                                            // atmelExtTool true and atmelUpgradeTime 30. Any
                                                            // first field other than N counts as present. Fewer
                                                            // fields throw, and LoadConfig then returns false.
                                                            string[] atmelInfo = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            if (atmelInfo[0] == "N")
                                                            {
                                                                configInfo[productID].atmel = false;
                                                            }
                                                            else
                                                            {
                                                                configInfo[productID].atmel = true;
                                                                if (atmelInfo[1] == "Y")
                                                                    configInfo[productID].atmelManualReset = true;
                                                                else
                                                                    configInfo[productID].atmelManualReset = false;
                                                                if (atmelInfo[2] == "Y")
                                                                    configInfo[productID].atmelExtTool = true;
                                                                else
                                                                    configInfo[productID].atmelExtTool = false;
                                                                configInfo[productID].atmelUpgradeTime = Int32.Parse(atmelInfo[3]);
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.CSR:
                                                            // CSR column with three fields: presence, manual
                                                            // reset Y/N, and upgrade time. Example: "Y;Y;45"
                                                            // sets csr, csrManualReset and csrUpgradeTime 45;
                                                            // "N" alone clears csr.
                                                            string[] csrInfo = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            if (csrInfo[0] == "N")
                                                            {
                                                                configInfo[productID].csr = false;
                                                            }
                                                            else
                                                            {
                                                                configInfo[productID].csr = true;
                                                                if (csrInfo[1] == "Y")
                                                                    configInfo[productID].csrManualReset = true;
                                                                else
                                                                    configInfo[productID].csrManualReset = false;
                                                                configInfo[productID].csrUpgradeTime = Int32.Parse(csrInfo[2]);
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.DSP:
                                                            // DSP column: "N", or a presence flag followed by
                                                            // the upgrade time, for example "Y;20".
                                                            string[] dspInfo = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            if (dspInfo[0] == "N")
                                                            {
                                                                configInfo[productID].dsp = false;
                                                            }
                                                            else
                                                            {
                                                                configInfo[productID].dsp = true;
                                                                configInfo[productID].dspUpgradeTime = Int32.Parse(dspInfo[1]);
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.NXP_KU84:
                                                            // Unlike the columns above, this one tests for "Y".
                                                            // Any other first field leaves nxpku84 false, and
                                                            // only "Y" reads the upgrade time from the second
                                                            // field.
                                                            string[] nxpku84Info = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            if (nxpku84Info[0] == "Y")
                                                            {
                                                                configInfo[productID].nxpku84 = true;
                                                                configInfo[productID].nxpku84UpgradeTime = Int32.Parse(nxpku84Info[1]);
                                                            }
                                                            else
                                                            {
                                                                configInfo[productID].nxpku84 = false;
                                                            }
                                                            break;
                                                        case (int)ConfigIndex.SendFactoryTest:
                                                            // Yes/no columns compare trimmed, upper-cased text
                                                            // with "Y". So "y" and " Y " count as yes, and
                                                            // anything else counts as no.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].sendFactoryTest = true;
                                                            else
                                                                configInfo[productID].sendFactoryTest = false;
                                                            break;
                                                        case (int)ConfigIndex.LEDs:
                                                            // LED list kept as ';'-separated entries.
                                                            // deviceIdentifyWorker_DoWork treats a first entry
                                                            // of "N/A" as no Identify support; otherwise it
                                                            // passes the list to IdentifyDevice.
                                                            configInfo[productID].leds = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            break;
                                                        case (int)ConfigIndex.LogSize:
                                                            // Log size as a 16-bit integer. retrieveLogMain
                                                            // allows Retrieve Log only when it is above zero.
                                                            configInfo[productID].logSize = Int16.Parse(txtReader.Value, System.Globalization.NumberStyles.Integer);
                                                            break;
                                                        case (int)ConfigIndex.MultipleVersions:
                                                            // When this is set, the Information request also
                                                            // asks for a build checksum, using csCommand.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].multipleVersions = true;
                                                            else
                                                                configInfo[productID].multipleVersions = false;
                                                            break;
                                                        case (int)ConfigIndex.VoicePrompts:
                                                            // When this is set, the Information request also
                                                            // reads the voice prompt languages through CSR mode.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].voicePrompts = true;
                                                            else
                                                                configInfo[productID].voicePrompts = false;
                                                            break;
                                                        case (int)ConfigIndex.Upgrade:
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].upgrade = true;
                                                            else
                                                                configInfo[productID].upgrade = false;
                                                            break;
                                                        case (int)ConfigIndex.RetrieveLog:
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].retrieveLog = true;
                                                            else
                                                                configInfo[productID].retrieveLog = false;
                                                            break;
                                                        case (int)ConfigIndex.Configuration:
                                                            // configurationMain refuses the Configuration action
                                                            // for products that have this set to no.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].configuration = true;
                                                            else
                                                                configInfo[productID].configuration = false;
                                                            break;
                                                        case (int)ConfigIndex.Audio:
                                                            // audioMain refuses Audio for USB devices of
                                                            // products that have this set to no; Bluetooth
                                                            // entries are not checked against it.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].audio = true;
                                                            else
                                                                configInfo[productID].audio = false;
                                                            break;
                                                        case (int)ConfigIndex.CSCommand:
                                                            // Command text passed to GetDeviceFWChecksum when
                                                            // multipleVersions is set.
                                                            configInfo[productID].csCommand = txtReader.Value;
                                                            break;
                                                        case (int)ConfigIndex.Components:
                                                            // Codeplug components as ';'-separated "name:icon"
                                                            // pairs, used to build the tree in the Configuration
                                                            // tab.
                                                            configInfo[productID].cpComponents = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                            break;
                                                        case (int)ConfigIndex.HwRev:
                                                            // When this is set, upgradeMain reads each device's
                                                            // version and compares hardware revisions before
                                                            // opening the Upgrade tab.
                                                            if (txtReader.Value.Trim().ToUpper() == "Y")
                                                                configInfo[productID].hwRev = true;
                                                            else
                                                                configInfo[productID].hwRev = false;
                                                            break;
                                                        case (int)ConfigIndex.AcmpVer:
                                                            // Any non-zero protocol version is stored as 1, so
                                                            // configInfo holds only 0 or 1. Example: "2" is
                                                            // stored as 1. Version 0 reads and writes the whole
                                                            // codeplug in one request; version 1 uses one
                                                            // request per field.
                                                            if (Byte.Parse(txtReader.Value.Trim()) == 0)
                                                                configInfo[productID].acmpVer = 0;
                                                            else
                                                                configInfo[productID].acmpVer = 1;
                                                            break;                                                           
                                                        default:
                                                            break;
                                                    }
                                                    columnNum++;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            case XmlNodeType.Text:
                                break;
                            case XmlNodeType.Comment:
                                break;
                            case XmlNodeType.EndElement:
                                break;
                            default:
                                break;
                        }
                    }
                    // The reader is closed before the temporary file is deleted, because the open
                    // reader still holds the file.
                    txtReader.Close();
                    //Delete temporary xml file
                    File.Delete(xmlTempPath);
                    return true;
                }
                else
                {
                    // A missing file returns false, which makes the constructor shut the
                    // application down.
                    return false;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                // Parse errors, such as a bad number or a product ID at or above MAX_PRODUCTS, end
                // up here and also make the constructor abort.
                return false;
            }
        }

        private void LoadFZapdll()
        {
            // Only checks that the four libraries exist under the install folder. Each missing
            // file shows its own message and calls Shutdown.
            string[] dllFiles = new string[]
            {
                AppConstants.DEFAULT_INSTALL_DIR + "\\FZapIICommonLibrary.dll",
                AppConstants.DEFAULT_INSTALL_DIR + "\\MainProcessor.dll",
                AppConstants.DEFAULT_INSTALL_DIR + "\\ICSharpCode.SharpZipLib.dll",
                AppConstants.DEFAULT_INSTALL_DIR + "\\SCPW32.dll"
            };
            for (int index = 0; index < dllFiles.Length; index++)
            {
                if (!File.Exists(dllFiles[index]))
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "File: " + dllFiles[index] + " does not exist. Please reinstall the application and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Rebuilds upakList from the upgrade folder. Every subfolder is a candidate package
        /// described by an .lmx file of the same name, decrypted the same way as the configuration
        /// file and parsed into one PackageInfo. A package is kept only if it has Atmel data when
        /// its product needs Atmel and, for CSR products, only if its CSR file exists and its MD5
        /// matches the listed checksum. The lists are cleared rather than replaced, so a GroupNode
        /// that already holds a product's list sees the new contents.
        /// </summary>
        public static void SearchUpgradePackages()
        {
            try
            {                
                //initialize list of upgrade packages for each product
                for (int i = 0; i < upakList.Length; i++)
                {
                    if (upakList[i] != null)
                    {
                        upakList[i].Clear();
                    }
                }

                if (Directory.Exists(AppConstants.DEFAULT_UPGRADE_DIR))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(AppConstants.DEFAULT_UPGRADE_DIR);
                    // The package name is the folder name, and the descriptor must share it:
                    // folder "Pkg1" needs Pkg1\Pkg1.lmx, and folders without it are skipped.
                    foreach (DirectoryInfo subDir in directoryInfo.GetDirectories())
                    {
                        string path = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + subDir.Name + "\\" + subDir.Name + ".lmx";
                        if (File.Exists(path))
                        {
                            //Extract info from xml                            
                            XmlDocument doc = new XmlDocument();
                            doc.PreserveWhitespace = true;
                            doc.Load(path);
                            RijndaelManaged rijAlg = new RijndaelManaged();
                            byte[] _key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
                            byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
                            PasswordDeriveBytes pdb = new PasswordDeriveBytes(_key, _salt);
                            rijAlg.IV = pdb.GetBytes(rijAlg.BlockSize / 8);
                            rijAlg.Key = pdb.GetBytes(rijAlg.KeySize / 8);

                            //Decrypt the xml
                            Decrypt(doc, rijAlg);

                            //Create another xml file
                            string xmlTempPath = Path.GetTempPath() + "upak_temp.xml";
                            doc.Save(xmlTempPath);

                            //Extract info from the xml file and store them
                            XmlTextReader txtReader = new XmlTextReader(xmlTempPath);
                            txtReader.WhitespaceHandling = WhitespaceHandling.None;
                            // upak is created at the UpgradePackage element, so that element must
                            // come before every other element read here. index counts File
                            // elements within this one descriptor and fills the Atmel array in
                            // order.
                            PackageInfo upak = null;
                            int index = 0;
                            while (txtReader.Read())
                            {
                                switch (txtReader.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        if (txtReader.Name == "UpgradePackage")
                                        {
                                            upak = new PackageInfo();
                                            upak.upakName = subDir.Name;
                                        }

                                        else if (txtReader.Name == "Product")
                                        {
                                            //product number
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                // The product number becomes the index into
                                                // configInfo and upakList for this package.
                                                upak.product = Convert.ToInt16(txtReader.Value);
                                            }
                                        }
                                        else if (txtReader.Name == "Version")
                                        {
                                            //version
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                upak.version = txtReader.Value.Trim();
                                            }
                                        }
                                        else if (txtReader.Name == "Atmel")
                                        {
                                            int fileCount = 0;
                                            // Atmel data comes in two layouts. With a Count
                                            // attribute, the element only sizes the array and the
                                            // following File elements fill it. Without Count, the
                                            // element itself carries one firmware name and an
                                            // optional Checksum, stored as "N/A" when absent.
                                            // Example: Count="2" gives a two-slot array, which the
                                            // next two File elements fill.
                                            if (txtReader.GetAttribute("Count") != null) //Multiple Atmel Firmware files
                                            {
                                                fileCount = Convert.ToInt16(txtReader.GetAttribute("Count"));
                                                upak.atmelInfo = new AtmelInfo[fileCount];                                                
                                            }
                                            else
                                            {
                                                upak.atmelInfo = new AtmelInfo[1];
                                                upak.atmelInfo[0] = new AtmelInfo();
                                                if (txtReader.GetAttribute("Checksum") != null)
                                                {
                                                    upak.atmelInfo[0].atmelFileChecksum = txtReader.GetAttribute("Checksum");
                                                }
                                                else
                                                {
                                                    upak.atmelInfo[0].atmelFileChecksum = "N/A";
                                                }
                                                //Firmware file
                                                txtReader.Read();
                                                if (txtReader.NodeType == XmlNodeType.Text)
                                                {
                                                    upak.atmelInfo[0].atmelFWName = txtReader.Value.Trim();
                                                }
                                            }
                                        }
                                        else if (txtReader.Name == "File")
                                        {
                                            // Each File fills the next Atmel slot in order. fileCS
                                            // is the whole-file checksum, and fwCS is a
                                            // comma-separated list of firmware checksums, each
                                            // trimmed. Example: fwCS="AB, CD" adds "AB" and "CD".
                                            upak.atmelInfo[index] = new AtmelInfo();
                                            //Full file checksum
                                            if (txtReader.GetAttribute("fileCS") != null)
                                            {
                                                upak.atmelInfo[index].atmelFileChecksum = txtReader.GetAttribute("fileCS");
                                            }
                                            else
                                            {
                                                upak.atmelInfo[index].atmelFileChecksum = "N/A";
                                            }
                                            //FW checksum                                        
                                            if (txtReader.GetAttribute("fwCS") != null)
                                            {
                                                string[] fwChecksums = txtReader.GetAttribute("fwCS").Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                for (int x = 0; x < fwChecksums.Length; x++)
                                                {
                                                    upak.atmelInfo[index].atmelFWChecksum.Add(fwChecksums[x].Trim());
                                                }
                                            }
                                            //Firmware file
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                upak.atmelInfo[index].atmelFWName = txtReader.Value.Trim();
                                            }

                                            index++;
                                        }
                                        else if (txtReader.Name == "CSR")
                                        {
                                            //Full file checksum
                                            if (txtReader.GetAttribute("Checksum") != null)
                                            {
                                                // CSR, DSP and NXP entries share one shape: an
                                                // optional Checksum attribute, stored as "N/A" when
                                                // absent, and the firmware file name as the element
                                                // text.
                                                upak.csrChecksum = txtReader.GetAttribute("Checksum");
                                            }
                                            else
                                            {
                                                upak.csrChecksum = "N/A";
                                            }
                                            //Firmware file
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                upak.csrFWName = txtReader.Value.Trim();
                                            }
                                        }
                                        else if (txtReader.Name == "DSP")
                                        {
                                            //Full file checksum
                                            if (txtReader.GetAttribute("Checksum") != null)
                                            {
                                                upak.dspChecksum = txtReader.GetAttribute("Checksum");
                                            }
                                            else
                                            {
                                                upak.dspChecksum = "N/A";
                                            }
                                            //Firmware file
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                upak.dspFWName = txtReader.Value.Trim();
                                            }
                                        }
                                        else if (txtReader.Name == "NXP")
                                        {
                                            //Full file checksum
                                            if (txtReader.GetAttribute("Checksum") != null)
                                            {
                                                upak.nxpku84Checksum = txtReader.GetAttribute("Checksum");
                                            }
                                            else
                                            {
                                                upak.nxpku84Checksum = "N/A";
                                            }
                                            //Firmware file
                                            txtReader.Read();
                                            if (txtReader.NodeType == XmlNodeType.Text)
                                            {
                                                upak.nxpku84FWName = txtReader.Value.Trim();
                                            }
                                        }
                                        break;
                                    case XmlNodeType.Text:
                                        break;
                                    case XmlNodeType.Comment:
                                        break;
                                    case XmlNodeType.EndElement:
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // The reader must be closed before the file is deleted, and before the
                            // next descriptor is saved to the same temporary path.
                            txtReader.Close();

                            //Delete temporary xml file
                            File.Delete(xmlTempPath);

                            // An Atmel product whose descriptor had no Atmel element is left out
                            // of the lists.
                            if (configInfo[upak.product].atmel && (upak.atmelInfo == null))
                            {
                                //continue upgrade file search loop  
                                continue;
                            }

                            // For CSR products, the CSR file named in the descriptor must exist in
                            // the package folder. Its MD5, as hex text from
                            // RetrieveMD5HashFromFile, must also equal the descriptor's checksum
                            // string exactly; otherwise the package is skipped.
                            if (configInfo[upak.product].csr)
                            {
                                string calCSRMD5Checksum = string.Empty;
                                if (!File.Exists(AppConstants.DEFAULT_UPGRADE_DIR + "\\" + subDir.Name + "\\" + upak.csrFWName))
                                {
                                    //continue upgrade file search loop
                                    continue;
                                }
                                calCSRMD5Checksum = Main.RetrieveMD5HashFromFile(AppConstants.DEFAULT_UPGRADE_DIR + "\\" + subDir.Name + "\\" + upak.csrFWName);
                                if (calCSRMD5Checksum != upak.csrChecksum)
                                {
                                    //continue upgrade file search loop
                                    continue;
                                }
                            }

                            //add upgrade package
                            if (upakList[upak.product] == null)
                            {
                                // A slot is created on first use, so products without packages
                                // keep a null slot.
                                upakList[upak.product] = new List<PackageInfo>();
                            }
                            upakList[upak.product].Add(upak);
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                // Any failure ends the whole search; packages added before the failure stay in the
                // lists.
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hashes the whole file with MD5 and returns the hash as hex text through
        /// AccyUtils.ByteArrayToHexString. Used to compare CSR firmware files against the checksum
        /// in their package descriptor.
        /// </summary>
        public static string RetrieveMD5HashFromFile(string fileName)
        {
            byte[] hash = null;
            try
            {
                FileStream file = new FileStream(fileName, FileMode.Open);
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                hash = md5.ComputeHash(file);
                file.Close();
            }
            catch (Exception e0)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return AccyUtils.ByteArrayToHexString(hash);
        }

        /// <summary>
        /// Handles the routed close event from any CloseableTabItem in the window. args.Source is
        /// the tab that raised it, and the tab is removed from the TabControl that holds it.
        /// Sources that are not tabs, and tabs without a TabControl parent, are ignored.
        /// </summary>
        private void CloseTab(object source, RoutedEventArgs args)
        {
            try
            {
                TabItem tabItem = args.Source as TabItem;
                if (tabItem != null)
                {
                    TabControl tabControl = tabItem.Parent as TabControl;
                    if (tabControl != null)
                        tabControl.Items.Remove(tabItem);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Collapsing the side expander shrinks the navigation column to a fixed 25-pixel strip
        /// that still shows the expander header.
        /// </summary>
        private void expanderCollapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                sideExpander.Header = "Show Navigation Panel";
                GridLengthConverter converter = new GridLengthConverter();
                mainGrd.ColumnDefinitions[0].Width = (GridLength)converter.ConvertFromString("25");
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Restores the navigation column to a 0.25 star width, so it takes a proportional share of
        /// the window width next to the other star columns.
        /// </summary>
        private void expanderExpanded(object sender, RoutedEventArgs e)
        {
            try
            {
                sideExpander.Header = "Hide Navigation Panel";
                mainGrd.ColumnDefinitions[0].Width = new GridLength(0.25, GridUnitType.Star);
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Blinks the status text held in the timer's Tag, once per tick: even counts show it in
        /// green and odd counts clear it. Example: counts 0, 1 and 2 show, clear and show. When the
        /// worker sets statusBarTimerStop, the next tick stops this timer and clears the bar, so
        /// the text can stay up to one interval after the operation ends. sbCounter is not reset
        /// between operations, so a new blink may start on either phase.
        /// </summary>
        private void statusBarTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                DispatcherTimer timer = (DispatcherTimer)sender;
                if (statusBarTimerStop)
                {
                    timer.Stop();
                    UpdateStatusBar(String.Empty, null);
                }
                else if (sbCounter % 2 == 0)
                {
                    UpdateStatusBar((String)timer.Tag, Brushes.Green);
                }
                else
                {
                    UpdateStatusBar(String.Empty, null);
                }
                // Taking the remainder by int.MaxValue sends the counter from int.MaxValue - 1
                // back to 0, so the increment never overflows.
                sbCounter = (sbCounter + 1) % int.MaxValue;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Right-click first selects the item under the pointer, so the context menu and the
        /// selection-driven toolbar agree. The shared context menu is then filled according to the
        /// node type.
        /// </summary>
        private void treeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Right)
                    return;

                TreeView treeView = sender as TreeView;
                Point point = e.GetPosition(treeView);
                // InputHitTest returns the innermost visual under the point, such as a text
                // element or a border. Walking up the visual tree finds the TreeViewItem that
                // contains it. A click on empty space finds none and leaves the menu unchanged.
                TreeViewItem item = GetDependencyObjectFromVisualTree(treeView.InputHitTest(point) as DependencyObject, typeof(TreeViewItem)) as TreeViewItem;
                if (item == null)
                    return;

                // Selecting the item raises SelectedItemChanged, which updates the toolbar before
                // the menu is built.
                item.IsSelected = true;
                DeviceNode devNode = treeView.SelectedItem as DeviceNode;
                GroupNode groupNode = treeView.SelectedItem as GroupNode;
                mainContextMenu.Visibility = Visibility.Visible;
                mainContextMenu.Items.Clear();
                // A product group under USB offers Upgrade All, and an entry under BLUETOOTH
                // offers Audio. Each item's Tag stores the node's Text, which the click handlers
                // match against the tree.
                if (groupNode != null)
                {
                    if (groupNode.Parent.Text == "USB")
                    {
                        miUpgradeAll.Tag = groupNode.Text;
                        mainContextMenu.Items.Add(miUpgradeAll);
                    }
                    else if (groupNode.Parent.Text == "BLUETOOTH")
                    {
                        miAudio.Tag = groupNode.Text;
                        mainContextMenu.Items.Add(miAudio);
                    }
                }
                else if (devNode != null)
                {
                    // A USB device gets every per-device action. The Upgrade handler finds the
                    // node by its Tag text; the other handlers read the tree selection that was
                    // just set.
                    miUpgrade.Tag = devNode.Text;
                    miRetrieveLog.Tag = devNode.Text;
                    miIdentify.Tag = devNode.Text;
                    miInformation.Tag = devNode.Text;
                    miConfiguration.Tag = devNode.Text;
                    miAudio.Tag = devNode.Text;
                    mainContextMenu.Items.Add(miUpgrade);
                    mainContextMenu.Items.Add(miRetrieveLog);
                    mainContextMenu.Items.Add(miIdentify);
                    mainContextMenu.Items.Add(miInformation);
                    mainContextMenu.Items.Add(miConfiguration);
                    mainContextMenu.Items.Add(miAudio);
                }
                else
                {
                    // Root and type nodes get no menu.
                    mainContextMenu.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Enables the menu and toolbar actions that fit the selected node: none for the root and
        /// type nodes, Upgrade for a USB product group, Audio for a Bluetooth entry, and every
        /// per-device action for a USB device. The device branch does not reset first, because it
        /// enables every control that ResetMenuToolBar turns off except Write, which keeps its
        /// state.
        /// </summary>
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                TreeView treeView = mainTrv;
                RootNode rn = treeView.SelectedItem as RootNode;
                TypeNode tn = treeView.SelectedItem as TypeNode;
                GroupNode gn = treeView.SelectedItem as GroupNode;
                DeviceNode dn = treeView.SelectedItem as DeviceNode;
                if ((rn != null) || (tn != null))
                {
                    ResetMenuToolBar();
                }
                else if (gn != null)
                {
                    ResetMenuToolBar();
                    if (gn.Parent.Text == "USB")
                    {
                        upgradeMen.IsEnabled = true;
                        tbUpgradeBtn.IsEnabled = true;
                    }
                    else if (gn.Parent.Text == "BLUETOOTH")
                    {
                        audioMen.IsEnabled = true;
                        tbAudioBtn.IsEnabled = true;
                    }
                }
                else if (dn != null)
                {
                    upgradeMen.IsEnabled = true;
                    retrieveLogMen.IsEnabled = true;
                    configurationMen.IsEnabled = true;
                    identifyMen.IsEnabled = true;
                    informationMen.IsEnabled = true;
                    audioMen.IsEnabled = true;
                    tbUpgradeBtn.IsEnabled = true;
                    tbRetrieveLogBtn.IsEnabled = true;
                    tbConfigurationBtn.IsEnabled = true;
                    tbIdentifyBtn.IsEnabled = true;
                    tbInformationBtn.IsEnabled = true;
                    tbAudioBtn.IsEnabled = true;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// DoWork only passes the argument through; starting the worker serves to raise the
        /// completion handler below.
        /// </summary>
        private void updateTreeView_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = e.Argument;
        }

        /// <summary>
        /// Rebuilds the whole device tree on the UI thread. It resets a device found in Atmel DFU
        /// mode, empties rootNode, and finds the supported USB serial ports, putting each one into
        /// test mode. It then adds one USB group per product ID with one entry per port. A
        /// BLUETOOTH branch follows when Bluetooth is enabled and devices are found. The status bar
        /// shows the search while this runs.
        /// </summary>
        private void updateTreeView_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            GroupNode productNode = null;
            try
            {
                UpdateStatusBar("SEARCHING FOR DEVICES", Brushes.Green);
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    if (AccyUtils.IsDeviceInAtmelDFUMode())
                    {
                        // A device found in Atmel DFU mode is reset before the search.
                        AccyUtils.ResetAtmel(AppConstants.ATMEL_RESET_TIMEOUT);
                    }
                    // Devices are removed from their groups first and then types from the root,
                    // working from the end of each list so indexes stay valid during removal.
                    DeviceTypeList.Clear();

                    //remove all devices and types from the tree
                    foreach (TypeNode tn in rootNode.Types)
                    {
                        foreach (GroupNode gn in tn.Groups)
                        {
                            for (int i = gn.Devices.Count - 1; i >= 0; i--)
                                gn.Devices.RemoveAt(i);
                        }
                    }
                    for (int i = rootNode.Types.Count - 1; i >= 0; i--)
                        rootNode.Types.RemoveAt(i);

                    rootNode.Text = Environment.MachineName;
                    rootNode.IconPath = "Images\\Computer.png";
                    DeviceTypeList.Add(rootNode);

                    Dictionary<string, string> usbDevices = new Dictionary<string, string>();
                    // usbDevices maps each port name to its USB ID. A false return skips the USB
                    // branch entirely.
                    if (AccyUtils.GetUSBDevicesList(supDevicesDict, ref usbDevices))
                    {
                        foreach (string portName in usbDevices.Keys)
                        {
                            // Each port is opened once to send the Atmel test-mode command and
                            // then closed again before the tree is built. The connection goes
                            // through the shared currentDevice, which is left disconnected
                            // afterwards.
                            currentDevice = new rs232Device((SerialDataReceivedEventHandler)null);
                            currentDevice.deviceConfig.PortName = portName;
                            if ((currentDevice != null) && AccyUtils.ConnectRS232(ref currentDevice, portName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                            {
                                AccyUtils.EnterAtmelTestMode(currentDevice);
                                AccyUtils.DisconnectRS232(ref currentDevice);
                            }
                        }

                        TypeNode usbNode = new TypeNode();
                        usbNode.Text = "USB";
                        usbNode.IconPath = "Images\\usb.png";
                        rootNode.Types.Add(usbNode);

                        // productAdded keeps one group per product: the first port of a product
                        // creates the group, and later ports of the same product are added under
                        // it.
                        bool[] productAdded = new bool[MAX_PRODUCTS];
                        string usbId = "";
                        // Ports seen for the first time get the next DeviceN label. Example: the
                        // first refresh finds COM3 and COM5 and labels them Device1 and Device2.
                        // If COM3 is unplugged and later reappears, it is Device1 again, and a new
                        // COM7 becomes Device3.
                        foreach (KeyValuePair<string, string> device in usbDevices)
                        {
                            if (!deviceNumDict.ContainsKey(device.Key))
                            {
                                deviceNumDict.Add(device.Key, "Device" + deviceNum.ToString());
                                deviceNum++;
                            }
                        }
                        for (int i = 0; i < MAX_PRODUCTS; i++)
                        {
                            productAdded[i] = false;
                        }
                        // Walks every labelled port. TryGetValue leaves usbId null for labelled
                        // ports that are not present now, and those are skipped.
                        foreach (KeyValuePair<string, string> device in deviceNumDict)
                        {
                            usbDevices.TryGetValue(device.Key, out usbId);
                            if ((usbId != null) && supDevicesDict.ContainsKey(usbId))
                            {
                                byte productID;
                                supDevicesDict.TryGetValue(usbId, out productID);
                                if (!productAdded[productID])
                                {
                                    productNode = new GroupNode();
                                    productNode.Parent = usbNode;
                                    productNode.Text = configInfo[productID].productName;
                                    productNode.ProductID = productID;
                                    // The group icon file name is built from the product ID, for
                                    // example Images\accy_icon7.png for product 7. The group also
                                    // gets that product's package list.
                                    productNode.IconPath = "Images\\accy_icon" + productNode.ProductID.ToString() + ".png";
                                    productNode.UpakList = upakList[productNode.ProductID];
                                    usbNode.Groups.Add(productNode);
                                    productAdded[productID] = true;
                                }
                                // The group is looked up again because it may have been created
                                // for an earlier port of the same product.
                                GroupNode parentNode = GetProductNode(usbNode, productID);
                                DeviceNode dn = new DeviceNode();
                                dn.PortName = device.Key;
                                dn.Product = parentNode;
                                dn.Text = device.Value;
                                parentNode.Devices.Add(dn);
                            }
                        }
                    }

                    // The Bluetooth branch appears only when Bluetooth is enabled and at least one
                    // device is returned.
                    if (AccyBluetooth.BluetoothIsEnabled())
                    {
                        // Each Bluetooth device becomes its own group under BLUETOOTH, labelled
                        // with its name and colon-separated address. The group keeps the address
                        // for the Audio tab.
                        btDeviceList = AccyBluetooth.DiscoverDevices(true, true, false, false);
                        if (btDeviceList.Count > 0)
                        {
                            TypeNode btNode = new TypeNode();
                            btNode.Text = "BLUETOOTH";
                            btNode.IconPath = "Images\\bluetooth.png";
                            rootNode.Types.Add(btNode);
                            for (int i = 0; i < btDeviceList.Count; i++)
                            {
                                productNode = new GroupNode();
                                productNode.Parent = btNode;
                                productNode.Text = btDeviceList[i].DeviceName + " [" + btDeviceList[i].DeviceAddress.ToString().MacWithColons() + "]";
                                productNode.IconPath = "Images\\APX_7000.jpg";
                                productNode.BtAddress = btDeviceList[i].DeviceAddress;
                                btNode.Groups.Add(productNode);
                            }
                        }
                    }
                }));
                // The status text is cleared only after the rebuild has finished, since
                // Dispatcher.Invoke waits for the delegate.
                UpdateStatusBar(String.Empty, null);
            }
            catch (Exception e0)
            {
                // A missing Bluetooth stack is recognised by the exception message text and
                // reported as a disabled-Bluetooth message. USB entries added before the failure
                // stay in the tree.
                if (e0.Message.Contains("No supported Bluetooth protocol stack found"))
                {
                    CustomMessageBox.Show("Bluetooth is disabled or unsupported on this PC." + Environment.NewLine + "Please enable Bluetooth and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            }
        }

        /// <summary>
        /// Turns off the left panel, Bluetooth discovery and every menu and toolbar action
        /// together.
        /// </summary>
        private void disableControls_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    leftTabCtrl.IsEnabled = false;
                    discoverBTMen.IsEnabled = false;
                    ResetMenuToolBar();
                }));
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Runs when EnableControls starts its worker, which lets worker threads restore the UI.
        /// After ResetMenuToolBar, all actions stay off until the user selects a node again. Close
        /// is enabled only while a tab is still open on the right.
        /// </summary>
        private void enableControls_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    leftTabCtrl.IsEnabled = true;
                    discoverBTMen.IsEnabled = true;
                    ResetMenuToolBar();
                    if (rightTabOpen())
                        closeMen.IsEnabled = true;
                    else
                        closeMen.IsEnabled = false;
                }));
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Enables the Close menu when started through EnableClose.
        /// </summary>
        private void enableClose_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                closeMen.IsEnabled = true;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Runs closeMain when the worker started by CloseAll completes, so other threads can close
        /// the open tab.
        /// </summary>
        private void close_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                closeMain();
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Blinks the device's LEDs. It runs on the worker thread with the DeviceNode passed by
        /// identifyMain. Support is decided by the LED list from the configuration. A supported
        /// device has its port opened, enters test mode when the product needs it, receives
        /// IdentifyDevice with the LED list, and has its port closed. Every path sets
        /// statusBarTimerStop so the blinking status text stops, and the finally block refreshes
        /// the tree and re-enables the controls.
        /// </summary>
        private void deviceIdentifyWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DeviceNode devNode = (DeviceNode)e.Argument;
                // A first LED entry of "N/A" marks products without Identify support.
                if (configInfo[devNode.Product.ProductID].leds[0] == "N/A")
                {
                    statusBarTimerStop = true;
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "This feature is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                    UpdateTreeView();
                    EnableControls();
                    return;
                }
                // If the port cannot be opened, a reconnect message is shown; statusBarTimerStop
                // is then set below, as on success.
                if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                {
                    // Products flagged sendFactoryTest are first switched with the Atmel test-mode
                    // command, and the identify command follows after a one-second wait.
                    if (configInfo[devNode.Product.ProductID].sendFactoryTest)
                    {
                        AccyUtils.EnterAtmelTestMode(currentDevice);
                        Thread.Sleep(1000);
                    }
                    AccyUtils.IdentifyDevice(ref currentDevice, configInfo[devNode.Product.ProductID].leds);
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
                else
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                statusBarTimerStop = true;
                return;
            }
            catch (Exception e0)
            {
                statusBarTimerStop = true;
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }
            finally
            {
                UpdateTreeView();
                EnableControls();
            }
        }

        /// <summary>
        /// Builds the Version line for the Information dialog. Replies arrive through ReadUSBData,
        /// so the handler is attached right after connecting and removed before each disconnect.
        /// The version is the reply text up to the first '_'. A build checksum and a list of voice
        /// prompt languages are added when the product has them. Example: reply "R01.02.03_xyz"
        /// with languages English and Spanish and no checksum gives "R01.02.03 (English, Spanish)".
        /// </summary>
        private void deviceInformationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DeviceNode devNode = (DeviceNode)e.Argument;
                if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                {
                    currentDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                    if (configInfo[devNode.Product.ProductID].sendFactoryTest)
                    {
                        AccyUtils.EnterAtmelTestMode(currentDevice);
                        Thread.Sleep(1000);
                    }

                    //get version
                    deviceInfo = null;
                    // GetDeviceInfo sends the request. deviceInfo is then polled for up to 200 ×
                    // 10 ms, about two seconds, and stays null if no reply came.
                    AccyUtils.GetDeviceInfo(currentDevice);
                    for (int i = 0; i < 200; i++)
                    {
                        if (deviceInfo != null)
                            break;
                        Thread.Sleep(10);
                    }
                    if (deviceInfo == null)
                    {
                        statusBarTimerStop = true;
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                        {
                            CustomMessageBox.Show(MainHandler.WPFHandler, "No information available for this device", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }));
                        if (currentDevice != null)
                        {
                            currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                            AccyUtils.DisconnectRS232(ref currentDevice);
                        }
                        return;
                    }
                    string version = AccyUtils.ByteArrayToString(deviceInfo).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                    int productID = devNode.Product.ProductID;
                    // For NXP products and the product IDs listed here, the version text is also
                    // cut at the first NUL character. Example: "R01.02" followed by NUL padding
                    // becomes "R01.02".
                    if (configInfo[productID].nxpku84 || (productID == 23) || (productID == 25) || (productID == 26) || (productID == 27) || (productID == 28))
                    {
                        version = version.Split("\0".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                    }

                    //get build checksum
                    if (configInfo[productID].multipleVersions)
                    {
                        // The second request reuses deviceInfo. It is cleared, GetDeviceFWChecksum
                        // is sent with the product's csCommand, and the same two-second wait
                        // applies. A reply is shown as hex after the version; no reply, or an
                        // empty hex string, leaves the version unchanged.
                        string buildChecksum = String.Empty;
                        deviceInfo = null;
                        AccyUtils.GetDeviceFWChecksum(currentDevice, configInfo[productID].csCommand);
                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;
                            Thread.Sleep(10);
                        }
                        if (deviceInfo != null)
                        {
                            buildChecksum = AccyUtils.ByteArrayToHexString(deviceInfo);
                            if (buildChecksum != String.Empty)
                            {
                                version = version + " (Build: " + buildChecksum + ")";
                            }
                        }
                    }

                    //get voice prompt languages
                    List<string> languages = null;
                    if (configInfo[productID].voicePrompts)
                    {
                        // Reading languages needs CSR mode. The device is told to enter it, the
                        // serial port is closed, and the CSR interface is polled every 500 ms for
                        // up to 20 seconds, which is 40 polls. timerCount reaching 20000 means the
                        // mode never appeared.
                        AccyUtils.EnterCSRMode(currentDevice);
                        Thread.Sleep(500);
                        currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                        AccyUtils.DisconnectRS232(ref currentDevice);

                        Int32 timerCount = 0;
                        for (timerCount = 0; timerCount < 20000; timerCount += 500)
                        {
                            if (AccyUtils.IsDeviceInCSRMode())
                            {
                                break;
                            }
                            Thread.Sleep(500);
                        }
                        if (timerCount == 20000)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                            {
                                CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to retrieve language information.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                        }
                        else
                        {
                            // The languages are joined with ", " inside parentheses after the
                            // version, and CSR mode is left afterwards through ExitCSRMode. A null
                            // or empty list adds nothing.
                            languages = AccyUtils.GetLanguageInfo(currentDevice, AppConstants.DEFAULT_INSTALL_DIR, AppConstants.DUMP_PSKEY_TIMEOUT, AppConstants.VP_LANGUAGES_DICT);
                            Thread.Sleep(1000);
                            if ((languages != null) && (languages.Count > 0))
                            {
                                version += " (";
                                for (int i = 0; i < languages.Count; i++)
                                {
                                    version += languages[i];
                                    if (i < languages.Count - 1)
                                        version += ", ";
                                }
                                version += ")";
                            }
                            AccyUtils.ExitCSRMode(AppConstants.DEFAULT_INSTALL_DIR, AppConstants.CSR_EXIT_TIMEOUT);
                        }
                    }

                    // The timer stop is set before the dialog opens, so the blinking status ends
                    // while the version is shown.
                    statusBarTimerStop = true;
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Version: " + version, "Device Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                    if (currentDevice != null)
                    {
                        currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                        AccyUtils.DisconnectRS232(ref currentDevice);
                    }
                }
                else
                {
                    statusBarTimerStop = true;
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                return;
            }
            catch (Exception e0)
            {
                statusBarTimerStop = true;
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }
            finally
            {
                // Whichever branch returned, the tree is refreshed and the controls restored from
                // this worker thread. Both calls only start workers, whose completion handlers
                // make their UI changes through Dispatcher.Invoke.
                UpdateTreeView();
                EnableControls();
            }
        }

        /// <summary>
        /// Linear search of the USB type node for the group with this product ID; returns null when
        /// no group has it.
        /// </summary>
        private GroupNode GetProductNode(TypeNode usbNode, int productID)
        {
            try
            {
                foreach (GroupNode gn in usbNode.Groups)
                {
                    if (gn.ProductID == productID)
                        return gn;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            return null;
        }

        /// <summary>
        /// Static entry point for a tree refresh from any class or thread; the worker's completion
        /// handler does the rebuild. When a refresh is already running, RunWorkerAsync throws. The
        /// exception is recognised by its message text and ignored, so the request merges with the
        /// running refresh.
        /// </summary>
        public static void UpdateTreeView()
        {
            try
            {
                updateTreeviewWorker.RunWorkerAsync();
            }
            catch (Exception e0)
            {
                if (!e0.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike EnableControls, this runs directly through Dispatcher.Invoke rather than a
        /// worker, so the left panel and the actions are off before the caller continues.
        /// </summary>
        public void DisableControls()
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    leftTabCtrl.IsEnabled = false;
                    discoverBTMen.IsEnabled = false;
                    ResetMenuToolBar();
                }));
            }
            catch (Exception e0)
            {
                if (!e0.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Static so that worker threads and other tabs can restore the controls; the change itself
        /// runs in enableControls_RunWorkerCompleted.
        /// </summary>
        public static void EnableControls()
        {
            try
            {
                enableControlsWorker.RunWorkerAsync();
            }
            catch (Exception e0)
            {
                if (!e0.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Static entry point that enables Close through enableClose_RunWorkerCompleted; a busy
        /// worker is ignored.
        /// </summary>
        public static void EnableClose()
        {
            try
            {
                enableCloseWorker.RunWorkerAsync();
            }
            catch (Exception e0)
            {
                if (!e0.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Static entry point that closes the open tab through closeMain in the worker's completion
        /// handler.
        /// </summary>
        public static void CloseAll()
        {
            try
            {
                closeWorker.RunWorkerAsync();
            }
            catch (Exception e0)
            {
                if (!e0.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns off every action in the menu and toolbar, Write included. Selection changes and
        /// the Configuration tab turn the needed actions back on.
        /// </summary>
        private void ResetMenuToolBar()
        {
            try
            {
                upgradeMen.IsEnabled = false;
                retrieveLogMen.IsEnabled = false;
                identifyMen.IsEnabled = false;
                informationMen.IsEnabled = false;
                configurationMen.IsEnabled = false;
                audioMen.IsEnabled = false;
                writeMen.IsEnabled = false;
                tbUpgradeBtn.IsEnabled = false;
                tbRetrieveLogBtn.IsEnabled = false;
                tbIdentifyBtn.IsEnabled = false;
                tbInformationBtn.IsEnabled = false;
                tbConfigurationBtn.IsEnabled = false;
                tbAudioBtn.IsEnabled = false;
                tbWriteBtn.IsEnabled = false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Sets the right-hand status text through the dispatcher, so any thread may call it. A
        /// null colour keeps the current foreground, which lets callers clear the text with
        /// (String.Empty, null).
        /// </summary>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    if (color != null)
                        sbTextRight.Foreground = color;
                    sbTextRight.Text = text;
                }));
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Empties the right tab control, before a new action tab opens or when Close is used.
        /// Audio and Configuration tabs are recognised by the type name of their content and have
        /// Cleanup called first. Closing a Configuration tab also empties its component tree. The
        /// loop casts every tab to CloseableTabItem, the type of every tab opened by this window.
        /// </summary>
        public void CleanUpRightPanel()
        {
            try
            {
                TabControl aTabControl = (TabControl)(this.FindName("rightTabCtrl"));
                foreach (CloseableTabItem auronTab in aTabControl.Items)
                {
                    if (auronTab.Content.GetType().Name == "Audio")
                    {
                        Audio audioTab = (Audio)auronTab.Content;
                        audioTab.Cleanup();                        
                    }
                    else if (auronTab.Content.GetType().Name == "Configuration")
                    {
                        Configuration cpTab = (Configuration)auronTab.Content;
                        cpTab.Cleanup();                       
                        //remove items in config tree 
                        for (int i = configNode.Devices.Count - 1; i >= 0; i--)
                            configNode.Devices.RemoveAt(i);                        
                    }
                }
                aTabControl.Items.Clear();
                closeMen.IsEnabled = false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        public static void aboutMain()
        {
            try
            {
                AboutDialog dlgAbout = new AboutDialog();
                dlgAbout.ShowDialog();
            }
            catch (Exception e0)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stores the path of the help file in the help folder beside the executable, then opens it
        /// at its table of contents through the Windows Forms help API, with no owner control.
        /// </summary>
        public static void helpMain()
        {
            try
            {
                HelpProvider.HelpFileName = AppDomain.CurrentDomain.BaseDirectory + @"help\APS.chm";
                System.Windows.Forms.Help.ShowHelp(null, HelpProvider.HelpFileName, System.Windows.Forms.HelpNavigator.TableOfContents);
            }
            catch (Exception e0)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation before quitting, with a stronger warning while an upgrade or log
        /// retrieval is running. On Yes, the WndProc hook added in window_SourceInitialized is
        /// removed and the application shuts down. On No, a window close is cancelled through args;
        /// menu and toolbar Exit pass null, so No simply returns.
        /// </summary>
        public void exitMain(CancelEventArgs args)
        {
            try
            {
                MessageBoxResult result = MessageBoxResult.None;
                if (Upgrade.getOverallUpgradeStatus())
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "The device is currently being upgraded.\nExiting the application will cause the device to be inoperable.\nAre you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                else if (RetrieveLog.getRetrieveLogStatus())
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "The device log is currently being retrieved.\nExiting the application will cause the device to be inoperable.\nAre you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                else
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "Are you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                if (result == MessageBoxResult.Yes)
                {
                    IntPtr handle = new WindowInteropHelper(this).Handle;
                    if (handle != IntPtr.Zero)
                    {
                        HwndSource.FromHwnd(handle).RemoveHook(this.WndProc);
                    }
                    Application.Current.Shutdown();
                }
                else
                {
                    if (args != null)
                        args.Cancel = true;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Opens the Upgrade tab for one device or for all devices of one product group, so the
        /// first device's product decides support and settings. Upgrade needs an Atmel or NXP part.
        /// For products with hwRev set, each device's version is read and the hardware revisions
        /// are compared. When revisions differ or cannot be read, a single device gets a revision
        /// entered by the user, and a group upgrade is refused.
        /// </summary>
        private void upgradeMain(List<DeviceNode> devList)
        {
            try
            {
                if (devList.Count > 0)
                {
                    if (configInfo[devList[0].Product.ProductID].atmel || configInfo[devList[0].Product.ProductID].nxpku84)
                    {
                        if (configInfo[devList[0].Product.ProductID].hwRev)
                        {
                            //Read version                            
                            storeVersionInfo(devList);
                            //Verify version    
                            if (!verifyHardwareRevision(devList))
                            {
                                UpdateStatusBar(String.Empty, null);

                                // Only a single device can be given a revision by hand. A group
                                // with differing or unreadable revisions is refused.
                                if (devList.Count == 1)
                                {
                                    HardwareRevisionDialog dlgRev = new HardwareRevisionDialog();
                                    dlgRev.ShowDialog();
                                    // An empty revision from the dialog cancels the upgrade.
                                    if (String.IsNullOrEmpty(dlgRev.Revision))
                                    {
                                        return;
                                    }
                                    else
                                    {
                                        // Builds a nine-character version around the entered
                                        // revision so that getHardwareRevision finds it at index
                                        // 4. Example: revision "B" gives "R00.B0.00", whose fifth
                                        // character is 'B'.
                                        devList[0].Version = "R0" + "0." + dlgRev.Revision + "0.00";
                                    }
                                }
                                else
                                {
                                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                                    {
                                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to upgrade all devices!!!" + Environment.NewLine + "All devices of the same product must have the same hardware revision for this operation." + Environment.NewLine + "Please select one device at a time to upgrade.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }));
                                    return;
                                }
                            }
                        }

                        // The new tab replaces whatever was open. The tree and the actions are
                        // then disabled until the tab is closed, and Close is enabled.
                        CleanUpRightPanel();
                        Upgrade upgradeUserControl = new Upgrade();
                        // The Upgrade control receives the status bar text block, the devices and
                        // their product node.
                        upgradeUserControl.sbControl = this.sbTextRight;
                        upgradeUserControl.DeviceList = devList;
                        upgradeUserControl.ProductNode = devList[0].Product;
                        upgradeUserControl.GroupName = "Select Upgrade Package:";
                        CloseableTabItem upgradeTabItem = new CloseableTabItem(false);
                        upgradeTabItem.VerticalAlignment = VerticalAlignment.Stretch;
                        upgradeTabItem.HorizontalAlignment = HorizontalAlignment.Stretch;
                        upgradeTabItem.Header = "Upgrade";
                        upgradeTabItem.FontSize = 15;
                        upgradeTabItem.Content = upgradeUserControl;
                        upgradeTabItem.VerticalContentAlignment = VerticalAlignment.Stretch;
                        upgradeTabItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        upgradeTabItem.IsSelected = true;
                        rightTabCtrl.Items.Add(upgradeTabItem);
                        DisableControls();
                        closeMen.IsEnabled = true;
                    }
                    else
                    {
                        CustomMessageBox.Show("Upgrade is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Please select the device you want to upgrade!", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Resets each device's progress, result image and upgrade flags, then passes the whole
        /// group to upgradeMain, so a previous run's state does not carry over.
        /// </summary>
        private void upgradeGroupMain(GroupNode gn)
        {
            try
            {
                if (gn != null)
                {
                    List<DeviceNode> devList = new List<DeviceNode>();
                    foreach (DeviceNode dn in gn.Devices)
                    {
                        dn.ProgressValue = 0.0;
                        dn.ImagePath = null;
                        dn.IsDeviceUpgrading = false;
                        dn.IsDeviceUpgraded = false;
                        devList.Add(dn);
                    }
                    upgradeMain(devList);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Same reset as upgradeGroupMain for a single device, then upgradeMain with a one-item
        /// list.
        /// </summary>
        private void upgradeDeviceMain(DeviceNode dn)
        {
            try
            {
                if (dn != null)
                {
                    List<DeviceNode> devList = new List<DeviceNode>();
                    dn.ProgressValue = 0.0;
                    dn.ImagePath = null;
                    dn.IsDeviceUpgrading = false;
                    dn.IsDeviceUpgraded = false;
                    devList.Add(dn);
                    upgradeMain(devList);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Reads the version of each listed device into DeviceNode.Version for the hardware
        /// revision check. The whole loop runs on the UI thread through Dispatcher.Invoke and
        /// blocks it until it ends. For each device, the port is opened with ReadUSBData attached,
        /// test mode is entered when needed, and deviceInfo is polled for up to two seconds. The
        /// first device that does not answer ends the loop after a two-second wait for USB
        /// enumeration. Devices after it keep their previous Version.
        /// </summary>
        private void storeVersionInfo(List<DeviceNode> devList)
        {
            try
            {
                UpdateStatusBar("PLEASE WAIT ...", Brushes.Green);
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    foreach (DeviceNode dn in devList)
                    {
                        if (AccyUtils.ConnectRS232(ref currentDevice, dn.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                        {
                            currentDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);

                            /* 
                             * Check if the device is present in CLKDEV_INTERF_RT1260_DEVICE_E mode. If yes then 
                             * write "TEST_OEM_MODE" command on USB to move device to CLKDEV_INTERF_DEVICE_E mode
                             */
                            if (configInfo[dn.Product.ProductID].sendFactoryTest)
                            {
                                AccyUtils.EnterAtmelTestMode(currentDevice);
                                Thread.Sleep(1000);
                            }

                            //get version
                            deviceInfo = null;
                            AccyUtils.GetDeviceInfo(currentDevice);
                            for (int i = 0; i < 200; i++)
                            {
                                if (deviceInfo != null)
                                    break;
                                Thread.Sleep(10);
                            }
                            if (deviceInfo == null)
                            {
                                if (currentDevice != null)
                                {
                                    currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                    AccyUtils.DisconnectRS232(ref currentDevice);
                                    //wait for USB enumeration to be finished
                                    Thread.Sleep(2000);
                                }
                                return;
                            }
                            // Stored as the reply text up to the first '_'; getHardwareRevision
                            // then reads its fifth character.
                            string version = AccyUtils.ByteArrayToString(deviceInfo).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                            dn.Version = version;

                            if (currentDevice != null)
                            {
                                currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                                AccyUtils.DisconnectRS232(ref currentDevice);                                
                            }
                        }
                    }
                }));
                return;
            }
            catch (Exception e0)
            {
                statusBarTimerStop = true;
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }
            finally
            {
                currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
            }
        }

        /// <summary>
        /// For products with csrManualReset, switches the CSR host interface to UART. The steps
        /// are: enter CSR mode over serial, close the port, poll for the CSR interface every 500 ms
        /// for up to 20 seconds, then call SetHostInterfaceToUart and ExitCSRMode. In that branch
        /// the user is asked to reset the device afterwards, even when CSR mode did not appear in
        /// time.
        /// </summary>
        private void resetHostInterface(DeviceNode devNode)
        {
            try
            {
                UpdateStatusBar("PLEASE WAIT ...", Brushes.Green);
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                    {
                        if (configInfo[devNode.Product.ProductID].csrManualReset)
                        {
                            /* Enter CSR mode by writing "CSR_OT_MODE" on USB to put CSR in RWCP mode */
                            AccyUtils.EnterCSRMode(currentDevice);

                            /* Wait for 500ms with RTS set to Logic 0 for above command to be processed and CSR to enter RWCP mode */
                            Thread.Sleep(500);

                            /* Close the port before resetting the host interface */
                            AccyUtils.DisconnectRS232(ref currentDevice);

                            /* Detect CSR in RWCP mode */
                            Int32 timerCount = 0;
                            for (timerCount = 0; timerCount < 20000; timerCount += 500)
                            {
                                if (AccyUtils.IsDeviceInCSRMode())
                                {
                                    break;
                                }
                                Thread.Sleep(500);
                            }

                            /*****************************Reset Host Interface to UART***********************/
                            if (timerCount < 20000)
                            {
                                AccyUtils.SetHostInterfaceToUart(currentDevice, AppConstants.DEFAULT_INSTALL_DIR, AppConstants.MERGE_PSKEY_TIMEOUT);
                                Thread.Sleep(1000);
                                /*************************Exit CSR RWCP mode*************************************/
                                AccyUtils.ExitCSRMode(AppConstants.DEFAULT_INSTALL_DIR, AppConstants.CSR_EXIT_TIMEOUT);
                            }

                            statusBarTimerStop = true;
                            CustomMessageBox.Show(MainHandler.WPFHandler, "Please reset the device and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);

                            if (currentDevice != null)
                            {
                                AccyUtils.DisconnectRS232(ref currentDevice);
                            }
                        }
                    }
                }));
                return;
            }
            catch (Exception e0)
            {
                statusBarTimerStop = true;
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }
        }

        /// <summary>
        /// The hardware revision is the fifth character of the version text. Strings shorter than
        /// nine characters give an empty string, and an exception, such as a null string, also
        /// gives an empty string. Example: "R01.A2.03" gives "A".
        /// </summary>
        public static string getHardwareRevision(string ver)
        {
            try
            {
                if (ver.Length >= 9)
                {
                    return ver.Substring(4, 1);
                }
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns true only when the list is not empty and every device's version has at least
        /// nine characters and the same revision as the first device. Example: "R01.A2.03" and
        /// "R01.A5.00" pass, both having 'A'; either of them together with "R01.B2.03" fails. An
        /// exception, such as from a null Version, gives false.
        /// </summary>
        private bool verifyHardwareRevision(List<DeviceNode> devList)
        {
            try
            {
                if (devList.Count > 0)
                {
                    if (devList[0].Version.Length >= 9)
                    {
                        String revOfFirstDevice = getHardwareRevision(devList[0].Version);
                        foreach (DeviceNode dn in devList)
                        {
                            if ((dn.Version.Length < 9) || (getHardwareRevision(dn.Version) != revOfFirstDevice))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Opens the Retrieve Log tab for one device whose product has a positive logSize. The log
        /// file name is a year-month-day_hour-minute-second stamp with .xml in the default log
        /// folder, so each retrieval gets a new name down to the second.
        /// </summary>
        private void retrieveLogMain(DeviceNode devNode)
        {
            try
            {
                List<DeviceNode> devList = new List<DeviceNode>();
                devList.Add(devNode);
                devNode.ProgressValue = 0.0;
                devNode.ImagePath = null;
                if (devList.Count > 0)
                {
                    if (configInfo[devNode.Product.ProductID].logSize > 0)
                    {
                        CleanUpRightPanel();
                        RetrieveLog retrieveLogUserControl = new RetrieveLog();
                        retrieveLogUserControl.GroupName = "File Name:";
                        retrieveLogUserControl.LogFileName = AppConstants.DEFAULT_LOG_DIR + "\\" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
                        retrieveLogUserControl.DeviceList = devList;
                        retrieveLogUserControl.sbControl = this.sbTextRight;
                        CloseableTabItem retrieveLogTabItem = new CloseableTabItem(false);
                        retrieveLogTabItem.VerticalAlignment = VerticalAlignment.Stretch;
                        retrieveLogTabItem.HorizontalAlignment = HorizontalAlignment.Stretch;
                        retrieveLogTabItem.Header = "Retrieve Log";
                        retrieveLogTabItem.FontSize = 15;
                        retrieveLogTabItem.Content = retrieveLogUserControl;
                        retrieveLogTabItem.VerticalContentAlignment = VerticalAlignment.Stretch;
                        retrieveLogTabItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        retrieveLogTabItem.IsSelected = true;
                        rightTabCtrl.Items.Add(retrieveLogTabItem);
                        DisableControls();
                        closeMen.IsEnabled = true;
                    }
                    else
                    {
                        CustomMessageBox.Show("Retrieve Log is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    CustomMessageBox.Show("Please select the device you want to retrieve log!", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Starts Identify for the selected device: the controls are disabled, a one-second timer
        /// blinks the status text, and deviceIdentifyWorker does the serial work. The first tick
        /// runs on this UI thread only after this method returns, so clearing statusBarTimerStop
        /// after Start is still in time.
        /// </summary>
        private void identifyMain()
        {
            try
            {
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                    DisableControls();
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Tick += new EventHandler(statusBarTimer_Tick);
                    timer.Interval = new TimeSpan(0, 0, 1);
                    timer.Tag = "THE LED ON THE DEVICE IS BLINKING";
                    timer.Start();
                    statusBarTimerStop = false;
                    deviceIdentifyWorker.RunWorkerAsync(devNode);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
                
        /// <summary>
        /// Same start as identifyMain, except that the status text is shown at once instead of
        /// waiting for the first tick.
        /// </summary>
        private void informationMain()
        {
            try
            {
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                    DisableControls();
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Tick += new EventHandler(statusBarTimer_Tick);
                    timer.Interval = new TimeSpan(0, 0, 1);
                    timer.Tag = "RETRIEVING DEVICE INFORMATION...PLEASE WAIT";
                    timer.Start();
                    statusBarTimerStop = false;
                    UpdateStatusBar((String)timer.Tag, Brushes.Green);
                    deviceInformationWorker.RunWorkerAsync(devNode);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Reads the selected device's codeplug and opens the Configuration tab. With protocol
        /// version 0, one read request returns the whole codeplug; with version 1, one request is
        /// sent for each editable field of the product. ProcessUSBData unpacks the replies into
        /// codeplug.cpDict and signals them through apsInfo.cpRead. The finally block detaches the
        /// reply handler and closes the port whenever it is still connected.
        /// </summary>
        private void configurationMain()
        {
            try
            {
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                // apsInfo.product is set before any request, because ProcessUSBData uses it to
                // choose the unpack routine and the fields to fill.
                apsInfo.product = (byte)devNode.Product.ProductID;
                /* Check if this device is supported by Accessory Programming Software or not */
                if (devNode != null && (!configInfo[devNode.Product.ProductID].configuration))
                {
                    CustomMessageBox.Show("Configuration is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (devNode != null)
                {
                    // ReadUSBData is attached right after connecting, so no reply to the requests
                    // below is missed.
                    if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                    {
                        currentDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);
                       
                        /* Check if the device is present in CLKDEV_INTERF_RT1260_DEVICE_E mode. If yes then 
                          * write "TEST_OEM_MODE" command on USB to move device to 
                           * CLKDEV_INTERF_DEVICE_E mode
                           */
                        if (configInfo[devNode.Product.ProductID].sendFactoryTest)
                        {
                            AccyUtils.EnterAtmelTestMode(currentDevice);
                            Thread.Sleep(500);
                        }

                        /* Sending Read Codeplug Command */
                        apsInfo.cpRead = false;
                        try
                        {
                            // USB access is enabled before the codeplug request, which is sent
                            // after a 500 ms wait.
                            AccyUtils.EnableAccessUSB(currentDevice, AccyUtils.TestCommands.Access_Types.USB, "PASSWORD_PLACEHOLDER");
                            Thread.Sleep(500);
                            if (configInfo[apsInfo.product].acmpVer == 0)
                            {
                                //Build payload (read codeplug command)
                                byte[] Payload = new byte[1];
                                // Version 0 request: the payload is the single command byte 132,
                                // framed into a 10-byte packet (9 bytes besides the payload). The
                                // reply is awaited for up to 50 waits of TENTH_OF_A_SECOND.
                                AccyUtils.writeByte(Payload, 0, 132);

                                //Construct ACMP request packet
                                byte[] cpReadCmdPacket = new byte[9 + Payload.Length];
                                AccyUtils.ConstructACMPRequest(cpReadCmdPacket, 0, 0, 0, Payload);

                                //Write command to device                                
                                currentDevice.writeData(cpReadCmdPacket);

                                //Wait until received the cp
                                for (int i = 0; i < 50; i++)
                                {
                                    System.Threading.Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                    if (apsInfo.cpRead)
                                        break;
                                }
                            }
                            else
                            {
                                // Version 1 request: for each editable field of this product, the
                                // payload is 132 followed by the field's 16-bit index, giving a
                                // 12-byte packet, with one TENTH_OF_A_SECOND wait between
                                // requests. The final wait ends as soon as cpRead is set, which
                                // ProcessUSBData does on each read reply.
                                foreach (KeyValuePair<String, accycp.Element> item in codeplug.cpDict)
                                {
                                    accycp.Element cpItem = item.Value;
                                    if (cpItem.edit && (cpItem.product == apsInfo.product))
                                    {
                                        //Build payload (read codeplug command)
                                        byte[] Payload = new byte[3];
                                        AccyUtils.writeByte(Payload, 0, 132);
                                        AccyUtils.writeUInt16(Payload, 1, cpItem.index);

                                        //Construct ACMP request packet
                                        byte[] cpReadCmdPacket = new byte[9 + Payload.Length];
                                        AccyUtils.ConstructACMPRequest(cpReadCmdPacket, 0, 0, configInfo[apsInfo.product].acmpVer, Payload);

                                        //Write command to device                                
                                        currentDevice.writeData(cpReadCmdPacket);

                                        //Wait until received the cp
                                        Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                    }
                                }                                

                                //Wait until received all codeplug
                                for (int i = 0; i < 50; i++)
                                {
                                    System.Threading.Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                    if (apsInfo.cpRead)
                                        break;
                                }                                
                            }                            
                        }
                        catch (Exception)
                        {
                        }
                        // Send failures are swallowed above, so cpRead alone decides between
                        // opening the tab and showing the read-failure message.
                        if (apsInfo.cpRead)
                        {
                            // The controls are filled while cpRead is still true, which makes
                            // checkBox_CheckedChanged skip its warnings and linked-field rules for
                            // these changes made by code. cpRead is cleared afterwards, so user
                            // edits get them.
                            UpdateCodeplugControls();
                            apsInfo.cpRead = false;

                            CleanUpRightPanel();
                            Configuration cpUserControl = new Configuration();                            
                            
                            //remove items in config tree                            
                            for (int i = configNode.Devices.Count - 1; i >= 0; i--)
                                configNode.Devices.RemoveAt(i);
                            // The configuration tree root takes the device's icon, label and
                            // product ID; its children are the product's components.
                            configNode.IconPath = "Images\\accy_icon" + devNode.Product.ProductID + ".png";
                            configNode.Text = devNode.Text;
                            configNode.ProductID = devNode.Product.ProductID;
                            string[] compInfo;
                            foreach (String comp in configInfo[devNode.Product.ProductID].cpComponents)
                            {
                                // Each component entry is "name:icon". Example: "Audio:3" adds a
                                // child labelled Audio with the icon Images\cp_icon3.ico.
                                compInfo = Regex.Split(comp, ":");
                                DeviceNode dn = new DeviceNode();
                                dn.IconPath = "Images\\cp_icon" + compInfo[1] + ".ico";
                                dn.Text = compInfo[0];
                                configNode.Devices.Add(dn);
                            }
                            cpUserControl.codeplugTrv.ItemsSource = ConfigList;

                            CloseableTabItem configTabItem = new CloseableTabItem(false);
                            configTabItem.VerticalAlignment = VerticalAlignment.Stretch;
                            configTabItem.HorizontalAlignment = HorizontalAlignment.Stretch;
                            configTabItem.Header = "Configuration";
                            configTabItem.FontSize = 15;
                            configTabItem.Content = cpUserControl;
                            configTabItem.VerticalContentAlignment = VerticalAlignment.Stretch;
                            configTabItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                            configTabItem.IsSelected = true;
                            rightTabCtrl.Items.Add(configTabItem);
                            closeMen.IsEnabled = true;
                            // DisableControls is called before Write is enabled, because it resets
                            // the toolbar and would otherwise turn Write off again.
                            DisableControls();
                            tbWriteBtn.IsEnabled = true;
                            writeMen.IsEnabled = true;
                        }
                        else
                        {
                            CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to read the device configuration.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            finally
            {
                if ((currentDevice != null) && (currentDevice.isDeviceConnected()))
                {
                    currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
            }
        }
        /// <summary>
        /// Opens the Audio tab for either a Bluetooth entry or a USB device. USB devices need audio
        /// enabled for their product, while Bluetooth entries have no product check. Unlike the
        /// other actions, this does not call CleanUpRightPanel first, so the tab opens next to any
        /// tab already there.
        /// </summary>
        private void audioMain()
        {
            try
            {
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                GroupNode btNode = mainTrv.SelectedItem as GroupNode;
                if (devNode == null && btNode == null)
                    return;
                if ((devNode != null) && (!configInfo[devNode.Product.ProductID].audio))
                {
                    CustomMessageBox.Show("Audio is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Audio audioUserControl = new Audio();
                audioUserControl.sbControl = this.sbTextRight;
                // A group selected under BLUETOOTH gives a Bluetooth connection with that entry's
                // address; a selected device node gives USB.
                if ((btNode != null) && (btNode.Parent.Text == "BLUETOOTH"))
                {
                    audioUserControl.ConnectionType = AccyUtils.ConnectionType.BLUETOOTH;
                    audioUserControl.BtNode = btNode;
                }
                else if (devNode != null)
                {
                    audioUserControl.ConnectionType = AccyUtils.ConnectionType.USB;
                    audioUserControl.UsbNode = devNode;
                }
                CloseableTabItem audioTabItem = new CloseableTabItem(true);
                audioTabItem.VerticalAlignment = VerticalAlignment.Stretch;
                audioTabItem.HorizontalAlignment = HorizontalAlignment.Stretch;
                audioTabItem.Header = "Audio";
                audioTabItem.FontSize = 15;
                audioTabItem.Content = audioUserControl;
                audioTabItem.VerticalContentAlignment = VerticalAlignment.Stretch;
                audioTabItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                audioTabItem.IsSelected = true;
                rightTabCtrl.Items.Add(audioTabItem);
                DisableControls();
                closeMen.IsEnabled = true;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Writes the edited codeplug back to the selected device. First, every shown numeric field
        /// of the product is raised to a multiple of its step and copied into its element value. On
        /// protocol version 0, the whole codeplug is then packed and sent in one request; on
        /// version 1, each editable field is sent in its own request. Success is judged from
        /// apsInfo.cpWrite, which ProcessUSBData sets on a write reply.
        /// </summary>
        private void writeMain()
        {
            try
            {
                //Get selected device
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                // With no device selected, the tab is closed through closeMain after the message.
                if (devNode == null)
                {
                    CustomMessageBox.Show("Selected device is not valid or no longer connected." + Environment.NewLine + "Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    closeMain();
                    return;
                }
                apsInfo.product = (byte)devNode.Product.ProductID;
                
                // Only the shown fields of the current product have controls to read from.
                foreach (KeyValuePair<String, accycp.Element> item in codeplug.cpDict)
                {
                    if ((item.Value.product == apsInfo.product) && (item.Value.show))
                    {
                        if (item.Value.type == "NumericUpDown")
                        {
                            NumericUpDown nud = (NumericUpDown)item.Value.control;
                            if ((nud.Value >= nud.Minimum) && (nud.Value <= nud.Maximum))
                            {
                                // Values inside the range that are not a multiple of step are
                                // raised to the next multiple. Example: step 5 and value 7 give 7
                                // % 5 = 2, so 5 - 2 = 3 is added and 10 is stored.
                                if (nud.Value % item.Value.step != 0)
                                {
                                    nud.Value += (int)(item.Value.step - (nud.Value % item.Value.step));
                                }                                
                                item.Value.value = new decimal[1];
                                item.Value.value[0] = nud.Value;
                            }
                        }
                        else if (item.Value.type == "HexNumericUpDown")
                        {
                            HexUpDown hud = (HexUpDown)item.Value.control;
                            if ((hud.Value >= hud.Minimum) && (hud.Value <= hud.Maximum))
                            {
                                if (hud.Value % item.Value.step != 0)
                                {
                                    hud.Value += (uint)(item.Value.step - (hud.Value % item.Value.step));
                                }
                                item.Value.value = new decimal[1];
                                item.Value.value[0] = hud.Value;
                            }
                        }
                    }
                }

                if (devNode != null)
                {
                    if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, AppConstants.BAUD_RATE, AppConstants.DATA_BITS, AppConstants.PARITY, AppConstants.STOP_BITS))
                    {
                        currentDevice.dataReceivedEvent += new SerialDataReceivedEventHandler(ReadUSBData);
                        //Construct ACMP command
                        byte[] cpWriteCmdPacket;
                        if (configInfo[apsInfo.product].acmpVer == 0)
                        {
                            // The version 0 buffer holds five bytes per counted field of this
                            // product, and the counts include the two extra per product added by
                            // CreateCodeplugFields. Example: 12 counted fields give a 60-byte
                            // codeplug, a 61-byte payload with command 133 in front, and a 70-byte
                            // packet.
                            byte[] cp = new byte[(codeplug.cpItemsCount[apsInfo.product] * 5)];
                            codeplug.packCodeplugData(apsInfo.product, ref cp);

                            //Build payload (write codeplug command)
                            byte[] Payload = new byte[1 + cp.Length];
                            AccyUtils.writeByte(Payload, 0, 133);
                            AccyUtils.copyByteArr(Payload, 1, cp, 0, cp.Length);

                            //Construct ACMP request packet
                            cpWriteCmdPacket = new byte[9 + Payload.Length];
                            AccyUtils.ConstructACMPRequest(cpWriteCmdPacket, 0, 0, 0, Payload);
                            apsInfo.cpWrite = false;
                            /* Check if the device is present in CLKDEV_INTERF_RT1260_DEVICE_E mode. If yes then 
                            * write "TEST_OEM_MODE" command on USB to move device to 
                             * CLKDEV_INTERF_DEVICE_E mode
                             */
                            writeCP(devNode, cpWriteCmdPacket);
                        }
                        else
                        {
                            byte[] value = null;
                            string hexText = String.Empty;
                            foreach (KeyValuePair<String, accycp.Element> item in codeplug.cpDict)
                            {                                
                                accycp.Element cpItem = item.Value;
                                if ((cpItem.edit) && (cpItem.product == apsInfo.product))
                                {
                                    if (cpItem.type == "TextBox")
                                    {
                                        // Hex text fields are stripped of "0x" prefixes and all
                                        // whitespace, and must then hold a multiple of four hex
                                        // digits. Example: "0x0012 0x0034" becomes "00120034",
                                        // eight digits; "0x123" leaves three digits and stops the
                                        // write with a message. The finally block still closes the
                                        // port after that return.
                                        hexText = ((TextBox)cpItem.control).Text.Replace("0x", "");
                                        hexText = Regex.Replace(hexText, @"\s+", "");
                                        if ((hexText.Length > 0) && (hexText.Length % 4 != 0))                                            
                                        {
                                            CustomMessageBox.Show("Field: " + cpItem.label + " has invalid data!!!", "Test Commander", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }                                        
                                        value = AccyUtils.HexStringToByteArray(hexText);
                                    }
                                    else
                                    {
                                        // Other field types send value[0] as a four-byte unsigned
                                        // integer.
                                        value = new byte[4];
                                        AccyUtils.writeUInt32(value, 0, (uint)cpItem.value[0]);
                                    }

                                    byte[] Payload = null;
                                    if (value != null)
                                    {
                                        // Version 1 payload: command 133, the field index (16
                                        // bits), the value length (16 bits), then the value bytes.
                                        // Example: a four-byte value gives a 9-byte payload and an
                                        // 18-byte packet. A null value sends a zero length and no
                                        // bytes.
                                        Payload = new byte[5 + value.Length];
                                        AccyUtils.writeByte(Payload, 0, 133);
                                        AccyUtils.writeUInt16(Payload, 1, cpItem.index);
                                        AccyUtils.writeUInt16(Payload, 3, (UInt16)value.Length);
                                        AccyUtils.copyByteArr(Payload, 5, value, 0, value.Length);
                                    }
                                    else
                                    {
                                        Payload = new byte[5];
                                        AccyUtils.writeByte(Payload, 0, 133);
                                        AccyUtils.writeUInt16(Payload, 1, cpItem.index);
                                        AccyUtils.writeUInt16(Payload, 3, 0);
                                    }
                                    
                                    cpWriteCmdPacket = new byte[9 + Payload.Length];
                                    AccyUtils.ConstructACMPRequest(cpWriteCmdPacket, 0, 0, configInfo[apsInfo.product].acmpVer, Payload);
                                    apsInfo.cpWrite = false;
                                    /* Check if the device is present in CLKDEV_INTERF_RT1260_DEVICE_E mode. If yes then 
                                    * write "TEST_OEM_MODE" command on USB to move device to 
                                     * CLKDEV_INTERF_DEVICE_E mode
                                     */
                                    writeCP(devNode, cpWriteCmdPacket);
                                }
                            }
                        }
                        
                        // On version 1, each writeCP resets cpWrite, so this checks the reply to
                        // the last field written; on version 0 it checks the single write.
                        if (apsInfo.cpWrite)
                        {
                            // The success path disconnects here; the failure path leaves the
                            // disconnect to the finally block.
                            currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                            AccyUtils.DisconnectRS232(ref currentDevice);
                            CustomMessageBox.Show(MainHandler.WPFHandler, "The configuration was written to the device successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            CustomMessageBox.Show(MainHandler.WPFHandler, "The device did not acknowledge the configuration.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            finally
            {
                if ((currentDevice != null) && (currentDevice.isDeviceConnected()))
                {
                    currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
            }
        }

        /// <summary>
        /// Sends one write request and waits for its reply. It first enters test mode when the
        /// product needs it, then clears cpWrite and waits up to 50 times TENTH_OF_A_SECOND,
        /// stopping early once ProcessUSBData sets cpWrite. The caller checks cpWrite afterwards.
        /// </summary>
        private void writeCP(DeviceNode devNode, byte[] acmpReq)
        {
            if (configInfo[devNode.Product.ProductID].sendFactoryTest)
            {
                AccyUtils.EnterAtmelTestMode(currentDevice);
                Thread.Sleep(500);
            }
            apsInfo.cpWrite = false;
            AccyUtils.WriteAtmelCodeplug(currentDevice, acmpReq);
            for (int i = 0; i < 50; i++)
            {
                System.Threading.Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                if (apsInfo.cpWrite)
                    break;
            }
        }

        /// <summary>
        /// Asks the user to make the device discoverable, then runs discovery on the UI thread
        /// through Dispatcher.Invoke, which blocks the window while it runs. Known and newly found
        /// devices are merged, and the BLUETOOTH branch is rebuilt from the merged list.
        /// </summary>
        private void discoverBTMain()
        {
            try
            {
                MessageBoxResult result = CustomMessageBox.Show("Clear all pairing information on the device. " + Environment.NewLine +
                                                                "Put the device in Discoverable mode and click OK when ready.", "APS", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                if (result == MessageBoxResult.OK)
                {
                    discoverBTMen.IsEnabled = false;
                    UpdateStatusBar("DISCOVERING NEW BLUETOOTH DEVICES...", Brushes.Green);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        // btDeviceList is cleared first, so when Bluetooth is disabled the list
                        // stays empty.
                        btDeviceList.Clear();
                        if (AccyBluetooth.BluetoothIsEnabled())
                        {
                            btDeviceList = AccyBluetooth.DiscoverDevices(true, true, false, false);
                            // Two discovery calls with different arguments run here. The first
                            // refills btDeviceList; results of the second are added only when
                            // List.Contains does not find them already. The tree is rebuilt only
                            // when the second call returns something; otherwise a normal refresh
                            // is queued.
                            List<BluetoothDeviceInfo> discoveredDevices = AccyBluetooth.DiscoverDevices(false, false, false, true);
                            if (discoveredDevices.Count > 0)
                            {
                                //Merge lists                            
                                foreach (BluetoothDeviceInfo device in discoveredDevices)
                                {
                                    if (!btDeviceList.Contains(device))
                                    {
                                        btDeviceList.Add(device);
                                    }
                                }
                                // An existing BLUETOOTH node is reused with its groups cleared;
                                // otherwise one is created, so the branch appears only once.
                                TypeNode btNode = null;
                                foreach (TypeNode tn in rootNode.Types)
                                {
                                    if (tn.Text == "BLUETOOTH")
                                    {
                                        btNode = tn;
                                        break;
                                    }
                                }
                                if (btNode == null)
                                {
                                    btNode = new TypeNode();
                                    btNode.Text = "BLUETOOTH";
                                    btNode.IconPath = "Images\\bluetooth.png";
                                    rootNode.Types.Add(btNode);
                                }
                                else
                                {
                                    btNode.Groups.Clear();
                                }
                                GroupNode groupNode;
                                for (int i = 0; i < btDeviceList.Count; i++)
                                {
                                    groupNode = new GroupNode();
                                    groupNode.Parent = btNode;
                                    groupNode.Text = btDeviceList[i].DeviceName + " [" + btDeviceList[i].DeviceAddress.ToString().MacWithColons() + "]";
                                    groupNode.IconPath = "Images\\APX_7000.jpg";
                                    groupNode.BtAddress = btDeviceList[i].DeviceAddress;
                                    btNode.Groups.Add(groupNode);
                                }
                            }
                            else
                            {
                                CustomMessageBox.Show("No new Bluetooth devices found.  Try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                                UpdateTreeView();
                            }
                        }
                        else
                        {
                            CustomMessageBox.Show("Bluetooth is disabled or unsupported on this PC." + Environment.NewLine + "Please enable Bluetooth and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        discoverBTMen.IsEnabled = true;
                        UpdateStatusBar(String.Empty, null);
                    }));
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Closes the right-side tab and returns the window to browsing. It refuses while an
        /// upgrade or a log retrieval runs. Otherwise it clears the panel, re-enables the left
        /// panel and Bluetooth discovery, queues a tree refresh, and turns all actions off until a
        /// node is selected.
        /// </summary>
        private void closeMain()
        {
            try
            {
                if ((!Upgrade.getOverallUpgradeStatus()) && (!RetrieveLog.getRetrieveLogStatus()))
                {
                    CleanUpRightPanel();
                    leftTabCtrl.IsEnabled = true;
                    discoverBTMen.IsEnabled = true;
                    UpdateTreeView();
                    ResetMenuToolBar();
                    closeMen.IsEnabled = false;
                }
                else
                {
                    CustomMessageBox.Show("Current operation is in progress!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// True when the right tab control, found by name, holds any tab.
        /// </summary>
        public bool rightTabOpen()
        {
            try
            {
                TabControl aTabControl = (TabControl)(this.FindName("rightTabCtrl"));
                if (aTabControl.Items.Count > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return false;
            }
        }

        /// <summary>
        /// Creates the seven context menu items once; the right-click handler re-adds them to the
        /// menu and sets their Tag each time.
        /// </summary>
        public void CreateContextMenuItems()
        {
            try
            {
                miUpgradeAll = new MenuItem();
                miUpgradeAll.Header = "Upgrade All Devices";
                miUpgradeAll.Click += new RoutedEventHandler(miUpgradeGroup_Click);

                miUpgrade = new MenuItem();
                miUpgrade.Header = "Upgrade";
                miUpgrade.Click += new RoutedEventHandler(miUpgrade_Click);

                miRetrieveLog = new MenuItem();
                miRetrieveLog.Header = "Retrieve Log";
                miRetrieveLog.Click += new RoutedEventHandler(miRetrieveLog_Click);

                miIdentify = new MenuItem();
                miIdentify.Header = "Identify";
                miIdentify.Click += new RoutedEventHandler(miIdentify_Click);

                miInformation = new MenuItem();
                miInformation.Header = "Information";
                miInformation.Click += new RoutedEventHandler(miInformation_Click);

                miConfiguration = new MenuItem();
                miConfiguration.Header = "Configuration";
                miConfiguration.Click += new RoutedEventHandler(miConfiguration_Click);

                miAudio = new MenuItem();
                miAudio.Header = "Audio";
                miAudio.Click += new RoutedEventHandler(miAudio_Click);
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Finds the device by the label stored in the item's Tag, across every group of every
        /// type, and upgrades the first match. DeviceN labels are unique per port through
        /// deviceNumDict.
        /// </summary>
        private void miUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string deviceName = ((MenuItem)e.Source).Tag.ToString();
                foreach (TypeNode tn in rootNode.Types)
                {
                    foreach (GroupNode gn in tn.Groups)
                    {
                        foreach (DeviceNode dn in gn.Devices)
                        {
                            if (dn.Text.Equals(deviceName))
                            {
                                upgradeDeviceMain(dn);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void miRetrieveLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                if (dn != null)
                {
                    retrieveLogMain(dn);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void miIdentify_Click(object sender, RoutedEventArgs e)
        {
            identifyMain();
        }

        private void miInformation_Click(object sender, RoutedEventArgs e)
        {
            informationMain();
        }

        /// <summary>
        /// Only a device node opens Configuration; configurationMain reads the selection again
        /// itself.
        /// </summary>
        private void miConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (mainTrv.SelectedItem is DeviceNode)
                {
                    configurationMain();
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void miAudio_Click(object sender, RoutedEventArgs e)
        {
            audioMain();
        }

        /// <summary>
        /// Finds the group whose Text equals the Tag, which is a product name under USB, and
        /// upgrades all of its devices.
        /// </summary>
        private void miUpgradeGroup_Click(object sender, RoutedEventArgs e)
        {
            string groupName = ((MenuItem)e.Source).Tag.ToString();
            foreach (TypeNode tn in rootNode.Types)
            {
                foreach (GroupNode gn in tn.Groups)
                {
                    if (gn.Text.Equals(groupName))
                    {
                        upgradeGroupMain(gn);
                        return;
                    }
                }
            }
        }

        private void menClose_Click(object sender, RoutedEventArgs e)
        {
            closeMain();
        }

        /// <summary>
        /// A selected group upgrades all of its devices; a selected device upgrades only that
        /// device.
        /// </summary>
        private void menUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GroupNode gn = mainTrv.SelectedItem as GroupNode;
                if (gn != null)
                {
                    upgradeGroupMain(gn);
                    return;
                }
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                if (dn != null)
                {
                    upgradeDeviceMain(dn);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void menRetrieveLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                if (dn != null)
                {
                    retrieveLogMain(dn);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void menIdentify_Click(object sender, RoutedEventArgs e)
        {
            identifyMain();
        }

        private void menInformation_Click(object sender, RoutedEventArgs e)
        {
            informationMain();
        }

        /// <summary>
        /// Passing null means a No answer simply returns, since there is no close to cancel.
        /// </summary>
        private void menExit_Click(object sender, RoutedEventArgs e)
        {
            exitMain(null);
        }

        private void menAbout_Click(object sender, RoutedEventArgs e)
        {
            aboutMain();
        }

        private void menHelp_Click(object sender, RoutedEventArgs e)
        {
            helpMain();
        }

        /// <summary>
        /// Same selection rule as menUpgrade_Click, for the toolbar button.
        /// </summary>
        private void tbUpgradeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GroupNode gn = mainTrv.SelectedItem as GroupNode;
                if (gn != null)
                {
                    upgradeGroupMain(gn);
                    return;
                }
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                if (dn != null)
                {
                    upgradeDeviceMain(dn);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void tbRetLogBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                if (dn != null)
                {
                    retrieveLogMain(dn);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void tbIdentifyBtn_Click(object sender, RoutedEventArgs e)
        {
            identifyMain();
        }

        private void tbInformationBtn_Click(object sender, RoutedEventArgs e)
        {
            informationMain();
        }

        private void tbAboutBtn_Click(object sender, RoutedEventArgs e)
        {
            aboutMain();
        }

        private void tbHelpBtn_Click(object sender, RoutedEventArgs e)
        {
            helpMain();
        }

        private void tbExitBtn_Click(object sender, RoutedEventArgs e)
        {
            exitMain(null);
        }

        #region Window Events

        /// <summary>
        /// The window handle exists from SourceInitialized onwards, so WndProc is hooked here to
        /// receive WM_DEVICECHANGE. exitMain removes the hook again.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(new HwndSourceHook(WndProc));
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Device notifications need the window handle, which exists by the time Loaded is raised.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            RegisterDeviceNotification();
        }

        /// <summary>
        /// Closing goes through exitMain with the event arguments, so a No answer cancels the
        /// close.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                exitMain(e);
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        #endregion

        #region USB Device Notification

        /// <summary>
        /// Asks Windows to send WM_DEVICECHANGE arrival and removal messages for HID device
        /// interfaces to this window. The filter is a device-interface broadcast structure with its
        /// size, type and class GUID set, and flag 0 selects delivery to a window handle. A zero
        /// return shows the value of AccyUtils.Win32.GetLastError.
        /// </summary>
        private void RegisterDeviceNotification()
        {
            try
            {
                AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE dbi = new AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE();
                int size = Marshal.SizeOf(dbi);
                dbi.dbcc_size = size;
                dbi.dbcc_devicetype = 5; //DBT_DEVTYP_DEVICEINTERFACE
                dbi.dbcc_reserved = 0;
                dbi.dbcc_classguid = AccyUtils.Win32.GUID_DEVINTERFACE_HID;
                dbi.dbcc_name = 0;
                IntPtr buffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(dbi, buffer, true);
                IntPtr notification = AccyUtils.Win32.RegisterDeviceNotification(new WindowInteropHelper(this).Handle, buffer, 0);
                // The filter is copied by the call, so its buffer is freed at once
                Marshal.FreeHGlobal(buffer);
                if (notification == IntPtr.Zero)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show(AccyUtils.Win32.GetLastError().ToString(), "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Handles only WM_DEVICECHANGE and marks it handled. Every other message passes through
        /// with a zero result.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                //WM_DEVICECHANGE
                if (msg == 0x0219)
                {
                    OnDeviceChange(ref msg, wParam, lParam);
                    handled = true;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// On arrival or removal of a device interface, reads the interface path and builds a key
        /// in the same form as the USB IDs in supDevicesDict. The tree is refreshed when that key
        /// is supported or the path contains the hardware ID checked below. Removal also sets
        /// currentDeviceReset and closes the shared connection. The refresh is skipped while an
        /// upgrade runs.
        /// </summary>
        private void OnDeviceChange(ref int msg, IntPtr WParam, IntPtr LParam)
        {
            try
            {
                int eventType = (int)WParam;
                //DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE
                if ((eventType == 0x8000) || (eventType == 0x8004))
                {
                    // Offset 4 of the broadcast header is its device type field, right after the
                    // four-byte size field.
                    int deviceType = Marshal.ReadInt32(LParam, 4);
                    string deviceName = "";
                    //DBT_DEVTYP_DEVICEINTERFACE
                    if (deviceType == 5)
                    {
                        AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2 dbi = (AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2)Marshal.PtrToStructure(LParam, typeof(AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2));
                        // The interface path is upper-cased and split on '#': part 1 is the
                        // hardware ID and part 2 the instance ID. The hardware ID, '&' and the
                        // revision read from the registry form the lookup key. Because ContainsKey
                        // compares case-sensitively, keys in the configuration must be upper case
                        // to match.
                        deviceName = new string(dbi.dbcc_name).ToUpper();
                        string[] nameParts = deviceName.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        string revision = AccyUtils.GetUSBRevisionIDFromRegistry(nameParts[1], nameParts[2]);
                        if (supDevicesDict.ContainsKey(nameParts[1] + "&" + revision) || deviceName.Contains("VID_03EB&PID_2FF6"))
                        {
                            if (eventType == 0x8004)
                            {
                                currentDeviceReset = true;
                                AccyUtils.DisconnectRS232(ref currentDevice);
                            }
                            if (!Upgrade.getOverallUpgradeStatus())
                            {
                                UpdateTreeView();
                                ResetMenuToolBar();
                            }
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                // The busy-worker message is matched exactly and is not shown.
                if (e0.Message.Trim() != "This BackgroundWorker is currently busy and cannot run multiple tasks concurrently.")
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            }
        }

        #endregion

        #region USB Data

        /// <summary>
        /// Runs on the serial port's event thread for every data-received event. The 20 ms pause
        /// lets more of the reply arrive before the waiting bytes are read in one go and handed to
        /// ProcessUSBData. That method keeps no state between calls, so each batch is parsed on its
        /// own.
        /// </summary>
        private void ReadUSBData(object sender, EventArgs ea)
        {
            try
            {
                int bytesToRead = 0;
                byte[] data = null;
                Thread.Sleep(20);
                SerialPort port = (SerialPort)sender;
                if ((bytesToRead = port.BytesToRead) > 0)
                {
                    data = new byte[bytesToRead];
                    port.Read(data, 0, bytesToRead);
                    if (data != null)
                    {
                        ProcessUSBData(data);
                        data = null;
                    }
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Scans a batch of received bytes for frames and acts on the valid ones. A frame is: a
        /// 16-bit header equal to 0xF800, the message type, the message ID, a 16-bit opcode, a
        /// 16-bit length, that many payload bytes, and a 16-bit CRC. The frame is copied into
        /// packet at the same offsets so the CRC can be computed over it. Frames with a wrong
        /// header or CRC are dropped, and bytes before a frame start are skipped one at a time.
        /// </summary>
        private void ProcessUSBData(byte[] message)
        {
            try
            {
                byte data = 0;
                byte msgType = 0;
                byte msgId = 0;
                UInt16 header = 0;
                UInt16 opcode = 0;
                UInt16 length = 0;
                UInt16 crc = 0xFFFF;
                UInt16 rxCrc = 0;
                int offset = 0;
                int remaining = message.Length;
                while (remaining > 0)
                {
                    // Only 0xF8 or 0xFB can start a frame. The byte is peeked, not consumed, so
                    // the header read below starts at it.
                    if ((AccyUtils.buffer_peek_u8(message, ref offset, ref remaining, ref data) == 0) && ((data == 0xF8) || (data == 0xFB)))
                    {
                        AccyUtils.buffer_read_u16(message, ref offset, ref remaining, ref header);
                        // A candidate whose two header bytes are not 0xF800 is dropped, and the
                        // scan restarts after those two bytes.
                        if (header != 0xF800)
                            continue;
                        AccyUtils.buffer_read_u8(message, ref offset, ref remaining, ref msgType);
                        AccyUtils.buffer_read_u8(message, ref offset, ref remaining, ref msgId);
                        AccyUtils.buffer_read_u16(message, ref offset, ref remaining, ref opcode);
                        AccyUtils.buffer_read_u16(message, ref offset, ref remaining, ref length);

                        // packet holds the frame exactly: header at 0, type at 2, ID at 3, opcode
                        // at 4, length at 6, payload from 8, and the CRC at 8 + length. Example:
                        // length 3 gives a 13-byte packet with the payload at 8 to 10 and the CRC
                        // at 11 and 12.
                        byte[] packet = new byte[10 + length];
                        AccyUtils.writeUInt16(packet, 0, header);
                        AccyUtils.writeByte(packet, 2, msgType);
                        AccyUtils.writeByte(packet, 3, msgId);
                        AccyUtils.writeUInt16(packet, 4, opcode);
                        AccyUtils.writeUInt16(packet, 6, length);
                        for (int i = 0; i < length; i++)
                        {
                            AccyUtils.buffer_read_u8(message, ref offset, ref remaining, ref data);
                            AccyUtils.writeByte(packet, i + 8, data);
                        }
                        AccyUtils.buffer_read_u16(message, ref offset, ref remaining, ref rxCrc);
                        AccyUtils.writeUInt16(packet, length + 8, rxCrc);
                        // The CRC starts at 0xFFFF and covers every byte before the CRC field; a
                        // mismatch drops the frame after its bytes have been consumed.
                        crc = AccyUtils.CalculateCRC(packet, length + 8, 0xFFFF);
                        if (crc != rxCrc)
                            continue;

                        // Type 0 frames are dispatched on the first payload byte, packet[8]. Types
                        // 1 to 19, except 10, clear deviceInfo, so a caller waiting on it keeps
                        // waiting.
                        switch (msgType)
                        {
                            case 0:
                                switch (packet[8])
                                {
                                    case 129:
                                    case 130:
                                    case 131:
                                        break;
                                    // Opcode 15 reply: packet[9] is stored as rt_model. For values
                                    // 2 to 5, a packet[10] of 0 or 1 sets channel_knob_support,
                                    // and other values leave it unchanged. Values outside 0 to 5
                                    // set rt_model to 0xFF, the same as no answer.
                                    case 15:
                                        switch (packet[9])
                                        {
                                            case 2:
                                            case 3:
                                            case 4:
                                            case 5:
                                                rt_model = packet[9];
                                                if (packet[10] == 0)
                                                    channel_knob_support = 0;
                                                else if (packet[10] == 1)
                                                    channel_knob_support = 1;
                                                break;
                                            case 0:
                                                rt_model = 0;
                                                break;
                                            case 1:
                                                rt_model = 1;
                                                break;
                                            default:
                                                rt_model = 0xFF;
                                                break;
                                        }
                                        break;
                                    // packet[9] is the length of the data that follows from
                                    // packet[10]; the data becomes deviceInfo, which ends the
                                    // caller's wait. Example: packet[9] = 4 copies packet[10] to
                                    // packet[13].
                                    case 194:
                                        deviceInfo = new byte[packet[9]];
                                        Array.Copy(packet, 10, deviceInfo, 0, packet[9]);
                                        break;
                                    // Here the length is at packet[14] and the data starts at
                                    // packet[15].
                                    case 134:
                                        deviceInfo = new byte[packet[14]];
                                        Array.Copy(packet, 15, deviceInfo, 0, packet[14]);
                                        break;
                                    // Codeplug read reply. The data is the payload after its first
                                    // byte, without the CRC: packet.Length - 11 bytes starting at
                                    // packet[9]. Example: a 100-byte packet, whose payload length
                                    // is 90, gives 89 data bytes. The unpack routine is chosen by
                                    // the product's protocol version, and cpRead is set last, so
                                    // the waiting caller sees an already filled codeplug.
                                    case 132:
                                        byte[] cpData = new byte[packet.Length - 11];
                                        Array.Copy(packet, 9, cpData, 0, packet.Length - 11);
                                        if (configInfo[apsInfo.product].acmpVer == 0)
                                            codeplug.unpackCodeplugData(apsInfo.product, cpData);
                                        else
                                            codeplug.unpackCodeplugData_Ver1(apsInfo.product, cpData);
                                        apsInfo.cpRead = true;
                                        break;
                                    // Codeplug write reply: it only sets cpWrite, without checking
                                    // the reply's content.
                                    case 133:
                                        apsInfo.cpWrite = true;
                                        break;
                                    default:
                                        break;
                                }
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
                            case 12:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 17:
                            case 18:
                            case 19:
                                deviceInfo = null;
                                break;
                            default:
                                break;
                        }
                        continue;
                    }
                    // Not a frame start: one byte is consumed and the scan looks again.
                    AccyUtils.buffer_read_u8(message, ref offset, ref remaining, ref data);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        #endregion

        #region Codeplug

        /// <summary>
        /// Loads the codeplug field list from the encrypted resource file. Each worksheet belongs
        /// to one product, given by the text before '=' in its name, and each row after the header
        /// describes one field. At the end of a row, the field's tag gets "_" and the product
        /// appended, controls are created if the field is shown, and the element is added to
        /// codeplug.cpDict and counted in codeplug.cpItemsCount.
        /// </summary>
        private void CreateCodeplugFields()
        {
            try
            {
                // Without the resource file no fields are loaded, cpItemsCount stays zero for
                // every product, and the application keeps running.
                if (!File.Exists(AppConstants.DEFAULT_RESOURCE_FILE))
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "File: " + AppConstants.DEFAULT_RESOURCE_FILE + " does not exist!!!" + Environment.NewLine + "Configuration tool will be disabled.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.Load(AppConstants.DEFAULT_RESOURCE_FILE);
                RijndaelManaged rijAlg = new RijndaelManaged();
                byte[] _key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
                byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(_key, _salt);
                rijAlg.IV = pdb.GetBytes(rijAlg.BlockSize / 8);
                rijAlg.Key = pdb.GetBytes(rijAlg.KeySize / 8);

                //Decrypt the xml
                Decrypt(doc, rijAlg);

                //Create another xml file
                string xmlTempPath = Path.GetTempPath() + "resource_temp.xml";
                doc.Save(xmlTempPath);

                XmlTextReader txtReader = new XmlTextReader(xmlTempPath);
                txtReader.WhitespaceHandling = WhitespaceHandling.None;
                string[] sheetInfo = null;
                int columnNum = 0;
                accycp.Element cpElement = null;
                while (txtReader.Read())
                {
                    switch (txtReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (txtReader.Name == "Worksheet")
                            {
                                // A worksheet name such as "4=..." gives product 4, from the part
                                // before '='.
                                sheetInfo = txtReader.GetAttribute("ss:Name").Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                //skip header row
                                while (txtReader.Read())
                                {
                                    if ((txtReader.NodeType == XmlNodeType.EndElement) && (txtReader.Name == "Row"))
                                        break;
                                }
                                // Column numbering here differs from LoadConfig: columnNum
                                // restarts at 0 on each Row and moves on by one per Cell, or jumps
                                // to ss:Index, so empty cells still count. Example: three Cells
                                // without ss:Index give columns 1, 2 and 3, and a Cell with
                                // ss:Index="6" sets 6.
                                while (txtReader.Read())
                                {
                                    if ((txtReader.NodeType == XmlNodeType.EndElement) && (txtReader.Name == "Worksheet"))
                                        break;

                                    if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Row"))
                                    {
                                        columnNum = 0;
                                        cpElement = new accycp.Element();
                                    }
                                    if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Cell"))
                                    {
                                        if (txtReader.GetAttribute("ss:Index") != null)
                                            columnNum = Convert.ToInt16(txtReader.GetAttribute("ss:Index"));
                                        else
                                            columnNum++;
                                    }
                                    if ((txtReader.NodeType == XmlNodeType.Element) && (txtReader.Name == "Data"))
                                    {
                                        txtReader.Read();
                                        if ((txtReader.NodeType == XmlNodeType.Text) && (txtReader.HasValue))
                                        {
                                            switch (columnNum)
                                            {
                                                case (int)ConfigProperty.Index:
                                                    cpElement.index = Convert.ToUInt16(txtReader.Value);
                                                    break;
                                                case (int)ConfigProperty.Tag:
                                                    cpElement.tag = txtReader.Value.Trim();
                                                    break;
                                                case (int)ConfigProperty.Type:
                                                    cpElement.type = txtReader.Value.Trim();
                                                    break;
                                                case (int)ConfigProperty.Size:
                                                    // Size may be written as "16" or "16[4]". Splitting
                                                    // on the brackets gives size 16 and, when present,
                                                    // an array length of 4.
                                                    string[] sizeInfo = txtReader.Value.Trim().Split("[]".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    cpElement.size = Convert.ToByte(sizeInfo[0]);
                                                    if (sizeInfo.Length > 1)
                                                        cpElement.sizeArrLength = Convert.ToByte(sizeInfo[1]);
                                                    break;
                                                case (int)ConfigProperty.Q_Format:
                                                    cpElement.q_format = Convert.ToByte(txtReader.Value);
                                                    break;
                                                case (int)ConfigProperty.Label:
                                                    cpElement.label = txtReader.Value.Trim();
                                                    break;
                                                case (int)ConfigProperty.Datatype:
                                                    cpElement.datatype = txtReader.Value.Trim();
                                                    break;
                                                case (int)ConfigProperty.Items:
                                                    cpElement.items = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    break;
                                                case (int)ConfigProperty.ItemValues:
                                                    // ItemValues are parsed as hex when Datatype is
                                                    // Hexadecimal, so the Datatype column must come
                                                    // earlier in the row; the same holds for Minimum,
                                                    // Maximum and Default. Example: "0A;1F" gives 10 and
                                                    // 31 for a hexadecimal field.
                                                    string[] itemValues = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    decimal[] values = new decimal[itemValues.Length];
                                                    for (int i = 0; i < values.Length; i++)
                                                    {
                                                        if (cpElement.datatype == "Hexadecimal")
                                                            values[i] = UInt32.Parse(itemValues[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                                                        else
                                                            values[i] = UInt32.Parse(itemValues[i], System.Globalization.NumberStyles.Integer);
                                                    }
                                                    cpElement.itemValues = values;
                                                    break;
                                                case (int)ConfigProperty.Minimum:
                                                    if (cpElement.datatype == "Hexadecimal")
                                                        cpElement.minimum = UInt32.Parse(txtReader.Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                                    else
                                                        cpElement.minimum = Convert.ToUInt32(txtReader.Value);
                                                    break;
                                                case (int)ConfigProperty.Maximum:
                                                    if (cpElement.datatype == "Hexadecimal")
                                                        cpElement.maximum = UInt32.Parse(txtReader.Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                                    else
                                                        cpElement.maximum = Convert.ToUInt32(txtReader.Value);
                                                    break;
                                                case (int)ConfigProperty.Step:
                                                    cpElement.step = Convert.ToUInt32(txtReader.Value);
                                                    break;
                                                case (int)ConfigProperty.Default:
                                                    string[] defaultValues = txtReader.Value.Trim().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    // Default may list several ';'-separated values.
                                                    // value starts as a copy of them, so a field never
                                                    // read from a device holds its defaults.
                                                    cpElement.defaultValue = new decimal[defaultValues.Length];
                                                    cpElement.value = new decimal[defaultValues.Length];
                                                    for (int i = 0; i < defaultValues.Length; i++)
                                                    {
                                                        if (cpElement.datatype == "Hexadecimal")
                                                            cpElement.defaultValue[i] = UInt32.Parse(defaultValues[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                                                        else
                                                            cpElement.defaultValue[i] = Convert.ToDecimal(defaultValues[i]);
                                                        cpElement.value[i] = cpElement.defaultValue[i];
                                                    }
                                                    break;
                                                case (int)ConfigProperty.Component:
                                                    cpElement.component = txtReader.Value.Trim();
                                                    break;
                                                case (int)ConfigProperty.Edit:
                                                    if (Convert.ToByte(txtReader.Value) == 0)
                                                        cpElement.edit = false;
                                                    else
                                                        cpElement.edit = true;
                                                    break;
                                                case (int)ConfigProperty.Show:
                                                    if (Convert.ToByte(txtReader.Value) == 0)
                                                        cpElement.show = false;
                                                    else
                                                        cpElement.show = true;
                                                    break;
                                                case (int)ConfigProperty.Description:
                                                    cpElement.description = txtReader.Value.Trim();
                                                    // "N/A" is stored as an empty description, which
                                                    // tbx_MouseEnter treats as having no help text.
                                                    if (cpElement.description == "N/A")
                                                        cpElement.description = String.Empty;
                                                    break;
                                                case (int)ConfigProperty.Dialog:
                                                    cpElement.dialog = txtReader.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    break;
                                                // Any column outside the known properties shows a
                                                // resource error, once for each such cell.
                                                default:
                                                    CustomMessageBox.Show(MainHandler.WPFHandler, "Problem loading resource file!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    break;
                                            }
                                        }
                                    }
                                    //end of row: create the controls and store the element
                                    if ((txtReader.NodeType == XmlNodeType.EndElement) && (txtReader.Name == "Row") && (cpElement.tag != null))
                                    {
                                        // Rows without a Tag are skipped. The stored tag is the
                                        // tag plus "_" and the product, so TALK_PERMIT_TONE on
                                        // sheet 4 becomes TALK_PERMIT_TONE_4, the form the lookups
                                        // in UpdateCodeplugControls and checkBox_CheckedChanged
                                        // build. A duplicate tag on the same sheet makes Add
                                        // throw, which ends the load.
                                        cpElement.product = Convert.ToUInt16(sheetInfo[0]);
                                        cpElement.tag = cpElement.tag.Trim() + "_" + cpElement.product.ToString();
                                        // Only shown fields get a label and a control; hidden
                                        // fields still go into cpDict and are counted.
                                        if (cpElement.show)
                                        {
                                            AddLabel(cpElement);
                                            if (cpElement.type == "ComboBox")
                                                AddComboBox(cpElement);
                                            else if (cpElement.type == "NumericUpDown")
                                                AddNumericUpDown(cpElement);
                                            else if (cpElement.type == "HexNumericUpDown")
                                                AddHexUpDown(cpElement);
                                            else if (cpElement.type == "CheckBox")
                                                AddCheckBox(cpElement);
                                            else if (cpElement.type == "TextBox")
                                                AddTextBox(cpElement);
                                        }
                                        codeplug.cpDict.Add(cpElement.tag.Trim(), cpElement);
                                        // Elements on the ALL_PRODUCTS sheet are counted for every
                                        // product, and others only for their own product.
                                        // cpItemsCount is a byte array, so a count above 255 wraps
                                        // around.
                                        if (cpElement.product == ALL_PRODUCTS)
                                        {
                                            for (int i = 0; i < MAX_PRODUCTS; i++)
                                                codeplug.cpItemsCount[i]++;
                                        }
                                        else
                                        {
                                            codeplug.cpItemsCount[cpElement.product]++;
                                        }
                                    }
                                }
                            }
                            break;
                        case XmlNodeType.Text:
                            break;
                        case XmlNodeType.Comment:
                            break;
                        case XmlNodeType.EndElement:
                            break;
                        default:
                            break;
                    }
                }
                // After parsing, every product's count is raised by two; writeMain sizes the
                // version 0 codeplug from these counts.
                for (int i = 0; i < MAX_PRODUCTS; i++)
                {
                    codeplug.cpItemsCount[i] += 2;
                }
                txtReader.Close();
                //Delete temporary xml file
                File.Delete(xmlTempPath);
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Copies the values read from the device into the controls of the current product's shown
        /// fields. A field whose value is CODEPLUG_UNSET_VALUE, or a numeric value outside its
        /// range, shows its default with a red label and a disabled control. A valid value shows
        /// with a black label and an enabled control. It is called while apsInfo.cpRead is still
        /// true, which keeps the checkbox handler from showing warnings. For the channel control
        /// checkbox it may send a model request and wait for the answer.
        /// </summary>
        public void UpdateCodeplugControls()
        {
            TextBox lbl = null;
            try
            {
                foreach (KeyValuePair<String, accycp.Element> item in codeplug.cpDict)
                {
                    if ((item.Value.product == apsInfo.product) && (item.Value.show))
                    {
                        if (item.Value.type == "ComboBox")
                        {
                            ComboBox cb = (ComboBox)item.Value.control;
                            lbl = (TextBox)item.Value.controlLbl;
                            // The ComboBox shows the item whose value matches; when no item
                            // matches, the selection is left unchanged.
                            if (item.Value.value[0] == accycp.Codeplug.CODEPLUG_UNSET_VALUE)
                            {
                                for (int i = 0; i < item.Value.itemValues.Length; i++)
                                {
                                    if (item.Value.itemValues[i] == item.Value.defaultValue[0])
                                    {
                                        lbl.Foreground = Brushes.Red;
                                        cb.IsEnabled = false;
                                        cb.SelectedIndex = i;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < item.Value.itemValues.Length; i++)
                                {
                                    if (item.Value.itemValues[i] == item.Value.value[0])
                                    {
                                        lbl.Foreground = Brushes.Black;
                                        // For products 18 and 4, the delay selector is enabled
                                        // only when that product's TALK_PERMIT_TONE checkbox is
                                        // checked. Other combo boxes with a matching value are
                                        // enabled.
                                        if (item.Value.label == "Suppress Talk Permit Tone Delay Time (MS)")
                                        {
                                            if ((apsInfo.product == 18) || (apsInfo.product == 4))
                                            {
                                                accycp.Element talkPermitTone;
                                                if (codeplug.cpDict.TryGetValue("TALK_PERMIT_TONE_" + apsInfo.product.ToString(), out talkPermitTone) && (((CheckBox)talkPermitTone.control).IsChecked == true))
                                                    cb.IsEnabled = true;
                                                else
                                                    cb.IsEnabled = false;
                                            }
                                        }
                                        else
                                        {
                                            cb.IsEnabled = true;
                                        }
                                        cb.SelectedIndex = i;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (item.Value.type == "NumericUpDown")
                        {
                            NumericUpDown nud = (NumericUpDown)item.Value.control;
                            lbl = (TextBox)item.Value.controlLbl;
                            if ((item.Value.value[0] == accycp.Codeplug.CODEPLUG_UNSET_VALUE) || (item.Value.value[0] < item.Value.minimum) || (item.Value.value[0] > item.Value.maximum))
                            {
                                lbl.Foreground = Brushes.Red;
                                nud.IsEnabled = false;
                                nud.Value = (int)item.Value.defaultValue[0];
                            }
                            else
                            {
                                lbl.Foreground = Brushes.Black;
                                nud.IsEnabled = true;
                                nud.Value = (int)item.Value.value[0];
                            }
                        }
                        else if (item.Value.type == "HexNumericUpDown")
                        {
                            HexUpDown hud = (HexUpDown)item.Value.control;
                            lbl = (TextBox)item.Value.controlLbl;
                            if ((item.Value.value[0] == accycp.Codeplug.CODEPLUG_UNSET_VALUE) || (item.Value.value[0] < item.Value.minimum) || (item.Value.value[0] > item.Value.maximum))
                            {
                                lbl.Foreground = Brushes.Red;
                                hud.IsEnabled = false;
                                hud.Value = (uint)item.Value.defaultValue[0];
                            }
                            else
                            {
                                lbl.Foreground = Brushes.Black;
                                hud.IsEnabled = true;
                                hud.Value = (uint)item.Value.value[0];
                            }
                        }
                        else if (item.Value.type == "CheckBox")
                        {
                            CheckBox chk = (CheckBox)item.Value.control;
                            lbl = (TextBox)item.Value.controlLbl;
                            // For the listed products, the radio model is requested first:
                            // rt_model is set to 0xFF, a request with command byte 15 and two zero
                            // bytes is sent with protocol version 1, and rt_model is polled up to
                            // 50 times until ProcessUSBData replaces it.
                            if (item.Value.label == "Send Channel Control Powerup")
                            {
                                if ((item.Value.product == 23) || (item.Value.product == 25) || (item.Value.product == 26) || (item.Value.product == 27))
                                {
                                    //request the radio model
                                    rt_model = 0xFF;
                                    byte[] Payload = new byte[3];
                                    AccyUtils.writeByte(Payload, 0, 15);
                                    byte[] modelCmdPacket = new byte[9 + Payload.Length];
                                    AccyUtils.ConstructACMPRequest(modelCmdPacket, 0, 0, 1, Payload);
                                    currentDevice.writeData(modelCmdPacket);
                                    for (int i = 0; i < 50; i++)
                                    {
                                        Thread.Sleep(AppConstants.TENTH_OF_A_SECOND);
                                        if (rt_model != 0xFF)
                                            break;
                                    }
                                }
                            }
                            // For models 1 to 5 without channel knob support, the channel control
                            // checkbox is hidden, its label blanked and the box unchecked, and the
                            // loop moves on to the next field. If the box was checked, the
                            // Unchecked event then stores 0 in its element.
                            if ((rt_model == 2) || (rt_model == 3) || (rt_model == 4) || (rt_model == 5) || (rt_model == 1))
                            {
                                if ((channel_knob_support == 0) && (item.Value.label == "Send Channel Control Powerup"))
                                {
                                    lbl.Text = String.Empty;
                                    lbl.Tag = String.Empty;
                                    chk.Visibility = Visibility.Hidden;
                                    chk.IsEnabled = false;
                                    chk.IsChecked = false;
                                    continue;
                                }
                            }
                            // Checkbox values 0 and 1 map to unchecked and checked, and the unset
                            // value disables the box. Any other value leaves the checkbox as it
                            // was.
                            if (item.Value.value[0] == 0)
                            {
                                lbl.Foreground = Brushes.Black;
                                chk.IsEnabled = true;
                                chk.IsChecked = false;
                            }
                            else if (item.Value.value[0] == 1)
                            {
                                lbl.Foreground = Brushes.Black;
                                chk.IsEnabled = true;
                                chk.IsChecked = true;
                            }
                            else if (item.Value.value[0] == accycp.Codeplug.CODEPLUG_UNSET_VALUE)
                            {
                                lbl.Foreground = Brushes.Red;
                                chk.IsEnabled = false;
                                chk.IsChecked = false;
                            }
                        }
                        else if (item.Value.type == "TextBox")
                        {
                            TextBox tb = (TextBox)item.Value.control;
                            lbl = (TextBox)item.Value.controlLbl;
                            if (item.Value.value[0] == accycp.Codeplug.CODEPLUG_UNSET_VALUE)
                            {
                                lbl.Foreground = Brushes.Red;
                                lbl.IsEnabled = false;
                                // Each value is shown as "0x" followed by size/4 hex digits, with
                                // several values separated by spaces. Example: size 16 and value
                                // 18 give "0x0012". writeMain parses this form back.
                                tb.Text = string.Join(" ", Array.ConvertAll(item.Value.defaultValue, v => "0x" + ((uint)v).ToString("X" + item.Value.size / 4)));
                            }
                            else
                            {
                                lbl.Foreground = Brushes.Black;
                                tb.IsEnabled = true;
                                tb.Text = string.Join(" ", Array.ConvertAll(item.Value.value, v => "0x" + ((uint)v).ToString("X" + item.Value.size / 4)));
                            }
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Creates the read-only text box that serves as the field's label. Its Tag is the element
        /// tag, so the mouse handlers can look up the description for the help popup.
        /// </summary>
        private void AddLabel(accycp.Element cpElement)
        {
            try
            {
                TextBox lbl = new TextBox();
                lbl.Tag = cpElement.tag;
                lbl.Background = Brushes.White;
                lbl.IsReadOnly = true;
                lbl.Text = cpElement.label;
                lbl.Width = 350;
                lbl.Height = 30;
                lbl.HorizontalAlignment = HorizontalAlignment.Right;
                lbl.VerticalContentAlignment = VerticalAlignment.Center;
                lbl.FontSize = 11;
                lbl.TextAlignment = TextAlignment.Right;
                lbl.BorderThickness = new Thickness(0);
                lbl.MouseEnter += new MouseEventHandler(tbx_MouseEnter);
                lbl.MouseLeave += new MouseEventHandler(tbx_MouseLeave);
                cpElement.controlLbl = lbl;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Creates the value box for TextBox fields. It is always read-only; UpdateCodeplugControls
        /// later fills it with hex text.
        /// </summary>
        private void AddTextBox(accycp.Element cpElement)
        {
            try
            {
                TextBox tb = new TextBox();
                tb.IsReadOnly = true;
                tb.Background = Brushes.White;
                tb.Text = cpElement.value.ToString();
                tb.Width = 150;
                tb.Height = 20;
                tb.FontSize = 11;
                tb.HorizontalAlignment = HorizontalAlignment.Left;
                tb.HorizontalContentAlignment = HorizontalAlignment.Left;
                tb.VerticalContentAlignment = VerticalAlignment.Center;
                cpElement.control = tb;
                if (cpElement.edit)
                    tb.IsReadOnly = true;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Fills the display items and preselects the one whose value equals the first default.
        /// items and itemValues are parallel lists, so comboBox_SelectionChanged maps the selected
        /// index straight to a value. Fields with edit set start disabled.
        /// </summary>
        private void AddComboBox(accycp.Element cpElement)
        {
            try
            {
                ComboBox cb = new ComboBox();
                for (int i = 0; i < cpElement.items.Length; i++)
                {
                    cb.Items.Add(cpElement.items[i]);
                }
                cb.Tag = cpElement.tag;
                cb.Width = 200;
                cb.Height = 22;
                cb.FontSize = 11;
                cb.Background = Brushes.White;
                cb.HorizontalAlignment = HorizontalAlignment.Left;
                for (int i = 0; i < cpElement.itemValues.Length; i++)
                {
                    if (cpElement.itemValues[i] == cpElement.defaultValue[0])
                    {
                        cb.SelectedIndex = i;
                        break;
                    }
                }
                cb.SelectionChanged += new SelectionChangedEventHandler(comboBox_SelectionChanged);
                cpElement.control = cb;
                if (cpElement.edit)
                    cb.IsEnabled = false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Range and step come from the element. Every PropertyChanged of the control copies its
        /// Value into the element.
        /// </summary>
        private void AddNumericUpDown(accycp.Element cpElement)
        {
            try
            {
                NumericUpDown nud = new NumericUpDown(cpElement.minimum, cpElement.maximum);
                nud.Tag = cpElement.tag;
                nud.Increment = (int)cpElement.step;
                nud.HorizontalAlignment = HorizontalAlignment.Left;
                nud.Background = Brushes.White;
                nud.Width = 90;
                nud.Height = 20;
                nud.PropertyChanged += new PropertyChangedEventHandler(numericUpDown_ValueChanged);
                cpElement.control = nud;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Same as AddNumericUpDown for hexadecimal fields, with an unsigned step.
        /// </summary>
        private void AddHexUpDown(accycp.Element cpElement)
        {
            try
            {
                HexUpDown hud = new HexUpDown(cpElement.minimum, cpElement.maximum);
                hud.Tag = cpElement.tag;
                hud.Increment = cpElement.step;
                hud.HorizontalAlignment = HorizontalAlignment.Left;
                hud.Background = Brushes.White;
                hud.Width = 100;
                hud.Height = 20;
                hud.PropertyChanged += new PropertyChangedEventHandler(hexUpDown_ValueChanged);
                cpElement.control = hud;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Checked and Unchecked both go to checkBox_CheckedChanged, which stores 1 or 0. Fields
        /// with edit set start disabled.
        /// </summary>
        private void AddCheckBox(accycp.Element cpElement)
        {
            try
            {
                CheckBox chk = new CheckBox();
                chk.Tag = cpElement.tag;
                chk.HorizontalAlignment = HorizontalAlignment.Left;
                chk.VerticalAlignment = VerticalAlignment.Center;
                chk.Background = Brushes.White;
                chk.Checked += new RoutedEventHandler(checkBox_CheckedChanged);
                chk.Unchecked += new RoutedEventHandler(checkBox_CheckedChanged);
                cpElement.control = chk;
                if (cpElement.edit)
                    chk.IsEnabled = false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Opens the help popup at the mouse with the field's description, found through the
        /// label's Tag. A field without a description shows nothing, and MouseLeave closes the
        /// popup.
        /// </summary>
        private void tbx_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                accycp.Element cpElement;
                TextBox tb = (TextBox)sender;
                if (codeplug.cpDict.TryGetValue(tb.Tag.ToString(), out cpElement) && (cpElement.description != String.Empty))
                {
                    configHelpPopup.Width = 400;
                    configHelpText.Text = cpElement.description;
                    configHelpPopup.IsOpen = true;
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void tbx_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                configHelpPopup.IsOpen = false;
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Stores the value that matches the new selection in value[0]. The tag must name an
        /// element in codeplug.cpDict; otherwise an error message names the tag.
        /// </summary>
        private void comboBox_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                ComboBox cb = (ComboBox)sender;
                accycp.Element cpElement;
                if (codeplug.cpDict.TryGetValue(cb.Tag.ToString(), out cpElement))
                {
                    cpElement.value[0] = cpElement.itemValues[cb.SelectedIndex];
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + cb.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Copies the control's value on every property change, not only on changes of Value.
        /// </summary>
        private void numericUpDown_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                accycp.Element cpElement;
                NumericUpDown nud = (NumericUpDown)sender;
                if (codeplug.cpDict.TryGetValue(nud.Tag.ToString(), out cpElement))
                {
                    cpElement.value[0] = nud.Value;
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + nud.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Same as numericUpDown_ValueChanged for the hexadecimal control.
        /// </summary>
        private void hexUpDown_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                accycp.Element cpElement;
                HexUpDown hud = (HexUpDown)sender;
                if (codeplug.cpDict.TryGetValue(hud.Tag.ToString(), out cpElement))
                {
                    cpElement.value[0] = hud.Value;
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + hud.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Stores 1 or 0 for the checkbox and applies the field's side rules. While apsInfo.cpRead
        /// is true, that is during UpdateCodeplugControls, the dialogs and the delay-selector rule
        /// are skipped and only the value is stored.
        /// </summary>
        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                accycp.Element cpElement = null;
                accycp.Element otherElement;
                CheckBox chk = (CheckBox)sender;
                if (codeplug.cpDict.TryGetValue(chk.Tag.ToString(), out cpElement))
                {
                    //show the configured dialog for this field
                    if ((cpElement.dialog != null) && (cpElement.dialog.Length == 3) && (!apsInfo.cpRead))
                    {
                        // dialog holds three ';' parts from the resource file: kind, trigger and
                        // text. Example: "Warning;Checked;Text" shows Text as a warning when the
                        // box becomes checked. Kinds other than Warning and Error show nothing.
                        if (((cpElement.dialog[1] == "Checked") && (chk.IsChecked == true)) ||
                            ((cpElement.dialog[1] == "Unchecked") && (chk.IsChecked == false)))
                        {
                            if (cpElement.dialog[0] == "Warning")
                                CustomMessageBox.Show(MainHandler.WPFHandler, cpElement.dialog[2], "APS", MessageBoxButton.OK, MessageBoxImage.Warning);
                            else if (cpElement.dialog[0] == "Error")
                                CustomMessageBox.Show(MainHandler.WPFHandler, cpElement.dialog[2], "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }

                    // Checking either the tones box or the LED suppression box while the other is
                    // already checked for the same product shows the same warning. The change is
                    // still stored.
                    if ((!apsInfo.cpRead) && (cpElement.label == "Suppress Tones and Voice Prompts"))
                    {
                        if ((chk.IsChecked == true) && codeplug.cpDict.TryGetValue("SUPPRESS_LEDS_" + cpElement.product.ToString(), out otherElement))
                        {
                            if (((CheckBox)otherElement.control).IsChecked == true)
                            {
                                CustomMessageBox.Show(MainHandler.WPFHandler, "Enabling both “Suppress Tones and Voice Prompts” and “Suppress Indicator LEDs (Dark Mode)” features at the same time may result in undesirable behavior. Both visual and audio status indications will be turned off, making it difficult for user to operate the accessory.", "APS", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }

                    if ((!apsInfo.cpRead) && (cpElement.label == "Suppress Indicator LEDs (Dark Mode)"))
                    {
                        if ((chk.IsChecked == true) && codeplug.cpDict.TryGetValue("SUPPRESS_TONES_" + cpElement.product.ToString(), out otherElement))
                        {
                            if (((CheckBox)otherElement.control).IsChecked == true)
                            {
                                CustomMessageBox.Show(MainHandler.WPFHandler, "Enabling both “Suppress Tones and Voice Prompts” and “Suppress Indicator LEDs (Dark Mode)” features at the same time may result in undesirable behavior. Both visual and audio status indications will be turned off, making it difficult for user to operate the accessory.", "APS", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }

                    // For products 18 and 4, this checkbox enables or disables the delay selector
                    // stored under TALK_PERMIT_TONE_DELAY_TIME_ plus the product.
                    if ((!apsInfo.cpRead) && (cpElement.label == "Suppress Talk Permit Tone Feedback"))
                    {
                        if ((apsInfo.product == 18) || (apsInfo.product == 4))
                        {
                            if (codeplug.cpDict.TryGetValue("TALK_PERMIT_TONE_DELAY_TIME_" + apsInfo.product.ToString(), out otherElement))
                            {
                                if (chk.IsChecked == true)
                                    ((ComboBox)otherElement.control).IsEnabled = true;
                                else
                                    ((ComboBox)otherElement.control).IsEnabled = false;
                            }
                        }
                    }

                    if (chk.IsChecked == true)
                        cpElement.value[0] = 1;
                    else
                        cpElement.value[0] = 0;
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + chk.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        #endregion

        /// <summary>
        /// Walks from startObject up through its visual parents, startObject included, and returns
        /// the first one that is an instance of type. Returns null when no ancestor matches or when
        /// startObject is null.
        /// </summary>
        public static DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
        {
            try
            {
                DependencyObject parent = startObject;
                while (parent != null)
                {
                    if (type.IsInstanceOfType(parent))
                        break;
                    parent = VisualTreeHelper.GetParent(parent);
                }
                return parent;
            }
            catch (Exception e0)
            {
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                return startObject;
            }
        }

        /// <summary>
        /// Shared by the configuration, upgrade package and resource loaders, each passing a
        /// document and a Rijndael algorithm set up with the same derived key and IV. The callers
        /// then save the same document, so the decryption works on it in place.
        /// </summary>
        public static void Decrypt(XmlDocument Doc, SymmetricAlgorithm Alg)
        {
            try
            {
                LmxFile.Decrypt(Doc, Alg);
            }
            catch (Exception e0)
            {
                // A document that still holds its EncryptedData was not decrypted: the caller's
                // catch reports it and nothing is parsed. One with none is parsed as it stands.
                if (Doc != null && Doc.GetElementsByTagName("EncryptedData").Count > 0)
                    throw;
                CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Commands Interface

        /// <summary>
        /// The Help command runs the shared handler in Commands.
        /// </summary>
        private void HelpCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Commands.HelpCmdExecute(sender, e);
        }
        private void HelpCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Commands.NoCheckingCanExecute(sender, e);
        }

        private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                closeMain();
            }
            catch (Exception e0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + e0.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        /// <summary>
        /// Close is unavailable while an upgrade or a log retrieval runs, matching the check in
        /// closeMain.
        /// </summary>
        private void CloseCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if ((Upgrade.getOverallUpgradeStatus()) || (RetrieveLog.getRetrieveLogStatus()))
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = true;
            }
        }

        #endregion
   
        #region ButtonEvents

        private void menWrite_Click(object sender, RoutedEventArgs e)
        {
            writeMain();
        }

        private void tbWriteBtn_Click(object sender, RoutedEventArgs e)
        {
            writeMain();
        }

        private void tbCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            closeMain();
        }
        
        /// <summary>
        /// Configuration from the toolbar or the menu goes straight to configurationMain, which
        /// reads the tree selection.
        /// </summary>
        private void tbConfigurationBtn_Click(object sender, RoutedEventArgs e)
        {
            configurationMain();                               
        }

        private void menConfiguration_Click(object sender, RoutedEventArgs e)
        {                       
            configurationMain();          
        }

        private void menAudio_Click(object sender, RoutedEventArgs e)
        {
            audioMain();
        }

        private void tbAudioBtn_Click(object sender, RoutedEventArgs e)
        {
            audioMain();
        }

        private void menDiscoverBT_Click(object sender, RoutedEventArgs e)
        {
            discoverBTMain();
        }

        #endregion
    }
}
