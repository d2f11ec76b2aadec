using System;
using System.Windows;
using System.Windows.Threading;

namespace apsUtils
{
    /// <summary>
    /// MessageBox that may be called from any thread: the box is shown on the UI dispatcher and the
    /// caller waits for the answer. A null owner shows the box without one.
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(null, messageBoxText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Dispatcher dispatcher = owner != null ? owner.Dispatcher
                : Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
            if (!dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon));
            }

            if (owner == null)
            {
                return MessageBox.Show(messageBoxText, caption, button, icon);
            }
            return MessageBox.Show(owner, messageBoxText, caption, button, icon);
        }
    }
}
