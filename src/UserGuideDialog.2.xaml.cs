/*
 * Shows a block of text in a dialog with a window title and heading chosen by the caller; the
 * one-argument constructor supplies the user guide title and heading and forwards to the
 * three-argument one.
 */
using System.Windows;

namespace MiteRa
{
    public partial class UserGuideDialog : Window
    {
        public UserGuideDialog(string guideContent)
            : this("User Guide", "QUAVADOR Tournament Manager User Guide", guideContent)
        {
        }
        public UserGuideDialog(
            string windowTitle,
            string headingText,
            string guideContent)
        {
            InitializeComponent();

            Title = windowTitle;
            HeaderTextBlock.Text = headingText;
            GuideTextBlock.Text = guideContent;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
