/*
 * Lets the user pick players from a JSON roster to add to a tournament. The constructor loads the
 * roster once, drops anyone whose Id matches an already registered player, and sorts the rest by
 * name. The search box rebuilds the visible list from that cached roster. The checkbox handlers
 * keep a separate selection list that survives each rebuild. The Add button sets DialogResult to
 * true only when at least one player is chosen, and the caller then reads SelectedPlayers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MiteRa.Models;

namespace MiteRa
{
    public partial class SelectPlayersDialog : Window
    {
        /// <summary>
        /// The sorted roster without registered players; it stays empty when the roster file is
        /// missing, which leads to the "no players" view.
        /// </summary>
        private List<Player> _availablePlayers = new();
        /// <summary>
        /// Kept apart from the displayed items because filtering replaces ItemsSource, and checks
        /// would otherwise be lost on every search.
        /// </summary>
        private List<Player> _selectedPlayers = new();

        public List<Player> SelectedPlayers => _selectedPlayers;

        public SelectPlayersDialog(IEnumerable<Player> alreadyRegistered)
        {
            InitializeComponent();

            LoadAvailablePlayers(alreadyRegistered);
        }

        private void LoadAvailablePlayers(IEnumerable<Player> alreadyRegistered)
        {
            try
            {
                // Resolved against the application's base directory, so the result does not depend
                // on the current working directory.
                string playersPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "players.json");

                if (File.Exists(playersPath))
                {
                    string json = File.ReadAllText(playersPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A JSON literal null gives an empty list instead of a null reference.
                    var allPlayers = JsonSerializer.Deserialize<List<Player>>(json, options) ?? new List<Player>();

                    // Filter out already registered players
                    var registeredIds = alreadyRegistered.Select(p => p.Id).ToHashSet();
                    _availablePlayers = allPlayers
                        .Where(p => !registeredIds.Contains(p.Id))
                        .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // Reached both when the file does not exist and when every roster player is
                // already registered.
                if (_availablePlayers.Count == 0)
                {
                    PlayersList.Visibility = Visibility.Collapsed;
                    NoPlayersText.Visibility = Visibility.Visible;
                    AddSelectedButton.IsEnabled = false;
                    return;
                }

                // Populate the list
                PopulateList();
            }
            catch (Exception ex)
            {
                // Any load or parse failure is shown to the user rather than thrown, so
                // constructing the dialog still succeeds.
                MessageBox.Show($"Error loading players: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PopulateList(string searchTerm = "")
        {
            // Matches a substring of the name or faction, ignoring case, so "orc" matches a
            // faction of "Orcs"; blank or whitespace input shows the whole roster.
            var filteredPlayers = string.IsNullOrWhiteSpace(searchTerm)
                ? _availablePlayers
                : _availablePlayers.Where(p =>
                    p.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                    p.Faction.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();

            // Create list items with checkboxes
            var items = filteredPlayers.Select(p => new PlayerCheckItem(p, _selectedPlayers.Contains(p))).ToList();

            // Each item's check state comes from _selectedPlayers, so a player checked before a
            // search is still checked after it.
            PlayersList.ItemsSource = items;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PopulateList(SearchTextBox.Text);
        }

        private void PlayerCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Only a checkbox whose Tag holds a Player changes the selection; the count text below
            // is refreshed either way.
            if (sender is CheckBox checkbox && checkbox.Tag is Player player)
            {
                if (checkbox.IsChecked == true)
                {
                    // Guards against adding the same player twice if the checked event fires
                    // again.
                    if (!_selectedPlayers.Contains(player))
                        _selectedPlayers.Add(player);
                }
                else
                {
                    _selectedPlayers.Remove(player);
                }
            }

            // Update selected count
            SelectedCountText.Text = $"{_selectedPlayers.Count} player{(_selectedPlayers.Count != 1 ? "s" : "")} selected";
        }

        private void AddSelected_Click(object sender, RoutedEventArgs e)
        {
            // An empty selection keeps the dialog open, so a true DialogResult always comes with
            // at least one player.
            if (_selectedPlayers.Count == 0)
            {
                MessageBox.Show("Please select at least one player.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Helper class to represent a player with selection state
        /// </summary>
        private class PlayerCheckItem
        {
            public Player Player { get; set; }
            public string DisplayText { get; set; }
            public bool IsSelected { get; set; }

            public PlayerCheckItem(Player player, bool isSelected = false)
            {
                Player = player;
                DisplayText = $"{player.Name} ({player.Faction})";
                IsSelected = isSelected;
            }
        }
    }
}
