/*
 * Runs a three-step wizard that collects tournament settings and a set of players, shows a review,
 * then builds a Tournament, saves it and opens it. The current step lives in _currentStep.
 * Next_Click validates and advances it, Back_Click steps it back, and UpdateUI redraws the step
 * indicator, progress bar, panels and buttons from it. Players are read from a JSON file into
 * _allPlayers, and _selectedPlayers holds the picks so they survive every search refresh of the
 * list. The review is rebuilt from the controls on each move to step 3, and CreateTournament reads
 * the same controls again when it makes the tournament.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiteRa.Models;
using MiteRa.Persistence;

namespace MiteRa.Pages
{
    /// <summary>
    /// Three-step wizard for creating a new Swiss tournament.
    /// Step 1 covers tournament settings, Step 2 covers player selection,
    /// and Step 3 shows a review before creating the tournament.
    /// </summary>
    public partial class CreateTournamentPage : UserControl
    {
        /// <summary>
        /// Holds 1, 2 or 3; only Next_Click and Back_Click change it, and UpdateUI runs after each
        /// change.
        /// </summary>
        private int _currentStep = 1;
        private List<Player> _allPlayers;
        /// <summary>
        /// Kept separately from the displayed rows, so filtering the list never loses a selection.
        /// </summary>
        private List<Player> _selectedPlayers;

        public CreateTournamentPage()
        {
            InitializeComponent();
            _allPlayers = new List<Player>();
            _selectedPlayers = new List<Player>();

            // Set default date to today
            TournamentDatePicker.SelectedDate = DateTime.Now;

            LoadPlayers();
        }

        private void LoadPlayers()
        {
            try
            {
                // The file is looked up in a Data folder beside the executable; if it is missing,
                // _allPlayers stays empty and the list shows no players, with no error.
                string playersPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "players.json");

                if (File.Exists(playersPath))
                {
                    var json = File.ReadAllText(playersPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // Property names match case-insensitively, and a file whose content is JSON
                    // null yields an empty list instead of null.
                    _allPlayers = JsonSerializer.Deserialize<List<Player>>(json, options) ?? new List<Player>();
                    // Sorted once here by name, ignoring case; Where keeps that order, so every
                    // filtered view stays alphabetical.
                    _allPlayers = _allPlayers.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
                }

                PopulatePlayersList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading players: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A blank or whitespace term shows every player; otherwise a player matches when the term
        /// occurs in name, faction or club, ignoring case, so "ab" matches a club called "Crab
        /// Club".
        /// </summary>
        private void PopulatePlayersList(string searchTerm = "")
        {
            // Project into a wrapper that carries both the player and its selection state,
            // and bind CheckBox.IsChecked to that.
            var filteredPlayers = string.IsNullOrWhiteSpace(searchTerm)
                ? _allPlayers
                : _allPlayers.Where(p =>
                    p.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                    p.Faction.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                    p.Club.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                ).ToList();

            // Fresh wrapper objects are built on each call, and their checked state is taken from
            // _selectedPlayers. This depends on Player equality recognising the same instances
            // that were loaded into _allPlayers.
            PlayersList.ItemsSource = filteredPlayers
                .Select(p => new PlayerCheckItem(p, _selectedPlayers.Contains(p)))
                .ToList();
        }

        /// <summary>
        /// A flat display row for one player; its strings are computed once in the constructor and
        /// do not follow later changes to the Player.
        /// </summary>
        private class PlayerCheckItem
        {
            public Player Player { get; set; }
            public string PlayerName { get; set; }
            public string Ranking { get; set; }
            public string Club { get; set; }
            public string Faction { get; set; }
            public bool IsSelected { get; set; }

            public PlayerCheckItem(Player player, bool isSelected = false)
            {
                Player = player;
                PlayerName = player.Name;
                // A missing ranking, club or faction is shown as "-", so a player with no ELO and
                // a blank club shows "-" in both columns.
                Ranking = player.EloRanking.HasValue ? player.EloRanking.Value.ToString() : "-";
                Club = string.IsNullOrWhiteSpace(player.Club) ? "-" : player.Club;
                Faction = string.IsNullOrWhiteSpace(player.Faction) ? "-" : player.Faction;
                IsSelected = isSelected;
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rebuilds the list from the full sorted set on every change of the search text.
            PopulatePlayersList(SearchTextBox.Text);
        }

        private void PlayerCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Tag is Player player)
            {
                if (checkBox.IsChecked == true)
                {
                    // The Contains check stops the same player being added twice if the checked
                    // event fires again for that row.
                    if (!_selectedPlayers.Contains(player))
                        _selectedPlayers.Add(player);
                }
                else
                {
                    _selectedPlayers.Remove(player);
                }
            }

            // Runs for any sender, so the count refreshes even when the guard above does not
            // match; one pick reads "1 player selected", and any other count, zero included, uses
            // "players".
            SelectedCountText.Text = $"{_selectedPlayers.Count} player{(_selectedPlayers.Count != 1 ? "s" : "")} selected";
        }

        private void UpdateSelectedPlayersCount()
        {
            SelectedCountText.Text = $"{_selectedPlayers.Count} player{(_selectedPlayers.Count != 1 ? "s" : "")} selected";
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 1)
            {
                // Validate step 1
                if (string.IsNullOrWhiteSpace(TournamentNameTextBox.Text))
                {
                    MessageBox.Show("Please enter a tournament name.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!TournamentDatePicker.SelectedDate.HasValue)
                {
                    MessageBox.Show("Please select a tournament date.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _currentStep = 2;
                UpdateUI();
            }
            else if (_currentStep == 2)
            {
                // Step 2 moves on with any selection, including none. The review is built before
                // UpdateUI reveals the step 3 panel.
                _currentStep = 3;
                PopulateReview();
                UpdateUI();
            }
            else if (_currentStep == 3)
            {
                // At step 3 Next acts as the create button, and _currentStep stays at 3.
                CreateTournament();
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Going back keeps all entered values, and the review is rebuilt on the next move to
            // step 3, so edits made after going back appear in it.
            if (_currentStep > 1)
            {
                _currentStep--;
                UpdateUI();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to cancel? All entered data will be lost.",
                "Confirm Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Navigation happens only when the page is hosted in a MainWindow; otherwise
                // confirming leaves this page shown.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                if (mainWindow != null)
                {
                    var dashboardPage = new DashboardPage();
                    mainWindow.MainContent.Content = dashboardPage;
                    mainWindow.ContentHeaderText.Text = "Welcome";
                }
            }
        }

        private void UpdateUI()
        {
            StepIndicator.Text = $"Step {_currentStep} of 3: " +
                (_currentStep == 1 ? "Tournament Details" :
                 _currentStep == 2 ? "Select Players" :
                 "Review");

            // The progress bar value is the step number itself, 1 to 3.
            ProgressBar.Value = _currentStep;

            Step1Panel.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            BackButton.Visibility = _currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Content = _currentStep == 3 ? "Create Tournament" : "Next →";
        }

        private void PopulateReview()
        {
            ReviewPanel.Children.Clear();

            // The round count is the combo position plus one, so the first entry means 1 round and
            // the fifth entry (index 4) means 5.
            int rounds = RoundsComboBox.SelectedIndex + 1;

            AddReviewItem("Tournament Name:", TournamentNameTextBox.Text);
            AddReviewItem("Date:", TournamentDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
            AddReviewItem("Number of Rounds:", rounds.ToString());

            // First round pairing method
            string firstRoundMethod = FirstRoundEloRadio.IsChecked == true ? "ELO Rank" : "Random";
            if (ClubAvoidanceCheckBox.IsChecked == true)
                firstRoundMethod += " (with club avoidance)";
            AddReviewItem("First Round Pairing:", firstRoundMethod);

            // Rounds 2+ pairing criteria
            string pairingBy = PairingByVPRadio.IsChecked == true ? "Victory Points" :
                               PairingByMPRadio.IsChecked == true ? "Massacre Points" :
                               "Wins (Tournament Points: 3/1/0)";
            // When neither the VP nor the MP radio is checked, pairing falls back to Wins, while
            // the winner rule below falls back to Victory Points; CreateTournament uses the same
            // fallbacks.
            AddReviewItem("Pairing for Rounds 2+:", pairingBy);

            // Winner decided by
            string winnerBy = WinnerByWinsRadio.IsChecked == true ? "Wins (Tournament Points: 3/1/0)" :
                              WinnerByMPRadio.IsChecked == true ? "Massacre Points" : "Victory Points";
            AddReviewItem("Winner Decided By:", winnerBy);

            AddReviewItem("Players:", $"{_selectedPlayers.Count} selected");

            // Names are joined in the order they were checked, not in the list's alphabetical
            // order.
            var playersText = new TextBlock
            {
                Text = string.Join(", ", _selectedPlayers.Select(p => p.Name)),
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 15)
            };
            ReviewPanel.Children.Add(playersText);
        }

        /// <summary>
        /// Appends one label and value block to ReviewPanel; PopulateReview clears the panel first,
        /// so repeated visits to step 3 do not duplicate blocks.
        /// </summary>
        private void AddReviewItem(string label, string value)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 15) };

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(52, 73, 94)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80))
            };

            panel.Children.Add(labelText);
            panel.Children.Add(valueText);
            ReviewPanel.Children.Add(panel);
        }

        private async void CreateTournament()
        {
            // Disabled while the tournament is saved, so a second click can't create it twice.
            NextButton.IsEnabled = false;
            try
            {
                string name = TournamentNameTextBox.Text.Trim();
                DateTime date = TournamentDatePicker.SelectedDate ?? DateTime.Now;
                // Derived exactly as in PopulateReview, so the created tournament matches what the
                // review displayed.
                int rounds = RoundsComboBox.SelectedIndex + 1;
                FirstRoundPairingMethod firstRound = FirstRoundEloRadio.IsChecked == true
                    ? FirstRoundPairingMethod.EloRank
                    : FirstRoundPairingMethod.Random;
                bool clubAvoidance = ClubAvoidanceCheckBox.IsChecked == true;
                SwissPairingCriteria pairingCriteria = PairingByVPRadio.IsChecked == true ? SwissPairingCriteria.VictoryPoints :
                                                        PairingByMPRadio.IsChecked == true ? SwissPairingCriteria.MassacrePoints :
                                                        SwissPairingCriteria.Wins;
                WinCondition winCondition = WinnerByWinsRadio.IsChecked == true ? WinCondition.Wins :
                                            WinnerByMPRadio.IsChecked == true ? WinCondition.MassacrePoints :
                                            WinCondition.VictoryPoints;

                var tournament = new Tournament(name, date, rounds, pairingCriteria, 100, firstRound, clubAvoidance, winCondition);

                // Players are registered after construction, one at a time, in the order they were
                // selected.
                foreach (var player in _selectedPlayers)
                {
                    tournament.RegisterPlayer(player);
                }

                var persistenceService = new TournamentPersistenceService();
                // The save is awaited, and the path it returns is handed to ActiveTournamentPage
                // below together with the tournament.
                var filePath = await persistenceService.SaveTournamentAsync(tournament);

                // These labels restate the chosen settings in shorter form and are used only in
                // the success message.
                string firstRoundLabel = firstRound == FirstRoundPairingMethod.EloRank ? "ELO Rank" : "Random";
                if (clubAvoidance) firstRoundLabel += " + club avoidance";
                string pairingLabel = pairingCriteria switch
                {
                    SwissPairingCriteria.VictoryPoints => "Victory Points",
                    SwissPairingCriteria.MassacrePoints => "Massacre Points",
                    _ => "Wins (Tournament Points)"
                };
                string winnerLabel = winCondition switch
                {
                    WinCondition.Wins => "Wins (Tournament Points)",
                    WinCondition.MassacrePoints => "Massacre Points",
                    _ => "Victory Points"
                };

                MessageBox.Show(
                    $"Tournament '{name}' created successfully!\n\n" +
                    $"Players: {_selectedPlayers.Count}\n" +
                    $"Rounds: {rounds}\n" +
                    $"First Round: {firstRoundLabel}\n" +
                    $"Rounds 2+: {pairingLabel}\n" +
                    $"Winner By: {winnerLabel}\n\n" +
                    $"The tournament is ready to start!",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                var mainWindow = Window.GetWindow(this) as MainWindow;
                if (mainWindow != null)
                {
                    // The tournament is already saved at this point; if the page is not hosted in
                    // a MainWindow, no navigation happens and the wizard stays shown.
                    var activeTournamentPage = new ActiveTournamentPage(tournament, filePath);
                    mainWindow.MainContent.Content = activeTournamentPage;
                    mainWindow.ContentHeaderText.Text = tournament.Name;
                }
            }
            catch (Exception ex)
            {
                // A failure while building, registering or saving ends up here, and the page stays
                // on step 3 with its values intact.
                MessageBox.Show($"Error creating tournament:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled whether the save succeeded or failed, even after the
                // page has been replaced in the main window.
                NextButton.IsEnabled = true;
            }
        }
    }
}
