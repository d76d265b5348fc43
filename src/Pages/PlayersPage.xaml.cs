/*
 * Shows the stored players in a grid and lets the user add, edit, delete and import them from CSV.
 * Every change ends in LoadPlayersAsync, which re-reads the repository from file and rebuilds the
 * bound collection, so the grid shows the file's contents rather than edits held only in memory.
 * Handlers that write through the repository reload it first, so each change is applied to the
 * current file. Load and write errors are caught and shown in message boxes and are never rethrown
 * to WPF.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MiteRa.Models;
using MiteRa.Persistence;

namespace MiteRa.Pages
{
    /// <summary>
    /// Manages the player list in Data/players.json.
    /// </summary>
    public partial class PlayersPage : UserControl
    {
        /// <summary>
        /// One repository instance for the page's lifetime; ReloadAsync refreshes its in-memory
        /// copy from the file.
        /// </summary>
        private readonly PlayerRepository _repo = new();
        /// <summary>
        /// Bound once as the grid's ItemsSource and then cleared and refilled in place, so the
        /// binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<Player> _players = new();

        public PlayersPage()
        {
            InitializeComponent();
            PlayersDataGrid.ItemsSource = _players;
            // Started without awaiting; LoadPlayersAsync catches its own exceptions, so a failed
            // first load shows a message instead of going unobserved.
            _ = LoadPlayersAsync();
        }

        /// <summary>
        /// AddPlayerDialog writes players.json itself, so the repository is read back from the
        /// file before the list is shown.
        /// </summary>
        private async Task LoadPlayersAsync()
        {
            try
            {
                await _repo.ReloadAsync();
                // Cleared only after the reload has succeeded, so a failed reload leaves the
                // previous list on screen.
                _players.Clear();
                // Sorted ignoring case, so "anna" and "Anna" sit together ahead of "Bjorn".
                foreach (var player in (await _repo.GetAllPlayersAsync()).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    _players.Add(player);
                UpdateEmptyState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error loading players: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateEmptyState()
        {
            // Exactly one of the empty notice and the grid is visible at any time.
            EmptyState.Visibility = _players.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PlayersDataGrid.Visibility = _players.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Declared async void because it is an event handler; the reload it awaits handles its own
        /// errors.
        /// </summary>
        private async void AddPlayer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AddPlayerDialog
            {
                Owner = Window.GetWindow(this)
            };

            // Only an accepted dialog (true) triggers a reload; false or null from cancel or close
            // leaves the list unchanged.
            if (dlg.ShowDialog() == true)
                await LoadPlayersAsync();
        }

        private async void EditPlayer_Click(object sender, RoutedEventArgs e)
        {
            // The row button carries its Player in Tag; any other sender or tag is ignored.
            if (sender is not Button btn || btn.Tag is not Player player) return;

            var dlg = new AddPlayerDialog(player)
            {
                Owner = Window.GetWindow(this)
            };

            if (dlg.ShowDialog() == true)
                await LoadPlayersAsync();
        }

        private async void DeletePlayer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not Player player) return;

            var result = MessageBox.Show(
                $"Delete player '{player.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Reloaded first so the delete acts on the current file; LoadPlayersAsync then
                // reloads again to redraw the list.
                await _repo.ReloadAsync();
                await _repo.DeletePlayerAsync(player.Id);
                await LoadPlayersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting player: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ImportCsv_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Players",
                Filter = "CSV Files (*.csv)|*.csv"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                await _repo.ReloadAsync();
                // The import reports counts and per-line messages instead of throwing for bad
                // rows; only other failures reach the catch below.
                var (added, skipped, errors) = await _repo.ImportPlayersFromCsvAsync(dialog.FileName);
                await LoadPlayersAsync();

                var message = $"{added} player(s) added, {skipped} skipped.";
                if (errors.Count > 0)
                    message += "\n\n" + string.Join("\n", errors);

                // The icon becomes Warning whenever any line error was reported, even if some
                // players were added.
                MessageBox.Show(message, "Import Complete", MessageBoxButton.OK,
                    errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error importing players: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
