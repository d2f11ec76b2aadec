/*
 * Entry point: starts the WPF application with a new Main window.
 */
using System;
using System.Windows;

namespace Accessory.Programming.Software
{
    public class App : Application
    {
        public App()
        {
        }

        [STAThread]
        public static void Main()
        {
            new App().Run(new Main());
        }
    } //end class
}
