using System.Windows;
using System.Windows.Controls;

namespace Accessory.Programming.Software {
    /// <summary>
    /// HardwareRevisionDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class HardwareRevisionDialog : Window {        
        public HardwareRevisionDialog() {
            InitializeComponent();
        }

        private string revision = string.Empty;
        private string checkedRevision = string.Empty;
        public string Revision {
            get { return revision; }
            set { revision = value; }
        }

        /// <summary>
        /// OK keeps the Tag of the last checked button. It stays empty if none was checked, and
        /// so it does when the window is closed without OK.
        /// </summary>
        private void okBtn_Click(object sender, RoutedEventArgs e) {
            revision = checkedRevision;
            Close();
        }

        /// <summary>
        /// Cancel clears the choice so the caller reads an empty Revision.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e) {
            revision = string.Empty;
            Close();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e) {
            RadioButton rb = sender as RadioButton;
            // The Tag holds "1", "2" or "3".
            checkedRevision = rb.Tag.ToString();
        }
    }
}
