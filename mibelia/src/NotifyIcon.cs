using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace mibelia
{
    /// <summary>
    /// The tray icon of the main window. It shows a Windows tray icon with the program's icon while
    /// its Visibility is Visible, opens its ContextMenu on a right click and raises MouseDoubleClick
    /// on a double click. The icon is removed when the program ends.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly RoutedEvent MouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "MouseDoubleClick", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(NotifyIcon));

        private readonly System.Windows.Forms.NotifyIcon _notifyIcon;

        static NotifyIcon()
        {
            VisibilityProperty.OverrideMetadata(typeof(NotifyIcon), new FrameworkPropertyMetadata(Visibility.Visible, OnVisibilityChanged));
        }

        public NotifyIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location),
                Text = "mibelia",
                Visible = true
            };
            _notifyIcon.MouseUp += OnNotifyIconMouseUp;
            _notifyIcon.MouseDoubleClick += OnNotifyIconMouseDoubleClick;
            // the icon would stay in the tray until the mouse passes over it
            Dispatcher.ShutdownStarted += (sender, e) => { _notifyIcon.Dispose(); };
        }

        public event MouseButtonEventHandler MouseDoubleClick
        {
            add { AddHandler(MouseDoubleClickEvent, value); }
            remove { RemoveHandler(MouseDoubleClickEvent, value); }
        }

        private static void OnVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var icon = (NotifyIcon)d;
            icon._notifyIcon.Visible = ((Visibility)e.NewValue == Visibility.Visible);
        }

        private void OnNotifyIconMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if ((e.Button == System.Windows.Forms.MouseButtons.Right) && (ContextMenu != null))
            {
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            }
        }

        private void OnNotifyIconMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var button = (e.Button == System.Windows.Forms.MouseButtons.Right) ? MouseButton.Right : MouseButton.Left;
            RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button) { RoutedEvent = MouseDoubleClickEvent });
        }
    }
}
