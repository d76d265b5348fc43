/*
 * Lets the user pick players to add. All players are read from players.json in the Data folder,
 * those whose Id appears in alreadyRegistered are dropped, and the rest are sorted by name
 * ignoring case. The list is rebuilt on every search keystroke, while checked players are kept in
 * _selectedPlayers, which SelectedPlayers exposes once the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MiteRa.Models;
using System.Text.Json;
using System.Windows.Controls;

namespace MiteRa
{
    public partial class SelectPlayersDialog : Window
    {
        private List<Player> _availablePlayers = new List<Player>();
        /// <summary>
        /// Survives search filtering: PopulateList rebuilds the rows from the same Player objects
        /// and marks each one found here as selected.
        /// </summary>
        private List<Player> _selectedPlayers = new List<Player>();

        public List<Player> SelectedPlayers => _selectedPlayers;

        public SelectPlayersDialog(IEnumerable<Player> alreadyRegistered)
        {
            InitializeComponent();
            LoadAvailablePlayers(alreadyRegistered);
        }

        /// <summary>
        /// With no players.json the available list stays empty, so the empty-state text is shown
        /// and Add is disabled. A JSON null deserializes to an empty list. Any exception, such as
        /// malformed JSON, shows an error and skips both the empty-state and the populate steps.
        /// </summary>
        private void LoadAvailablePlayers(IEnumerable<Player> alreadyRegistered)
        {
            try
            {
                string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                string playersFile = Path.Combine(dataFolder, "players.json");

                if (File.Exists(playersFile))
                {
                    string json = File.ReadAllText(playersFile);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var allPlayers = JsonSerializer.Deserialize<List<Player>>(json, options) ?? new List<Player>();

                    // Filter out players already registered
                    var registeredIds = alreadyRegistered.Select(p => p.Id).ToHashSet();
                    // Players are excluded by Id through a HashSet, so a player counts as
                    // registered even when the object passed in is a different instance.
                    _availablePlayers = allPlayers
                        .Where(p => !registeredIds.Contains(p.Id))
                        .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (_availablePlayers.Count == 0)
                {
                    PlayersList.Visibility = Visibility.Collapsed;
                    NoPlayersText.Visibility = Visibility.Visible;
                    AddSelectedButton.IsEnabled = false;
                }
                else
                {
                    PopulateList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading players: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PopulateList(string searchTerm = "")
        {
            // A blank or whitespace-only term shows everyone; otherwise a player stays if the term
            // appears anywhere in Name or Faction, ignoring case.
            var filtered = string.IsNullOrWhiteSpace(searchTerm)
                ? _availablePlayers
                : _availablePlayers.Where(p => p.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                                                p.Faction.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();

            PlayersList.ItemsSource = filtered.Select(p => new PlayerCheckItem(p, _selectedPlayers.Contains(p))).ToList();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PopulateList(SearchTextBox.Text);
        }

        /// <summary>
        /// Handles both checking and unchecking: the Player is taken from the CheckBox Tag, added
        /// once or removed, and the count text is rebuilt, so 1 gives "1 player selected" while 0
        /// or 2 get the plural.
        /// </summary>
        private void PlayerCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkbox && checkbox.Tag is Player player)
            {
                if (checkbox.IsChecked == true)
                {
                    if (!_selectedPlayers.Contains(player)) _selectedPlayers.Add(player);
                }
                else
                {
                    _selectedPlayers.Remove(player);
                }
            }
            SelectedCountText.Text = $"{_selectedPlayers.Count} player{(_selectedPlayers.Count != 1 ? "s" : "")} selected";
        }

        private void AddSelected_Click(object sender, RoutedEventArgs e)
        {
            // Closing with DialogResult true requires at least one checked player; Cancel always
            // sets false.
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
        /// Row model for the list: DisplayText reads "Name (Faction)", and IsSelected restores a
        /// checkbox state after a search rebuilds the rows.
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
