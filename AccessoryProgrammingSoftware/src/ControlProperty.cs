/*
 * Holds one bindable status-bar message, SbRightMessage, and raises PropertyChanged only when a
 * different string is assigned.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Accessory.Programming.Software {
    public class ControlProperty : INotifyPropertyChanged {
        private string sbRightMessage;
        public string SbRightMessage {
            get { return sbRightMessage; }
            set {
                if (sbRightMessage != value) {
                    sbRightMessage = value;
                    if (PropertyChanged != null) {
                        PropertyChanged(this, new PropertyChangedEventArgs("SbRightMessage"));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
