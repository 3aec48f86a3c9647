/*
 * Sets a WPF window's icon from an assembly image addressed by an absolute URI built around the
 * assembly name. A null window or any loading failure leaves the icon unchanged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AlreNex.FlowArrows.Model
{
    internal static class WindowIconLoader
    {
        public static void SetIcon(Window window)
        {
            if (window == null) {
                return;
            }
            try {
                string name = typeof(WindowIconLoader).Assembly.GetName().Name;
                Uri uri = new Uri(Labels.R() + name + Labels.r(), UriKind.Absolute);
                window.Icon = BitmapFrame.Create(uri);
            }
            catch {
            }
        }
    }
}
