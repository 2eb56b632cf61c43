// Stand-in for HandyControl's NotifyIcon: an element placed in a window that shows the program's
// icon in the tray through Windows Forms; a left click raises Click, a double click raises
// MouseDoubleClick and a right click opens ContextMenu at the cursor.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace HandyControl.Controls
{
    public class NotifyIcon : FrameworkElement, IDisposable
    {
        private readonly Forms.NotifyIcon trayIcon = new Forms.NotifyIcon();

        public event RoutedEventHandler Click;
        public event RoutedEventHandler MouseDoubleClick;

        public string Text { get => trayIcon.Text; set => trayIcon.Text = value; }

        public NotifyIcon()
        {
            trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            trayIcon.MouseClick += TrayIcon_MouseClick;
            trayIcon.MouseDoubleClick += (_, _) => MouseDoubleClick?.Invoke(this, new RoutedEventArgs());
            trayIcon.Visible = true;
        }

        private void TrayIcon_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                Click?.Invoke(this, new RoutedEventArgs());
            }
            else if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
            {
                // The cursor comes in device pixels; the menu is placed in WPF's units.
                var cursor = new Point(Forms.Control.MousePosition.X, Forms.Control.MousePosition.Y);
                var point = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice.Transform(cursor) ?? cursor;
                ContextMenu.Placement = PlacementMode.AbsolutePoint;
                ContextMenu.HorizontalOffset = point.X;
                ContextMenu.VerticalOffset = point.Y;
                ContextMenu.IsOpen = true;
            }
        }

        public void Dispose()
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
        }
    }
}
