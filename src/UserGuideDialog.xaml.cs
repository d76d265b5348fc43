/*
 * Shows a read-only guide text in a window whose title and heading can be set by the caller or
 * left at their defaults.
 */
using System.Windows;

namespace MiteRa
{
    /// <summary>
    /// Interaction logic for UserGuideDialog.xaml
    /// </summary>
    public partial class UserGuideDialog : Window
    {
        /// <summary>
        /// Delegates to the three-argument constructor with the default title and heading.
        /// </summary>
        public UserGuideDialog(string guideContent)
            : this("User Guide", "QUAVADOR Tournament Manager User Guide", guideContent)
        {
        }

        public UserGuideDialog(string windowTitle, string headingText, string guideContent)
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
