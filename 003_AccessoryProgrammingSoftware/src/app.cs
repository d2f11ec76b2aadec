using System.Windows;

namespace Accessory.Programming.Software
{
    public class App : Application
    {
        /// <summary>
        /// The constructor does no work; behaviour comes from the Application base class.
        /// </summary>
        public App()
        {
        }
    } //end class
}
