// Stand-in for HandyControl's MessageBox: shows WPF's message box, owned by the active window,
// on the application's UI thread, and returns the user's answer.
using System.Linq;
using System.Windows;

namespace HandyControl.Controls
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var app = Application.Current;
            if (app == null)
            {
                return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
            }
            return app.Dispatcher.Invoke(() =>
            {
                var owner = app.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);
                return owner == null
                    ? System.Windows.MessageBox.Show(messageBoxText, caption, button, icon)
                    : System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon);
            });
        }
    }
}
