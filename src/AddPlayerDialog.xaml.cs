/*
 * One dialog both adds a player and edits an existing one, depending on which constructor runs.
 * Both constructors read the whole player list from Data/players.json under the application folder
 * and fill the faction and club combo boxes from their repositories. Save_Click validates the
 * form, then changes or appends a player in that in-memory list and rewrites the whole file from
 * it. The caller reads DialogResult and SavedPlayer after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MiteRa.Models;
using MiteRa.Persistence;

namespace MiteRa
{
    /// <summary>Dialog for adding a new player with faction and ELO support.</summary>
    public partial class AddPlayerDialog : Window
    {
        /// <summary>
        /// Set only by the edit constructor; at save time only its Id is used, to find the matching
        /// entry in _allPlayers.
        /// </summary>
        private Player? _existingPlayer;
        /// <summary>
        /// Save_Click takes the edit branch only when this is true and _existingPlayer is set.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Whole player list loaded at construction; Save mutates or appends to it and rewrites the
        /// file from it, so changes made elsewhere after the dialog opened are overwritten. Null
        /// when the file could not be read, and then Save refuses to write.
        /// </summary>
        private List<Player>? _allPlayers;

        /// <summary>
        /// The player that Save wrote, new or edited; null until a save succeeds.
        /// </summary>
        public Player? SavedPlayer { get; private set; }

        public AddPlayerDialog()
        {
            InitializeComponent();
            _existingPlayer = null;
            _isEditMode = false;
            _allPlayers = LoadPlayers();

            HeaderText.Text = "Add Player";
            LoadFactions(null);
            LoadClubs(null);
        }

        public AddPlayerDialog(Player player)
        {
            InitializeComponent();
            _existingPlayer = player;
            _isEditMode = true;
            _allPlayers = LoadPlayers();

            HeaderText.Text = "Edit Player";
            Title = "Edit Player";
            
            NameTextBox.Text = player.Name;
            ContactDetailsTextBox.Text = player.ContactDetails;
            // The faction is restored as text rather than as an item, so the stored string is
            // shown whether or not the repository lists it.
            LoadFactions(player.Faction);
            EloRankingTextBox.Text = player.EloRanking?.ToString() ?? string.Empty;
            LoadClubs(player.Club);
        }

        /// <summary>
        /// Items are filled first and Text is set afterwards so it applies against the full list.
        /// If the repository throws, the items are left as they were and only the text is set, so
        /// the player's stored faction still appears.
        /// </summary>
        private void LoadFactions(string? selectedFaction)
        {
            try
            {
                var factionRepo = new FactionRepository();
                var factions = factionRepo.GetAll();
                
                FactionComboBox.Items.Clear();
                foreach (var f in factions)
                    FactionComboBox.Items.Add(f);
                
                FactionComboBox.Text = selectedFaction ?? string.Empty;
            }
            catch
            {
                FactionComboBox.Text = selectedFaction ?? string.Empty;
            }
        }

        /// <summary>
        /// Works the same way as LoadFactions, using ClubRepository.
        /// </summary>
        private void LoadClubs(string? selectedClub)
        {
            try
            {
                var clubRepo = new ClubRepository();
                var clubs = clubRepo.GetAll();

                ClubComboBox.Items.Clear();
                foreach (var c in clubs)
                    ClubComboBox.Items.Add(c);

                ClubComboBox.Text = selectedClub ?? string.Empty;
            }
            catch
            {
                ClubComboBox.Text = selectedClub ?? string.Empty;
            }
        }

        /// <summary>
        /// A missing file yields an empty list; an unreadable or malformed one yields null, so a
        /// later save cannot replace it with only the new player.
        /// </summary>
        private List<Player>? LoadPlayers()
        {
            try
            {
                // The path is built from the application's base directory, not the current working
                // directory.
                var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "players.json");
                if (System.IO.File.Exists(filePath))
                {
                    var json = System.IO.File.ReadAllText(filePath);
                    var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var players = System.Text.Json.JsonSerializer.Deserialize<List<Player>>(json, options);
                    // A file holding the JSON literal null deserializes to null and is treated as
                    // an empty list.
                    return players ?? new List<Player>();
                }
                return new List<Player>();
            }
            catch
            {
                // Read errors and malformed JSON both end here.
                return null;
            }
        }

        private void SavePlayers()
        {
            try
            {
                var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "players.json");
                // CreateDirectory does nothing when the folder exists; it is needed for the first
                // save when Data is absent.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"));
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                var json = System.Text.Json.JsonSerializer.Serialize(_allPlayers, options);
                System.IO.File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                // Save_Click shows this as "Error: Failed to save players: " followed by the
                // original message.
                throw new Exception($"Failed to save players: {ex.Message}");
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Every field is trimmed, so " Ann " is saved as "Ann" and a whitespace-only faction
            // or club becomes an empty string.
            var name = NameTextBox.Text.Trim();
            var contactDetails = ContactDetailsTextBox.Text.Trim();
            var faction = FactionComboBox.Text.Trim();
            var club = ClubComboBox.Text.Trim();
            var eloText = EloRankingTextBox.Text.Trim();

            // Validate ELO if provided
            int? eloRanking = null;
            // An empty ELO box leaves the ranking null; "1500" gives 1500, while "-5" or "15.5" is
            // rejected and "0" is accepted.
            if (!string.IsNullOrEmpty(eloText))
            {
                if (!int.TryParse(eloText, out int parsedElo) || parsedElo < 0)
                {
                    MessageBox.Show("ELO Ranking must be a positive whole number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    EloRankingTextBox.Focus();
                    return;
                }
                eloRanking = parsedElo;
            }

            // The ELO check runs first, so when both fields are invalid the ELO message is the one
            // shown.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter a player name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }

            try
            {
                // The throw lands in the catch below, which shows the message and leaves the
                // dialog open.
                if (_allPlayers == null)
                    throw new InvalidOperationException("The player list could not be read, so nothing was saved.");

                if (_isEditMode && _existingPlayer != null)
                {
                    // The entries in _allPlayers are new objects deserialized from the file, so
                    // the match is by Id; the caller's Player object is not changed, and
                    // SavedPlayer returns the updated entry.
                    var player = _allPlayers.FirstOrDefault(p => p.Id == _existingPlayer.Id);
                    if (player != null)
                    {
                        player.Name = name;
                        player.ContactDetails = contactDetails;
                        player.Faction = faction;
                        player.EloRanking = eloRanking;
                        player.Club = club;

                        // If this throws, the edited fields stay in the in-memory entry and the
                        // dialog stays open, so a retried Save writes the same values again.
                        SavePlayers();
                        SavedPlayer = player;
                        MessageBox.Show($"Player '{name}' updated!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        // No entry with that Id exists in the list read at construction; the
                        // dialog stays open.
                        MessageBox.Show("Player not found in database.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    var player = new Player(name, contactDetails, faction)
                    {
                        EloRanking = eloRanking,
                        Club = club
                    };
                    _allPlayers.Add(player);
                    // Added to the list before saving; if the save throws, the player is taken out
                    // again so a retried Save adds it once.
                    try
                    {
                        SavePlayers();
                    }
                    catch
                    {
                        _allPlayers.Remove(player);
                        throw;
                    }
                    SavedPlayer = player;

                    MessageBox.Show($"Player '{name}' added!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Every failure path ends here with the dialog still open and DialogResult unset.
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
