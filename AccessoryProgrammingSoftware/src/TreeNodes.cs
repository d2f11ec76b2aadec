using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Accessory.Programming.Software {
	/// <summary>
	/// Text and icon of a node of the device tree, as GroupNode has them.
	/// </summary>
	public class TreeNode : INotifyPropertyChanged {
		private string text;
		private string iconPath;

		public event PropertyChangedEventHandler PropertyChanged;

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

		protected void OnPropertyChanged(string propertyName) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}

	/// <summary>
	/// The computer node at the top of the device tree. Its Types collection supplies the
	/// connection type nodes through the HierarchicalDataTemplate.
	/// </summary>
	public class RootNode : TreeNode {
		private ObservableCollection<TypeNode> _types;

		public ObservableCollection<TypeNode> Types {
			get {
				if(_types == null) _types = new ObservableCollection<TypeNode>();
				return _types;
			}
		}
	}

	/// <summary>
	/// A connection type node (USB or BLUETOOTH). Its Groups collection supplies the accessory
	/// nodes through the HierarchicalDataTemplate.
	/// </summary>
	public class TypeNode : TreeNode {
		private ObservableCollection<GroupNode> _groups;

		public ObservableCollection<GroupNode> Groups {
			get {
				if(_groups == null) _groups = new ObservableCollection<GroupNode>();
				return _groups;
			}
		}
	}
}
