/*
 * Lets a user record or edit the outcome of one Pairing: winner or draw, Massacre Points, optional
 * Conquest Points and Warlord kills. A live victory-point preview is kept in step with the inputs.
 * The constructor fills the controls from the pairing and locks them for a bye. Each change to a
 * winner radio, a points box or the Conquest Points toggle reruns CalculateVictoryPoints, which
 * redraws the preview and enables Save only when the input is complete and valid. Save_Click
 * validates again and writes to the pairing; nothing is written on cancel, so the caller should
 * act on DialogResult.
 */
using MiteRa.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiteRa;

public partial class EnterResultDialog : Window
{
    private Pairing _pairing;

    public EnterResultDialog(Pairing pairing)
    {
        InitializeComponent();
        // The pairing is stored before any control is changed, so any handler raised by the
        // assignments below already sees it.
        _pairing = pairing;

        // Set player names
        Player1NameText.Text = _pairing.Player1?.Name ?? "Unknown";
        // For a bye, the second name always shows BYE, whatever Player2 holds.
        Player2NameText.Text = _pairing.IsBye ? "BYE" : _pairing.Player2?.Name ?? "Unknown";

        // Set player names for VP preview
        P1VPPlayerName.Text = _pairing.Player1?.Name ?? "Unknown";
        P2VPPlayerName.Text = _pairing.IsBye ? "BYE" : _pairing.Player2?.Name ?? "Unknown";

        // Set player names for Conquest Points
        Player1CPNameText.Text = _pairing.Player1?.Name ?? "Unknown";
        Player2CPNameText.Text = _pairing.IsBye ? "BYE" : _pairing.Player2?.Name ?? "Unknown";

        // Set Warlord kill checkbox labels
        Player1WarlordKillLabel.Text = $"{_pairing.Player1?.Name ?? "Player 1"}'s Warlord Killed (by {_pairing.Player2?.Name ?? "Player 2"})";
        Player2WarlordKillLabel.Text = $"{_pairing.Player2?.Name ?? "Player 2"}'s Warlord Killed (by {_pairing.Player1?.Name ?? "Player 1"})";

        // Pre-fill if already has results
        if (_pairing.Result != PairingResult.Pending)
        {
            // Previous results are loaded only when the pairing is no longer Pending, so a new
            // pairing opens with empty boxes and no radio selected.
            Player1MPBox.Text = _pairing.Player1MassacrePoints.ToString();
            Player2MPBox.Text = _pairing.Player2MassacrePoints.ToString();

            if (_pairing.UsesConquestPoints)
            {
                Player1CPBox.Text = _pairing.Player1ConquestPoints.ToString();
                Player2CPBox.Text = _pairing.Player2ConquestPoints.ToString();
                UseConquestPointsCheckBox.IsChecked = true;
            }

            Player1WarlordKilledCheckbox.IsChecked = _pairing.Player1WarlordKilled;
            Player2WarlordKilledCheckbox.IsChecked = _pairing.Player2WarlordKilled;

            // Any recorded result other than the two wins, such as Draw, selects the Draw radio.
            if (_pairing.Result == PairingResult.Player1Win)
                Player1WinRadio.IsChecked = true;
            else if (_pairing.Result == PairingResult.Player2Win)
                Player2WinRadio.IsChecked = true;
            else
                DrawRadio.IsChecked = true;
        }

        // If it's a BYE, disable MP entry and auto-calculate
        if (_pairing.IsBye)
        {
            // The bye block runs after the pre-fill, so its fixed values override anything loaded
            // from an earlier result.
            Player2MPBox.IsEnabled = false;
            Player2MPBox.Text = "0";
            Player2WinRadio.IsEnabled = false;
            DrawRadio.IsEnabled = false;
            Player1WinRadio.IsChecked = true;
            Player1MPBox.Text = "0";
            Player1MPBox.IsEnabled = false;
            Player1WarlordKilledCheckbox.IsEnabled = false;
            Player2WarlordKilledCheckbox.IsEnabled = false;
            Player1WarlordKilledCheckbox.IsChecked = false;
            Player2WarlordKilledCheckbox.IsChecked = false;
            UseConquestPointsCheckBox.IsChecked = false;
            UseConquestPointsCheckBox.IsEnabled = false;
            VPPreviewBorder.Visibility = Visibility.Visible;
            // The preview is written here directly because CalculateVictoryPoints returns at once
            // for a bye.
            Player1VPText.Text = "10 VP";
            Player2VPText.Text = "10 VP";
            DifferenceText.Text = "BYE - Automatic 10 VP";
            // Save is enabled even though the points boxes are locked; both hold "0", so
            // Save_Click's parsing still passes.
            SaveButton.IsEnabled = true;
        }
    }

    private void Winner_Changed(object sender, RoutedEventArgs e)
    {
        CalculateVictoryPoints();
    }

    private void MP_TextChanged(object sender, TextChangedEventArgs e)
    {
        CalculateVictoryPoints();
    }

    private void UseConquestPoints_Changed(object sender, RoutedEventArgs e)
    {
        ConquestPointsPanel.Visibility = UseConquestPointsCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CalculateVictoryPoints();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing to true treats both null and false as off.
    /// </summary>
    private bool UsingConquestPoints => UseConquestPointsCheckBox.IsChecked == true;

    private void CalculateVictoryPoints()
    {
        // A bye keeps the fixed preview set in the constructor.
        if (_pairing.IsBye)
            return; // Don't recalculate BYE

        // With no outcome chosen there is nothing to preview, and Save stays disabled.
        if (Player1WinRadio.IsChecked != true && Player2WinRadio.IsChecked != true && DrawRadio.IsChecked != true)
        {
            VPPreviewBorder.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = false;
            return;
        }

        // Try to parse the input
        bool validMP1 = int.TryParse(Player1MPBox.Text, out int player1MP);
        bool validMP2 = int.TryParse(Player2MPBox.Text, out int player2MP);

        // Massacre Points are always validated, even when Conquest Points decide the score.
        if (!validMP1 || !validMP2 || player1MP < 0 || player2MP < 0)
        {
            VPPreviewBorder.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = false;
            return;
        }

        int primaryScore1 = player1MP;
        int primaryScore2 = player2MP;
        string scoreType = "MP";

        // When Conquest Points are on, they replace Massacre Points as the score passed to
        // Pairing.CalculateVictoryPoints and shown in the text.
        if (UsingConquestPoints)
        {
            bool validCP1 = int.TryParse(Player1CPBox.Text, out int player1CP);
            bool validCP2 = int.TryParse(Player2CPBox.Text, out int player2CP);

            if (!validCP1 || !validCP2 || player1CP < 0 || player2CP < 0)
            {
                VPPreviewBorder.Visibility = Visibility.Collapsed;
                SaveButton.IsEnabled = false;
                return;
            }

            primaryScore1 = player1CP;
            primaryScore2 = player2CP;
            scoreType = "CP";
        }

        decimal player1VP, player2VP;

        if (DrawRadio.IsChecked == true)
        {
            // Draw
            (player1VP, player2VP) = Pairing.CalculateVictoryPoints(primaryScore1, primaryScore2, true);
            // When player 2 scored more, the two returned values are exchanged before display.
            // Example with CP 3 and 5: the values are swapped and the text reads "CP Difference: 2
            // (3-5)".
            if (primaryScore2 > primaryScore1)
                (player1VP, player2VP) = (player2VP, player1VP);
            int difference = Math.Abs(primaryScore1 - primaryScore2);
            DifferenceText.Text = difference == 0 ? $"Equal {scoreType} - Draw (10-10 VP)" : $"{scoreType} Difference: {difference} ({primaryScore1}-{primaryScore2})";
        }
        else if (Player1WinRadio.IsChecked == true)
        {
            // Player 1 wins
            if (primaryScore1 == primaryScore2)
            {
                // Player 1 wins on equal score
                player1VP = 10.5m;
                // An equal score with a declared winner skips Pairing.CalculateVictoryPoints and
                // uses a fixed 10.5 to 10 split.
                player2VP = 10m;
                DifferenceText.Text = $"Equal {scoreType}, {_pairing.Player1?.Name ?? "Unknown"} Wins (10.5-10 VP)";
            }
            else
            {
                // Calculate normally
                (player1VP, player2VP) = Pairing.CalculateVictoryPoints(primaryScore1, primaryScore2, false);
                // This branch follows the player 1 radio alone and passes the scores unchanged,
                // even when player 1 scored less.
                int difference = Math.Abs(primaryScore1 - primaryScore2);
                DifferenceText.Text = $"{scoreType} Difference: {difference} ({primaryScore1}-{primaryScore2})";
            }
        }
        else
        {
            // Player 2 wins
            if (primaryScore1 == primaryScore2)
            {
                // Player 2 wins on equal score
                player1VP = 10m;
                // Mirror of the player 1 tie case: a fixed 10 to 10.5 split.
                player2VP = 10.5m;
                DifferenceText.Text = $"Equal {scoreType}, {_pairing.Player2?.Name ?? "Unknown"} Wins (10-10.5 VP)";
            }
            else
            {
                // Calculate normally (swap scores so the winner is first)
                (player2VP, player1VP) = Pairing.CalculateVictoryPoints(primaryScore2, primaryScore1, false);
                // With MP 100 against 250, the call is CalculateVictoryPoints(250, 100, false);
                // the text shows "MP Difference: 150 (250-100)", with the winner's score first.
                int difference = Math.Abs(primaryScore2 - primaryScore1);
                DifferenceText.Text = $"{scoreType} Difference: {difference} ({primaryScore2}-{primaryScore1})";
            }
        }

        // Update VP display
        Player1VPText.Text = $"{player1VP:0.#} VP";
        // The format "0.#" prints 10.5 as "10.5 VP" and 10 as "10 VP".
        Player2VPText.Text = $"{player2VP:0.#} VP";

        // Color coding for winner
        if (player1VP > player2VP)
        {
            // Colours follow the VP values, not the chosen radio: green for the higher side, red
            // for the lower, orange for both when equal.
            Player1VPText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
            Player2VPText.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // Red
        }
        else if (player2VP > player1VP)
        {
            Player1VPText.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // Red
            Player2VPText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
        }
        else
        {
            Player1VPText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
            Player2VPText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
        }

        // Reached only when every check passed, so a visible preview and an enabled Save always go
        // together.
        VPPreviewBorder.Visibility = Visibility.Visible;
        SaveButton.IsEnabled = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validate inputs
        if (Player1WinRadio.IsChecked != true && Player2WinRadio.IsChecked != true && DrawRadio.IsChecked != true)
        {
            // Save is normally disabled until the preview validates, but these checks repeat that
            // validation before anything is written.
            MessageBox.Show("Please select a winner or draw.", "Winner Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(Player1MPBox.Text, out int player1MP) || !int.TryParse(Player2MPBox.Text, out int player2MP))
        {
            MessageBox.Show("Please enter valid Massacre Points (numbers only).", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (player1MP < 0 || player2MP < 0)
        {
            MessageBox.Show("Massacre Points cannot be negative.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Validate Conquest Points if used
        int? player1CP = null;
        // The Conquest Points stay null when the option is off, and that null is what is passed to
        // RecordResult.
        int? player2CP = null;

        if (UsingConquestPoints)
        {
            if (!int.TryParse(Player1CPBox.Text, out int cp1) || !int.TryParse(Player2CPBox.Text, out int cp2))
            {
                MessageBox.Show("Please enter valid Conquest Points (numbers only).", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (cp1 < 0 || cp2 < 0)
            {
                MessageBox.Show("Conquest Points cannot be negative.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            player1CP = cp1;
            player2CP = cp2;
        }

        // Determine result
        PairingResult result;
        if (Player1WinRadio.IsChecked == true)
            result = PairingResult.Player1Win;
        else if (Player2WinRadio.IsChecked == true)
            result = PairingResult.Player2Win;
        else
            result = PairingResult.Draw;

        // For BYE, use the automatic values
        if (_pairing.IsBye)
        {
            // For a bye only the result is set; RecordResult is not called, and the parsed points
            // and the Warlord checkboxes are ignored.
            _pairing.Result = PairingResult.Player1Win;
        }
        else
        {
            // Record the result
            _pairing.RecordResult(result, player1MP, player2MP, player1CP, player2CP);

            // Record Warlord kills
            _pairing.Player1WarlordKilled = Player1WarlordKilledCheckbox.IsChecked == true;
            // The Warlord flags are written after RecordResult, so they take the checkbox values
            // no matter what RecordResult sets.
            _pairing.Player2WarlordKilled = Player2WarlordKilledCheckbox.IsChecked == true;
        }

        // The dialog result is set before Close, so ShowDialog returns true and the caller can
        // tell that the pairing changed.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The pairing is left as it was, because only Save_Click writes to it.
        DialogResult = false;
        Close();
    }
}
