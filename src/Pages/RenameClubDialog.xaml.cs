/*
 * Modal prompt for editing a name. The constructor preloads the current text, selected and
 * focused. Save closes with a true DialogResult only when the box holds non-whitespace text.
 * Cancel closes with false. Callers read the trimmed text through NewName once ShowDialog returns.
 */
using System.Windows;

namespace MiteRa.Pages
{
    public partial class RenameClubDialog : Window
    {
        /// <summary>
        /// Trims on every read, so "  Lions " comes back as "Lions"; validation in Save_Click
        /// checks the untrimmed text with IsNullOrWhiteSpace, which gives the same verdict.
        /// </summary>
        public string NewName => NameTextBox.Text.Trim();

        public RenameClubDialog(string currentName)
        {
            InitializeComponent();
            NameTextBox.Text = currentName;
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show(
                    "Please enter a name.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Assigning DialogResult on a window opened with ShowDialog closes it and becomes the
            // return value.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void NameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter and Escape go through the same handlers as the buttons, so the keyboard path
            // gets the same empty-name check.
            if (e.Key == System.Windows.Input.Key.Enter)
                Save_Click(sender, new RoutedEventArgs());
            else if (e.Key == System.Windows.Input.Key.Escape)
                Cancel_Click(sender, new RoutedEventArgs());
        }
    }
}
