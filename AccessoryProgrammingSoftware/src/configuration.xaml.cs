/*
 * A panel that pairs the codeplug tree with configGrd, and rebuilds the grid each time the tree
 * selection changes. A selected GroupNode shows its product picture. A selected DeviceNode shows
 * one label and control row for each entry in Main.codeplug.cpDict that matches the device, is
 * marked shown and belongs to the current product. Cleanup empties the grid before each rebuild.
 * DeviceNode and GroupNode are the tree's item models, and their setters raise PropertyChanged so
 * that bindings refresh. Errors are shown in a message box and not rethrown.
 */
using InTheHand.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Accessory.Programming.Software {
	/// <summary>
	/// Configuration.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class Configuration : UserControl, INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		public Configuration() {
			InitializeComponent();
		}

		private string groupName;

		public string GroupName {
			get { return groupName; }
			set { groupName = value; OnPropertyChanged("GroupName"); }
		}

		protected void OnPropertyChanged(string propertyName) {
			try {
				PropertyChangedEventHandler handler = PropertyChanged;

				if (handler != null) {
					handler(this, new PropertyChangedEventArgs(propertyName));
				}
			} catch (Exception ex) {
				 // A failing subscriber is reported with its stack trace and then swallowed, so
				 // the GroupName setter itself never throws.
				 MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
			}
		}

		private void codeplugTrv_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			try {
				var tv = codeplugTrv;

				// At most one of these casts succeeds. For any other item, or when nothing is
				// selected, the grid is left empty after Cleanup.
				GroupNode groupNode = tv.SelectedItem as GroupNode;
				DeviceNode deviceNode = tv.SelectedItem as DeviceNode;

				// Dispatcher.Invoke waits for the clearing to finish, so the rows and columns
				// inserted below start from empty collections at index 0.
				Cleanup();

				if(groupNode != null) {
                    ColumnDefinition pictureColumn = new ColumnDefinition();
                    pictureColumn.Width = new GridLength(1.0, GridUnitType.Star);
                    configGrd.ColumnDefinitions.Insert(0, pictureColumn);

                    RowDefinition pictureRow = new RowDefinition();
                    pictureRow.Height = new GridLength(1.0, GridUnitType.Star);
                    configGrd.RowDefinitions.Insert(0, pictureRow);

                    // The picture is picked by product number: ProductID 12 gives the relative
                    // path "/Images/Accy12.png".
                    BitmapImage bitmap = new BitmapImage(new Uri("/Images/Accy" + groupNode.ProductID.ToString() + ".png", UriKind.Relative));
                    Image img = new Image();
                    img.Source = bitmap;

                    Grid.SetRow(img, 0);
                    Grid.SetColumn(img, 0);

                    configGrd.Children.Add(img);
                } else if (deviceNode != null) {

                    ColumnDefinition labelColumn = new ColumnDefinition();
                    labelColumn.Width = new GridLength(0.5, GridUnitType.Star);

                    ColumnDefinition controlColumn = new ColumnDefinition();
                    controlColumn.Width = new GridLength(0.5, GridUnitType.Star);

                    // Two equal star columns: labels go in column 0 and controls in column 1.
                    configGrd.ColumnDefinitions.Insert(0, labelColumn);
                    configGrd.ColumnDefinitions.Insert(1, controlColumn);

                    RowDefinition settingRow;

                    RowDefinition spacerRow = new RowDefinition();
                    spacerRow.Height = new GridLength(20.0);
                    // A fixed 20-pixel spacer takes row 0, which is why setting rows start at i =
                    // 1.
                    configGrd.RowDefinitions.Insert(0, spacerRow);

                    int i = 1;
                    foreach (KeyValuePair<string, accycp.Element> el in Main.codeplug.cpDict) {
                        // Rows follow the dictionary's enumeration order. An entry is shown only
                        // when its component equals the node's Text, its show flag is set and its
                        // product matches Main.apsInfo.product.
                        if (deviceNode != null && el.Value.component == deviceNode.Text && el.Value.show && Main.apsInfo.product == el.Value.product) {

                            settingRow = new RowDefinition();
                            settingRow.Height = new GridLength(35.0);
                            configGrd.RowDefinitions.Insert(i, settingRow);

                            // The label and control objects are stored in the codeplug entries and
                            // reused on every selection. WPF rejects adding an element that still
                            // has a parent panel, so the grid must be cleared first.
                            Grid.SetRow((UIElement)el.Value.controlLbl, i);
                            Grid.SetColumn((UIElement)el.Value.controlLbl, 0);

                            configGrd.Children.Add((UIElement)el.Value.controlLbl);

                            // An entry without a control still gets its row, with only the label
                            // in it.
                            if (el.Value.control != null) {
                                Grid.SetRow((UIElement)el.Value.control, i);
                                Grid.SetColumn((UIElement)el.Value.control, 1);

                                configGrd.Children.Add((UIElement)el.Value.control);
                            }

                            // i advances only for shown entries, so rows stay contiguous: three
                            // matches fill rows 1 to 3 at 35 pixels each.
                            i++;
                        }
                    }
                }
			} catch (Exception er) {
                // An exception can leave the grid partly built. It is reported with the
                // Errors.EXCEPTION code and the handler returns.
                this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => {
                    apsUtils.CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + er.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
			}
		}

        /// <summary>
        /// Switches the given Image between Visible and Hidden. Hidden keeps its layout space, so
        /// neighbouring items do not shift. Anything that is not an Image fails the cast and is
        /// reported.
        /// </summary>
        private void ToggleIconVisibility(object sender, object ctrl) {
            try {
                Image labelImg = (Image)ctrl;
                if(labelImg.Visibility == Visibility.Visible) {
                    labelImg.Visibility = Visibility.Hidden;
                } else {
                    labelImg.Visibility = Visibility.Visible;
                }                
            } catch (Exception er) {
                this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => {
                    apsUtils.CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + er.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        public void Cleanup() {
            try {
                this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => {
                    configGrd.ColumnDefinitions.Clear();
                    configGrd.RowDefinitions.Clear();
                    foreach(UIElement control in configGrd.Children) {
                        // StackPanels placed straight in the grid are emptied too, which detaches
                        // their reused children. Panels nested deeper are not touched.
                        if(control is StackPanel) {
                            ((StackPanel)control).Children.Clear();
                        }
                    }
                    configGrd.Children.Clear();
                }));
            } catch (Exception er) {
                this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => {
                    apsUtils.CustomMessageBox.Show("Error " + (int)Errors.EXCEPTION + ": " + er.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
	}

	/// <summary>
	/// Bindable model of one device in the tree. Each setter raises PropertyChanged with its own
	/// name, and only when the value actually changes. Version starts as an empty string, while the
	/// other fields start at their defaults.
	/// </summary>
	public class DeviceNode : INotifyPropertyChanged {		
		private string text;
		private string deviceType;
		private GroupNode product;
		private string portName;
        private string version = String.Empty;
		private string imagePath;
		private string statusMessage;
		private string iconPath;
		private bool isLogFinished;
		private bool isDeviceUpgrading;
		private bool isDeviceUpgraded;
		private int errorNumber;
		private double progressValue;
		private UInt64 timeElapsed;

		public string Text {
			get {
				return text;
			}
			set {
				if(value != text) {
					text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public string DeviceType {
			get {
				return deviceType;
			}
			set {
				if(value != deviceType) {
					deviceType = value;
					OnPropertyChanged("DeviceType");
				}
			}
		}

		public GroupNode Product {
			get {
				return product;
			}
			set {
				// GroupNode does not overload the operators, so this is a reference comparison:
				// assigning the same group object again raises nothing.
				if(value != product) {
					product = value;
					OnPropertyChanged("Product");
				}
			}
		}

		public string PortName {
			get {
				return portName;
			}
			set {
				if(value != portName) {
					portName = value;
					OnPropertyChanged("PortName");
				}
			}
		}

        public string Version {
            get {
                return version;
            }
            set {
                if (value != version) {
                    version = value;
                    OnPropertyChanged("Version");
                }
            }
        }

		public string ImagePath {
			get {
				return imagePath;
			}
			set {
				if(value != imagePath) {
					imagePath = value;
					OnPropertyChanged("ImagePath");
				}
			}
		}

		public string StatusMessage {
			get {
				return statusMessage;
			}
			set {
				// Unlike the other setters, this one always notifies, so repeating the same
				// message still refreshes its bindings.
				statusMessage = value;
				OnPropertyChanged("StatusMessage");
			}
		}

		public string IconPath {
			get {
				return iconPath;
			}
			set {
				if(value != iconPath) {
					iconPath = value;
					OnPropertyChanged("IconPath");
				}
			}
		}

		public bool IsLogFinished {
			get {
				return isLogFinished;
			}
			set {
				if(value != isLogFinished) {
					isLogFinished = value;
					OnPropertyChanged("IsLogFinished");
				}
			}
		}

		public bool IsDeviceUpgrading {
			get {
				return isDeviceUpgrading;
			}
			set {
				if(value != isDeviceUpgrading) {
					isDeviceUpgrading = value;
					OnPropertyChanged("IsDeviceUpgrading");
				}
			}
		}

		public bool IsDeviceUpgraded {
			get {
				return isDeviceUpgraded;
			}
			set {
				if(value != isDeviceUpgraded) {
					isDeviceUpgraded = value;
					OnPropertyChanged("IsDeviceUpgraded");
				}
			}
		}

		public int ErrorNumber {
			get {
				return errorNumber;
			}
			set {
				if(value != errorNumber) {
					errorNumber = value;
					OnPropertyChanged("ErrorNumber");
				}
			}
		}

		public double ProgressValue {
			get {
				return progressValue;
			}
			set {
				if(value != progressValue) {
					progressValue = value;
					OnPropertyChanged("ProgressValue");
				}
			}
		}

		public UInt64 TimeElapsed {
			get {
				return timeElapsed;
			}
			set {
				if(value != timeElapsed) {
					timeElapsed = value;
					OnPropertyChanged("TimeElapsed");
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}

	/// <summary>
	/// Bindable model of a device group in the tree, carrying a product number, a Bluetooth address
	/// and a package list. Configuration uses ProductID to choose the picture shown for the group.
	/// </summary>
	public class GroupNode : INotifyPropertyChanged {
		private ObservableCollection<DeviceNode> _devices;

		public event PropertyChangedEventHandler PropertyChanged;

		public ObservableCollection<DeviceNode> Devices {
			get {
				// The collection is created on first read and has no setter, so every binding sees
				// the same instance. Additions and removals are reported by the
				// ObservableCollection itself, not through this class's PropertyChanged.
				if(_devices == null) _devices = new ObservableCollection<DeviceNode>();
				return _devices;
			}
		}

		private TypeNode parent;
		private int productID;
		private string text;
		private string iconPath;
		private BluetoothAddress btAddress;
		private List<PackageInfo> upakList;

		public TypeNode Parent {
			get {
				return parent;
			}
			set {
				if(value != parent) {
					parent = value;
					OnPropertyChanged("Parent");
				}
			}
		}

		public int ProductID {
			get {
				return productID;
			}
			set {
				if(value != productID) {
					productID = value;
					OnPropertyChanged("ProductID");
				}
			}
		}

		public string Text {
			get {
				return text;
			}
			set {
				if(value != text) {
					text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public string IconPath {
			get {
				return iconPath;
			}
			set {
				if(value != iconPath) {
					iconPath = value;
					OnPropertyChanged("IconPath");
				}
			}
		}

		public BluetoothAddress BtAddress {
			get {
				return btAddress;
			}
			set {
				if(value != btAddress) {
					btAddress = value;
					OnPropertyChanged("BtAddress");
				}
			}
		}

		public List<PackageInfo> UpakList {
			get {
				return upakList;
			}
			set {
				// The comparison is by reference: editing the contents of the current list raises
				// no notification, and only assigning a different list does.
				if(value != upakList) {
					upakList = value;
					OnPropertyChanged("UpakList");
				}
			}
		}

		protected void OnPropertyChanged(string propertyName) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
