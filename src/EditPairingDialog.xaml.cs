/*
 * Lets the user change who plays at one table: either player can be replaced, or the pairing can
 * be turned into a bye. The constructor keeps the original players and the bye constraints passed
 * by the caller, and LoadDialog fills both combo boxes. Every selection change reruns
 * ValidateSelection, which enables Save only when the choice breaks no rule. Save_Click writes the
 * choice straight into the Pairing object it was given and resets its result when the players
 * changed, so the caller sees the outcome through that same object and through WasModified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MiteRa.Models;

namespace MiteRa
{
    public partial class EditPairingDialog : Window
    {
        /// <summary>
        /// This is the caller's own object; Save edits it in place and Cancel leaves it untouched.
        /// </summary>
        private Pairing _pairing;
        private List<Player> _availablePlayers;
        /// <summary>
        /// Captured before any edit so that Save_Click can compare the new players against the
        /// originals by Id.
        /// </summary>
        private Player? _originalPlayer1;
        private Player? _originalPlayer2;
        // Players who already had a bye in an earlier round — cannot receive another.
        private readonly ISet<Guid> _playersWithByeElsewhere;
        // The round's top-ranked player — can never have the bye.
        private readonly Guid? _topRankedPlayerId;

        /// <summary>True if either player was modified.</summary>
        public bool WasModified { get; private set; }

        public EditPairingDialog(Pairing pairing, List<Player> allPlayers,
            ISet<Guid>? playersWithByeElsewhere = null, Guid? topRankedPlayerId = null)
        {
            InitializeComponent();
            _pairing = pairing;
            _availablePlayers = allPlayers;
            _originalPlayer1 = _pairing.Player1;
            _originalPlayer2 = _pairing.Player2;  // May be null for BYE
            // A null argument becomes an empty set, so the Contains checks need no null test.
            _playersWithByeElsewhere = playersWithByeElsewhere ?? new HashSet<Guid>();
            _topRankedPlayerId = topRankedPlayerId;
            
            LoadDialog();
        }

        private void LoadDialog()
        {
            TableNumberText.Text = $"Table {_pairing.TableNumber}";
            
            // Show current pairing
            var p1Name = _pairing.Player1?.Name ?? "Unknown";
            // IsBye alone decides the BYE label, whatever Player2 holds.
            var p2Name = _pairing.IsBye ? "BYE" : (_pairing.Player2?.Name ?? "Unknown");
            CurrentPairingText.Text = $"{p1Name} vs {p2Name}";
            
            // Populate Player 1 dropdown
            Player1ComboBox.ItemsSource = _availablePlayers;
            Player1ComboBox.DisplayMemberPath = "Name";
            // Selection is by reference, so Player 1 is preselected only when the pairing holds
            // the same instance that appears in allPlayers.
            Player1ComboBox.SelectedItem = _pairing.Player1;
            
            // Populate Player 2 dropdown with "BYE" option
            var player2Options = new List<PlayerOption>
            {
                new PlayerOption { DisplayName = "BYE", Player = null }
            };
            player2Options.AddRange(_availablePlayers.Select(p => new PlayerOption 
            { 
                DisplayName = p.Name, 
                Player = p 
            }));
            
            Player2ComboBox.ItemsSource = player2Options;
            Player2ComboBox.DisplayMemberPath = "DisplayName";
            
            // Select current Player 2 (or BYE if null)
            if (_pairing.IsBye)
            {
                Player2ComboBox.SelectedIndex = 0; // BYE option
            }
            else
            {
                // Unlike Player 1, this match is by Id, so an equal player held as a different
                // instance is still found.
                Player2ComboBox.SelectedItem = player2Options.FirstOrDefault(po => 
                    (po.Player?.Id == _pairing.Player2?.Id) || 
                    (po.Player == null && _pairing.Player2 == null));
            }
        }

        /// <summary>
        /// Runs on every selection change, so the enabled state of Save follows the current choice.
        /// </summary>
        private void Player_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ValidateSelection();
        }

        private void ValidateSelection()
        {
            var player1 = Player1ComboBox.SelectedItem as Player;
            var player2Option = Player2ComboBox.SelectedItem as PlayerOption;
            var player2 = player2Option?.Player;

            // Check 1: Cannot pair player against themselves
            if (player1 != null && player2 != null && player1.Id == player2.Id)
            {
                WarningText.Text = "⚠️ Cannot pair a player against themselves!";
                WarningBorder.Visibility = Visibility.Visible;
                SaveButton.IsEnabled = false;
                return;
            }

            // Check 2: Player 1 must be selected
            if (player1 == null)
            {
                WarningText.Text = "⚠️ Player 1 must be selected!";
                WarningBorder.Visibility = Visibility.Visible;
                SaveButton.IsEnabled = false;
                return;
            }

            // BYE-rule guards for this new bye assignment:
            //  1 the top-ranked player can never have the bye
            //  2 no player may have more than one bye
            if (player2 == null)
            {
                if (_playersWithByeElsewhere.Contains(player1.Id))
                {
                    WarningText.Text = $"⚠️ {player1.Name} already had a bye — no player may have more than one bye!";
                    WarningBorder.Visibility = Visibility.Visible;
                    SaveButton.IsEnabled = false;
                    return;
                }

                if (_topRankedPlayerId.HasValue && player1.Id == _topRankedPlayerId.Value)
                {
                    WarningText.Text = $"⚠️ {player1.Name} is the top-ranked player — the top player may never have the bye!";
                    WarningBorder.Visibility = Visibility.Visible;
                    SaveButton.IsEnabled = false;
                    return;
                }
            }

            // Validation passed
            WarningBorder.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var player1 = Player1ComboBox.SelectedItem as Player;
            var player2Option = Player2ComboBox.SelectedItem as PlayerOption;
            var player2 = player2Option?.Player;

            // Final validation
            if (player1 == null)
            {
                MessageBox.Show("Please select Player 1.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Apply changes
            _pairing.Player1 = player1;
            _pairing.Player2 = player2;  // null = BYE
            // IsBye follows directly from whether a real Player 2 was chosen.
            _pairing.IsBye = (player2 == null);

            // If this is now a BYE, set result and victory points
            if (_pairing.IsBye)
            {
                _pairing.Result = PairingResult.Player1Win;
                _pairing.Player1VictoryPoints = 10;
                _pairing.Player2VictoryPoints = 10;
                _pairing.Player1MassacrePoints = 0;
                _pairing.Player2MassacrePoints = 0;
                _pairing.Player1ConquestPoints = 0;
                _pairing.Player2ConquestPoints = 0;
                _pairing.UsesConquestPoints = false;
            }
            // If the players changed, including a BYE becoming a real pairing, set to Pending
            else if (_originalPlayer1?.Id != player1.Id || _originalPlayer2?.Id != player2?.Id)
            {
                _pairing.Result = PairingResult.Pending;
                _pairing.Player1VictoryPoints = 0;
                _pairing.Player2VictoryPoints = 0;
                _pairing.Player1MassacrePoints = 0;
                _pairing.Player2MassacrePoints = 0;
                _pairing.Player1ConquestPoints = 0;
                _pairing.Player2ConquestPoints = 0;
                _pairing.UsesConquestPoints = false;
            }

            // Swapping sides counts as a change: A vs B becoming B vs A differs on both Ids, so
            // WasModified is true and the result was reset above.
            WasModified = (_originalPlayer1?.Id != player1.Id) || 
                         (_originalPlayer2?.Id != player2?.Id);

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written to _pairing, so cancelling discards every selection made in the
            // dialog.
            WasModified = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the Player 2 combo hold a BYE entry with a null Player alongside real players.
        /// </summary>
        private class PlayerOption
        {
            public Player? Player { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }
    }
}
