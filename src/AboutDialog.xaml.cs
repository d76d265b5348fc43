/*
 * Shows the running assembly's version in an about window and hands hyperlink clicks to the
 * operating system to open.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace MiteRa
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version != null
                ? $"Version {version.Major}.{version.Minor}.{version.Build}"
                : "Version unknown";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell choose the program for the URI; Handled stops WPF
            // from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
