/*
 * Shows the club names held by ClubRepository in a grid and lets the user add, rename and delete
 * them. Each successful change goes through the repository first and then calls LoadClubs.
 * LoadClubs refills the bound collection from GetAll, so the grid shows what the repository
 * returns rather than local edits. It also switches between the grid and an empty-state element.
 * Each action catches its own errors and reports them in a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiteRa.Persistence;

namespace MiteRa.Pages
{
    /// <summary>
    /// Manages the list of clubs.
    /// </summary>
    public partial class ClubsPage : UserControl
    {
        private readonly ClubRepository _repo = new();
        /// <summary>
        /// Bound once as the grid's ItemsSource in the constructor, then cleared and refilled in
        /// place and never replaced, so the binding keeps working.
        /// </summary>
        private readonly ObservableCollection<string> _clubs = new();

        public ClubsPage()
        {
            InitializeComponent();
            ClubsDataGrid.ItemsSource = _clubs;
            LoadClubs();
        }

        private void LoadClubs()
        {
            try
            {
                _clubs.Clear();
                foreach (string c in _repo.GetAll())
                    _clubs.Add(c);
                // The empty-state toggle runs only after the whole list was filled without an
                // exception.
                UpdateEmptyState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error loading clubs: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateEmptyState()
        {
            // Exactly one of the two is visible: the empty-state element at zero clubs, the grid
            // for one or more.
            EmptyState.Visibility = _clubs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClubsDataGrid.Visibility = _clubs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddClub_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before both the check and the save, so "  Alpha " is stored as
            // "Alpha" and a name of only spaces is rejected.
            var name = NewClubTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter a club name.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NewClubTextBox.Focus();
                return;
            }

            try
            {
                _repo.Add(name);
                // The text box is cleared only after Add returns, so a name that was refused stays
                // in place for editing.
                NewClubTextBox.Clear();
                LoadClubs();
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException is shown with its own message under a
                // duplicate-club title; any other exception gets the generic error below.
                MessageBox.Show(ex.Message, "Duplicate Club",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding club: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewClubTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the button handler with a fresh RoutedEventArgs, so typing and clicking
            // share the same validation and error handling.
            if (e.Key == Key.Enter)
                AddClub_Click(sender, new RoutedEventArgs());
        }

        private void RenameClub_Click(object sender, RoutedEventArgs e)
        {
            // The club's current name is carried in the clicked button's Tag; a sender that is not
            // a Button with a string Tag is ignored.
            if (sender is not Button btn || btn.Tag is not string oldName) return;

            var dlg = new RenameClubDialog(oldName)
            {
                Owner = Window.GetWindow(this)
            };

            // Cancelling the dialog or leaving the new name blank returns without touching the
            // repository.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.NewName)) return;

            try
            {
                _repo.Rename(oldName, dlg.NewName);
                LoadClubs();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Duplicate Club",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error renaming club: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteClub_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string name) return;

            var result = MessageBox.Show(
                $"Delete club '{name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Anything but Yes, including closing the box, leaves the club in place.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                _repo.Delete(name);
                LoadClubs();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting club: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
