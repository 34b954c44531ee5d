/*
 * Adds an attachable AutoScroll flag for WPF ScrollViewer elements that scrolls the viewer to its
 * bottom when the flag changes to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.AttachedProperties
{
    public static class ScrollViewerProperties
    {
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached(
                "AutoScroll",
                typeof (bool),
                typeof (ScrollViewerProperties),
                new PropertyMetadata(false, AutoScrollPropertyChanged));

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool) obj.GetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }

        /// <summary>
        /// WPF runs this only when the value actually changes, so it scrolls once per change from
        /// false to true; set on anything but a ScrollViewer, or set to false, it does nothing.
        /// </summary>
        private static void AutoScrollPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = d as ScrollViewer;
            if (scrollViewer == null) return;
            if ((bool) e.NewValue)
            {
                scrollViewer.ScrollToBottom();
            }
        }
    }
}
