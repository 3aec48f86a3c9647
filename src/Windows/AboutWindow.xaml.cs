/*
 * Shows the About dialog with the plug-in window icon, opens its hyperlink in the default browser
 * through the shell, and closes on its button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using AlreNex.FlowArrows.Model;

namespace AlreNex.FlowArrows.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            WindowIconLoader.SetIcon(this);
        }

        private void WebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
            }

            // Marked handled whether or not the launch failed, so the window itself never tries to
            // navigate to the link.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
