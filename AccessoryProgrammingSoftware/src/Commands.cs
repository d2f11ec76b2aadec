using System.Windows.Input;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The help file that F1 and the Help menu open; helpMain sets it before showing it.
    /// </summary>
    public static class HelpProvider
    {
        public static string HelpFileName { get; set; }
    }

    /// <summary>
    /// Handlers behind the window's command bindings.
    /// </summary>
    public static class Commands
    {
        public static void HelpCmdExecute(object sender, ExecutedRoutedEventArgs e)
        {
            Main.helpMain();
        }

        public static void NoCheckingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
