using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    { 
        public AboutDialog()
        {
            // Must run first, because it creates the named elements such as label2.
            InitializeComponent();

            // Retrieve version of APS, and display it
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string sVersion = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);

            label2.Content = string.Format("Version: {0}", sVersion);
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    } //end class
}
