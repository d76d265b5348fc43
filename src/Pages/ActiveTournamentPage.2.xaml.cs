/*
 * Shows and manages one tournament in a tabbed page: a header with counts, an overview, the player
 * list, the latest round's pairings, read-only tabs for earlier rounds, standings and an audit
 * log. Most action handlers change the shared _tournament object, await a save through the
 * persistence service, then call LoadTournamentData, which rebuilds every tab from that object.
 * Rounds move from generation in Draft, through locking, to result entry, and the enabled buttons
 * are worked out from tournament and round status on each reload. Standings are recomputed from
 * all rounds whenever they are shown, and they also set the table order of newly generated
 * pairings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using MiteRa.Models;
using MiteRa.Persistence;
using MiteRa.Services;

namespace MiteRa.Pages
{
    public partial class ActiveTournamentPage : UserControl
    {
        /// <summary>
        /// The one tournament every tab reads and every handler changes. It is declared nullable,
        /// so each method returns early when it is null.
        /// </summary>
        private Tournament? _tournament;
        private string? _tournamentFilePath;
        /// <summary>
        /// One service instance is kept for the page's lifetime. It generates new rounds and also
        /// finds the top-ranked player offered when a pairing is edited.
        /// </summary>
        private SwissPairingService _pairingService;
        
        public ActiveTournamentPage(Tournament tournament, string filePath)
        {
            // Must run before LoadTournamentData, because that method writes to the named elements
            // this call creates.
            InitializeComponent();
            _tournament = tournament;
            _tournamentFilePath = filePath;
            // Created before LoadTournamentData so that any handler reached after the first load
            // already has a service to use.
            _pairingService = new SwissPairingService();
            LoadTournamentData();

            // Completed tournaments are read-only: open straight on the Standings tab so the
            // results are the first thing visible and nobody lands on an empty Players tab.
            if (_tournament?.Status == TournamentStatus.Completed)
            {
                // This runs after LoadTournamentData, so the standings grid is already filled when
                // the tab is shown.
                MainTabControl.SelectedItem = StandingsTab;
            }
        }
        
        /// <summary>
        /// Rebuilds the whole page from _tournament. Every handler that changes the tournament
        /// calls it after a successful save, so the header, counts, buttons, round tabs and all
        /// grids always reflect the same in-memory object.
        /// </summary>
        private void LoadTournamentData()
        {
            if (_tournament == null) return;

            // Set header
            TournamentNameText.Text = _tournament.Name;
            TournamentDateText.Text = $"Date: {_tournament.Date:yyyy-MM-dd}";
            TournamentStatusText.Text = $"Status: {_tournament.Status}";

            // Display pairing methods
            string firstRoundMethod = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank 
                ? "ELO Rank" 
                : "Random";
            // Club avoidance only changes the round-one wording, because it is appended to the
            // first-round text and not to the Swiss text.
            if (_tournament.ClubAvoidance)
            {
                firstRoundMethod += " + Club Avoid";
            }
            
            // Unlisted criteria fall back to "Wins" here, while the win condition falls back to
            // "Victory Points". These are the same defaults used by PopulateOverviewTab,
            // LoadStandings and CalculateStandings, so all four places must change together.
            string swissMethod = _tournament.PairingCriteria switch
            {
                SwissPairingCriteria.Wins => "Wins",
                SwissPairingCriteria.VictoryPoints => "Victory Points",
                SwissPairingCriteria.MassacrePoints => "Massacre Points",
                _ => "Wins"
            };
            string winMethod = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins",
                WinCondition.VictoryPoints => "Victory Points",
                WinCondition.MassacrePoints => "Massacre Points",
                _ => "Victory Points"
            };
            // For example, ELO rank with club avoidance, Victory Points criteria and a Wins
            // condition gives "Pairing: R1 ELO Rank + Club Avoid, then Victory Points • Winner:
            // Wins".
            PairingMethodText.Text = $"Pairing: R1 {firstRoundMethod}, then {swissMethod} • Winner: {winMethod}";
            
            // Set status color
            TournamentStatusText.Foreground = _tournament.Status switch
            {
                TournamentStatus.Setup => new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                TournamentStatus.InProgress => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                TournamentStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                _ => new SolidColorBrush(Color.FromRgb(127, 140, 141))
            };
            
            // Calculate statistics
            PlayerCountText.Text = _tournament.RegisteredPlayers.Count.ToString();
            // Counts generated rounds, whatever their status, including a Draft round, against the
            // configured total. After Round 2 is generated in a five-round event it shows "2/5".
            CurrentRoundText.Text = $"{_tournament.Rounds.Count}/{_tournament.NumberOfRounds}";
            
            // Every pairing counts toward the total, byes included, and a match counts as
            // completed once its result is no longer Pending. For example, three rounds of four
            // pairings with two results still pending show "10/12".
            int totalMatches = _tournament.Rounds.Sum(r => r.Pairings.Count);
            int completedMatches = _tournament.Rounds.Sum(r => 
                r.Pairings.Count(p => p.Result != PairingResult.Pending));
            MatchesText.Text = $"{completedMatches}/{totalMatches}";

            // UpdateButtonStates also reaches LoadCurrentRoundPairings through
            // UpdateRoundStatusUI, so the pairings grid is filled twice per reload. Both passes
            // read the same latest round.
            PopulateOverviewTab();

            // Update button states
            UpdateButtonStates();

            // Create tabs for earlier rounds
            RefreshRoundTabs();

            // Load other tabs
            LoadPlayersTab();
            // Runs after RefreshRoundTabs, so the current pairings tab header and the historical
            // tabs already match the round shown here.
            LoadCurrentRoundPairings();
            LoadStandings();
            LoadAuditLog();
        }

        /// <summary>
        /// Fills the Overview tab with longer labels than the header uses. The Wins labels state
        /// the 3/1/0 point scale, which is the same scale CalculateStandings awards for a win, a
        /// draw and a loss.
        /// </summary>
        private void PopulateOverviewTab()
        {
            if (_tournament == null) return;

            string firstRoundMethod = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank 
                ? "ELO Rank" 
                : "Random";
            if (_tournament.ClubAvoidance)
            {
                firstRoundMethod += " (with club avoidance)";
            }

            string pairingCriteria = _tournament.PairingCriteria switch
            {
                SwissPairingCriteria.Wins => "Wins (Tournament Points: 3/1/0)",
                SwissPairingCriteria.VictoryPoints => "Victory Points",
                SwissPairingCriteria.MassacrePoints => "Massacre Points",
                _ => "Wins (Tournament Points: 3/1/0)"
            };

            string winCondition = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins (Tournament Points: 3/1/0)",
                WinCondition.VictoryPoints => "Victory Points",
                WinCondition.MassacrePoints => "Massacre Points",
                _ => "Victory Points"
            };

            OverviewNameText.Text = _tournament.Name;
            OverviewDateText.Text = _tournament.Date.ToString("yyyy-MM-dd");
            OverviewRoundsText.Text = _tournament.NumberOfRounds.ToString();
            OverviewFirstRoundText.Text = firstRoundMethod;
            OverviewPairingCriteriaText.Text = pairingCriteria;
            OverviewWinConditionText.Text = winCondition;
            // Produces "N registered — " followed by the comma-separated names in registration
            // order. With no players the text ends right after the dash.
            OverviewPlayersText.Text = $"{_tournament.RegisteredPlayers.Count} registered — " +
                string.Join(", ", _tournament.RegisteredPlayers.Select(p => p.Name));

            // These lines only describe the method. The actual first-round pairing is produced by
            // the pairing service.
            OverviewRound1Run.Text = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank
                ? "• Round 1: Top half vs bottom half by ELO rank (unranked = 1500)"
                : "• Round 1: Top half vs bottom half after a random shuffle";
            OverviewRounds2Run.Text = "• Rounds 2+: Players paired by " + pairingCriteria;
        }

        /// <summary>
        /// Works out which action buttons are enabled, purely from the tournament status and its
        /// rounds, and then refreshes the round status area.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (_tournament == null) return;

            // Start tournament - only enabled if in Setup status
            StartTournamentButton.IsEnabled = _tournament.Status == TournamentStatus.Setup;

            // Generate pairings - enabled only if first round OR all previous matches are complete
            bool canGeneratePairings = _tournament.Status == TournamentStatus.InProgress && 
                                      _tournament.Rounds.Count < _tournament.NumberOfRounds;

            // Only the latest round is checked for pending results. For example, with five rounds
            // configured, two generated and one pending result in Round 2, Generate stays disabled
            // until that result is entered.
            if (_tournament.Rounds.Count > 0)
            {
                var lastRound = _tournament.Rounds.Last();
                canGeneratePairings = canGeneratePairings &&
                                     lastRound.Pairings.All(p => p.Result != PairingResult.Pending);
            }

            GeneratePairingsButton.IsEnabled = canGeneratePairings;

            // Complete tournament - enabled only if all rounds complete and all pairings entered
            bool canComplete = _tournament.Rounds.Count == _tournament.NumberOfRounds &&
                              _tournament.Rounds.All(r => r.Pairings.All(p => p.Result != PairingResult.Pending));

            // Complete needs InProgress status, every configured round generated, and no Pending
            // result in any round. Three finished rounds out of three enable it, while a Setup or
            // Completed tournament keeps it disabled.
            CompleteTournamentButton.IsEnabled = _tournament.Status == TournamentStatus.InProgress && canComplete;

            // Update round status UI
            UpdateRoundStatusUI();
        }

        /// <summary>
        /// Looks only at the latest round. It sets the status text, shows exactly one of Lock or
        /// Unlock, and shows the draft warning only while that round is in Draft.
        /// </summary>
        private void UpdateRoundStatusUI()
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
            {
                // With no rounds there is nothing to lock or unlock, so the round controls and the
                // warning are all hidden.
                RoundStatusText.Text = "Round Status: No Round";
                LockRoundButton.Visibility = Visibility.Collapsed;
                UnlockRoundButton.Visibility = Visibility.Collapsed;
                DraftModeWarning.Visibility = Visibility.Collapsed;
                return;
            }

            var currentRound = _tournament.Rounds.Last();
            RoundStatusText.Text = $"Round {currentRound.RoundNumber} Status: {currentRound.Status}";

            RoundStatusText.Foreground = currentRound.Status switch
            {
                RoundStatus.Draft => new SolidColorBrush(Color.FromRgb(255, 193, 7)),    // Amber
                RoundStatus.Locked => new SolidColorBrush(Color.FromRgb(76, 175, 80)),   // Green
                RoundStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Blue
                _ => new SolidColorBrush(Color.FromRgb(127, 140, 141))
            };

            // Update lock/unlock button visibility
            LockRoundButton.Visibility = currentRound.Status == RoundStatus.Draft 
                ? Visibility.Visible 
                : Visibility.Collapsed;

            // Unlock appears only for Locked. A Completed round therefore shows neither Lock nor
            // Unlock.
            UnlockRoundButton.Visibility = currentRound.Status == RoundStatus.Locked 
                ? Visibility.Visible 
                : Visibility.Collapsed;

            // Show draft mode warning
            DraftModeWarning.Visibility = currentRound.Status == RoundStatus.Draft 
                ? Visibility.Visible 
                : Visibility.Collapsed;

            // Update pairing action buttons visibility
            UpdatePairingActionButtons(currentRound.Status);
        }

        /// <summary>
        /// Rebuilds the pairings grid. The grid's deferred pass reads the round status on its own,
        /// which is how the row buttons get switched.
        /// </summary>
        private void UpdatePairingActionButtons(RoundStatus status)
        {
            // Refresh the pairings to update button visibility
            LoadCurrentRoundPairings();
        }

        /// <summary>
        /// Fills the current-round grid from the latest round, using the table numbers stored on
        /// each pairing, which NormalizePairingOrder assigns when the round is generated.
        /// </summary>
        private void LoadCurrentRoundPairings()
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
            {
                PairingsDataGrid.Visibility = Visibility.Collapsed;
                NoPairingsMessage.Visibility = Visibility.Visible;
                return;
            }

            var currentRound = _tournament.Rounds.Last();
            var pairingDisplays = currentRound.Pairings.Select(p => 
                new PairingDisplay(p, p.TableNumber)
            ).ToList();

            PairingsDataGrid.ItemsSource = pairingDisplays;

            if (pairingDisplays.Count > 0)
            {
                PairingsDataGrid.Visibility = Visibility.Visible;
                NoPairingsMessage.Visibility = Visibility.Collapsed;
                
                // Update button visibility for each row after the DataGrid has finished rendering
                PairingsDataGrid.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The row buttons live inside generated row containers that do not exist yet
                    // when ItemsSource is set. That is why this work is queued at Loaded priority,
                    // and the callback reads the round's status when it runs rather than when it
                    // was queued.
                    UpdateRowButtonVisibility(currentRound.Status);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                PairingsDataGrid.Visibility = Visibility.Collapsed;
                NoPairingsMessage.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Switches each realized row between edit mode and result mode. Draft rounds show only
        /// Edit, and every other status shows only Enter Result.
        /// </summary>
        private void UpdateRowButtonVisibility(RoundStatus status)
        {
            // Use Dispatcher to ensure UI has fully rendered
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Force layout update
                PairingsDataGrid.UpdateLayout();
                
                // Manually find and set button visibility for each row
                foreach (var item in PairingsDataGrid.Items)
                {
                    // Rows that the grid has not generated, for example because they are scrolled
                    // out of a virtualized view, have no container and are skipped here. This is
                    // why the pass is repeated when the pairings tab is selected.
                    var container = PairingsDataGrid.ItemContainerGenerator.ContainerFromItem(item);
                    if (container is DataGridRow row)
                    {
                        // Buttons are found by name inside each row's visual tree. If a name is
                        // missing from the row template, the lookup returns null and that button
                        // is simply left as it is.
                        var enterResultBtn = FindVisualChild<Button>(row, "EnterResultBtn");
                        var editBtn = FindVisualChild<Button>(row, "EditBtn");
                        
                        if (status == RoundStatus.Draft)
                        {
                            if (enterResultBtn != null) enterResultBtn.Visibility = Visibility.Collapsed;
                            if (editBtn != null) editBtn.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            if (enterResultBtn != null) enterResultBtn.Visibility = Visibility.Visible;
                            if (editBtn != null) editBtn.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }));
        }
        
        /// <summary>
        /// SelectionChanged is a routed event that also bubbles up from selectors inside the tabs,
        /// such as the DataGrids. Checking that the source is a TabControl keeps grid selection
        /// from triggering this refresh.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refresh the current round pairings when switching to that tab
            if (e.Source is TabControl tabControl && 
                tabControl.SelectedItem == CurrentPairingsTab)
            {
                // Use a delay to ensure tab content is fully loaded
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // The lambda is async, so after the delay it resumes on the dispatcher thread.
                    // It reads the latest round at that point, so a round generated in the
                    // meantime is the one used.
                    await Task.Delay(150); // Small delay to ensure DataGrid is fully populated
                    if (_tournament != null && _tournament.Rounds.Count > 0)
                    {
                        var currentRound = _tournament.Rounds.Last();
                        UpdateRowButtonVisibility(currentRound.Status);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Read-only tabs for every round before the current one, inserted after the first tab.
        /// The pairings tab always shows the latest round.
        /// </summary>
        private readonly List<TabItem> _historicalRoundTabs = new();

        /// <summary>
        /// Removes the tabs made by the previous call before adding new ones. Without this, every
        /// reload would append another copy of each earlier round.
        /// </summary>
        private void RefreshRoundTabs()
        {
            foreach (var tab in _historicalRoundTabs)
                MainTabControl.Items.Remove(tab);
            _historicalRoundTabs.Clear();

            if (_tournament == null) return;

            var rounds = _tournament.Rounds;
            // The current tab is labelled with the latest round number, for example "⚔️ Round 3",
            // or "⚔️ Pairings" while there are no rounds yet.
            CurrentPairingsTab.Header = rounds.Count > 0 ? $"⚔️ Round {rounds.Last().RoundNumber}" : "⚔️ Pairings";

            for (int i = 0; i < rounds.Count - 1; i++)
            {
                var tab = CreateHistoricalRoundTab(rounds[i]);
                _historicalRoundTabs.Add(tab);
                // Earlier rounds go in order from index 1. With three rounds, Round 1 lands at
                // index 1 and Round 2 at index 2, and Round 3 stays on the current pairings tab.
                MainTabControl.Items.Insert(1 + i, tab);
            }
        }

        /// <summary>
        /// Builds a complete read-only tab in code for one earlier round: a header with its status,
        /// and a grid with table, both players and the result. It has no edit or result buttons, so
        /// past rounds can only be viewed here.
        /// </summary>
        private TabItem CreateHistoricalRoundTab(Round round)
        {
            // Colors used for historical round tabs
            var headerColor = new SolidColorBrush(Color.FromRgb(44, 62, 80));
            var borderColor = new SolidColorBrush(Color.FromRgb(189, 195, 199));
            var textColor = new SolidColorBrush(Color.FromRgb(127, 140, 141));

            // Any status other than Locked or Completed uses the muted text brush.
            var statusColor = round.Status switch
            {
                RoundStatus.Locked => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                RoundStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                _ => textColor
            };

            var headerText = new TextBlock
            {
                Text = $"Round {round.RoundNumber} Pairings",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = headerColor,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var statusText = new TextBlock
            {
                Text = $"Round {round.RoundNumber} Status: {round.Status}",
                FontSize = 14,
                Foreground = statusColor
            };

            var headerPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 15)
            };
            headerPanel.Children.Add(headerText);
            headerPanel.Children.Add(statusText);

            // The column header style is built in code because this grid does not exist in the
            // XAML and so cannot use a style defined there.
            var headerStyle = new Style(typeof(DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, headerColor));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10)));
            headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, borderColor));

            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                CanUserSortColumns = false,
                CanUserResizeColumns = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = Brushes.White,
                BorderBrush = borderColor,
                BorderThickness = new Thickness(1),
                ColumnHeaderStyle = headerStyle,
                RowHeight = 45,
                FontSize = 13
            };

            // The column bindings name PairingDisplay properties as strings. Renaming one of those
            // properties leaves the column empty without any compile error.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Table",
                Binding = new System.Windows.Data.Binding("TableNumber"),
                Width = new DataGridLength(70)
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Player 1",
                Binding = new System.Windows.Data.Binding("Player1Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Player 2",
                Binding = new System.Windows.Data.Binding("Player2Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Result",
                Binding = new System.Windows.Data.Binding("ResultText"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star)
            });

            // The rows are a snapshot built once. The grid changes only when RefreshRoundTabs
            // builds a fresh tab.
            grid.ItemsSource = round.Pairings.Select(p => new PairingDisplay(p, p.TableNumber)).ToList();

            // The header row takes its natural height and the grid takes the rest of the space.
            var content = new Grid { Margin = new Thickness(20) };
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(headerPanel, 0);
            Grid.SetRow(grid, 1);
            content.Children.Add(headerPanel);
            content.Children.Add(grid);

            return new TabItem
            {
                Header = $"Round {round.RoundNumber}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Tag = "HistoricalRound",
                Content = content
            };
        }

        /// <summary>Walks the visual tree to find a descendant with the given name.</summary>
        private T? FindVisualChild<T>(DependencyObject? parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            // Searches depth-first and returns the first element of type T with a matching Name in
            // visit order. If nothing matches anywhere below the parent, it returns null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match && match.Name == name) return match;

                var descendant = FindVisualChild<T>(child, name);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Shows the ranking order text and a fresh standings list computed from every round.
        /// </summary>
        private void LoadStandings()
        {
            if (_tournament == null) return;

            // This text has to stay in step with the sort in CalculateStandings. Each case lists
            // the same three keys in the same order.
            StandingsRankedByText.Text = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins (TP) → Victory Points (VP) → Massacre Points (MP)",
                WinCondition.MassacrePoints => "Massacre Points (MP) → Victory Points (VP) → Wins (TP)",
                _ => "Victory Points (VP) → Massacre Points (MP) → Wins (TP)"
            };

            var standings = CalculateStandings();
            StandingsDataGrid.ItemsSource = standings;
        }
        
        /// <summary>
        /// Totals every registered player's results over all rounds and returns them ranked by the
        /// win condition, then the two other totals. It is rebuilt from scratch on each call, and
        /// NormalizePairingOrder depends on it as well.
        /// </summary>
        private List<StandingDisplay> CalculateStandings()
        {
            if (_tournament == null) return new List<StandingDisplay>();

            var playerStatsDict = new Dictionary<Guid, StandingDisplay>();

            // Initialize all players
            foreach (var player in _tournament.RegisteredPlayers)
            {
                // Every registered player gets a row even with no games, so new players rank with
                // zero totals. Massacre points against and warlord kills come from the tournament
                // itself, not from the pairing loop below.
                playerStatsDict[player.Id] = new StandingDisplay
                {
                    PlayerId = player.Id,
                    Name = player.Name,
                    Faction = player.Faction,
                    TotalVP = 0,
                    TotalMP = 0,
                    TotalMPAgainst = _tournament.GetMassacrePointsAgainstForPlayer(player.Id),
                    TotalPoints = 0,
                    Wins = 0,
                    Draws = 0,
                    Losses = 0,
                    GamesPlayed = 0,
                    WarlordKills = _tournament.GetWarlordKillsForPlayer(player.Id)
                };
            }

            // Calculate scores from all rounds
            foreach (var round in _tournament.Rounds)
            {
                foreach (var pairing in round.Pairings)
                {
                    // The round decides which pairings count. Skipped pairings add nothing, not
                    // even a game played.
                    if (!round.CountsTowardStandings(pairing)) continue;

                    // Players in a pairing who are no longer registered have no entry and are
                    // ignored.
                    if (pairing.Player1 != null && playerStatsDict.ContainsKey(pairing.Player1.Id))
                    {
                        var p1Stats = playerStatsDict[pairing.Player1.Id];
                        p1Stats.GamesPlayed++;
                        p1Stats.TotalVP += pairing.Player1VictoryPoints;
                        p1Stats.TotalMP += pairing.Player1MassacrePoints;

                        // Handle BYE scenario - player1 only gets a win, player2 is null
                        if (pairing.IsBye)
                        {
                            // A bye counts as a win worth 3 points for Player 1 only. Its recorded
                            // VP and MP were already added above, and nobody gets a loss.
                            p1Stats.Wins++;
                            p1Stats.TotalPoints += 3;
                        }
                        // Handle Player1 vs Player2 scenario
                        else if (pairing.Player2 != null && playerStatsDict.ContainsKey(pairing.Player2.Id))
                        {
                            var p2Stats = playerStatsDict[pairing.Player2.Id];
                            p2Stats.GamesPlayed++;
                            p2Stats.TotalVP += pairing.Player2VictoryPoints;
                            p2Stats.TotalMP += pairing.Player2MassacrePoints;

                            // Only the three decided results add wins, draws, losses or points.
                            // Any other result still counts the game and adds VP and MP, but gives
                            // no points.
                            switch (pairing.Result)
                            {
                                // For example, two wins and a draw give 3 + 3 + 1 = 7 tournament
                                // points.
                                case PairingResult.Player1Win:
                                    p1Stats.Wins++;
                                    p1Stats.TotalPoints += 3;
                                    p2Stats.Losses++;
                                    break;

                                case PairingResult.Player2Win:
                                    p2Stats.Wins++;
                                    p2Stats.TotalPoints += 3;
                                    p1Stats.Losses++;
                                    break;

                                case PairingResult.Draw:
                                    p1Stats.Draws++;
                                    p1Stats.TotalPoints += 1;
                                    p2Stats.Draws++;
                                    p2Stats.TotalPoints += 1;
                                    break;
                            }
                        }
                    }
                }
            }

            // Sort by winCondition (primary), then fallback by other metrics
            var sortedStandings = _tournament.WinCondition switch
            {
                WinCondition.Wins => playerStatsDict.Values
                    .OrderByDescending(s => s.TotalPoints)
                    .ThenByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalMP)
                    .ToList(),
                    
                WinCondition.MassacrePoints => playerStatsDict.Values
                    .OrderByDescending(s => s.TotalMP)
                    .ThenByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalPoints)
                    .ToList(),
                    
                _ => playerStatsDict.Values
                    .OrderByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalMP)
                    .ThenByDescending(s => s.TotalPoints)
                    .ToList()
            };

            // Add rank numbers
            for (int i = 0; i < sortedStandings.Count; i++)
            {
                // Ranks run 1, 2, 3 and so on by position, so players tied on all three keys still
                // receive different ranks.
                sortedStandings[i].Rank = i + 1;
            }

            return sortedStandings;
        }

        /// <summary>
        /// Orders pairings so the higher-standing player of each pairing is listed as Player 1,
        /// then sorts the tables from the strongest Player 1 down, with BYEs last, and renumbers them.
        /// Standing compares the Win Condition total first, then the other two totals in standings
        /// order, then ELO (higher number first; unranked counts as 0).
        /// </summary>
        private void NormalizePairingOrder(List<Pairing> pairings)
        {
            // GeneratePairings calls this before the new round is added, so the standings here
            // cover only the earlier rounds. In Round 1 every total is zero and ELO alone decides
            // the order.
            if (_tournament == null) return;

            // Computed once per call. The key functions below reuse this dictionary for every
            // comparison and for every sort key.
            var standingByPlayer = CalculateStandings().ToDictionary(s => s.PlayerId);

            // Comparison key based on the active Win Condition: its total first, then the
            // other two totals in the standings order (Wins → VP → MP, or MP → VP → Wins),
            // then ELO. Players with no standing start at zero.
            (decimal T1, decimal T2, decimal T3, int Elo) PlayerRanking(Player? player)
            {
                if (player == null) return (-1, -1, -1, -1); // BYE sentinel: always ranked last
                // An unranked player counts as 0 ELO, so in a Round 1 tie any ranked player is
                // placed ahead of an unranked one.
                int elo = player.EloRanking ?? 0;
                // A player who is not in the standings, for example one no longer registered, is
                // compared with all-zero totals.
                if (!standingByPlayer.TryGetValue(player.Id, out var standing))
                    return (0, 0, 0, elo);
                return _tournament.WinCondition switch
                {
                    WinCondition.Wins => (standing.TotalPoints, standing.TotalVP, standing.TotalMP, elo),
                    WinCondition.MassacrePoints => (standing.TotalMP, standing.TotalVP, standing.TotalPoints, elo),
                    _ => (standing.TotalVP, standing.TotalMP, standing.TotalPoints, elo),
                };
            }

            // Compares the key tuples field by field. The first difference decides, and a positive
            // result means a ranks above b.
            int CompareStanding(Player? a, Player? b)
            {
                var ka = PlayerRanking(a);
                var kb = PlayerRanking(b);
                int cmp = ka.T1.CompareTo(kb.T1);
                if (cmp != 0) return cmp;
                cmp = ka.T2.CompareTo(kb.T2);
                if (cmp != 0) return cmp;
                cmp = ka.T3.CompareTo(kb.T3);
                if (cmp != 0) return cmp;
                return ka.Elo.CompareTo(kb.Elo);
            }

            // 1) Side ordering inside each pairing: higher-standing player first.
            //    On an exact tie the existing order is kept.
            foreach (var pairing in pairings)
            {
                if (pairing.IsBye || pairing.Player2 == null) continue;
                // For example, under the Victory Points condition with 30 VP against 42 VP, the 42
                // VP player is moved to Player 1 together with all of their result fields.
                if (CompareStanding(pairing.Player2, pairing.Player1) > 0)
                    SwapPairingSides(pairing);
            }

            // 2) Sort. BYEs go last, then strongest at the top down to the weakest at the bottom.
            var sorted = pairings
                .OrderBy(p => p.IsBye)                                   // BYEs at the end
                .ThenByDescending(p => PlayerRanking(p.Player1).T1)
                .ThenByDescending(p => PlayerRanking(p.Player1).T2)
                .ThenByDescending(p => PlayerRanking(p.Player1).T3)
                .ThenByDescending(p => PlayerRanking(p.Player1).Elo)
                .ToList();

            // The caller's list object is refilled in the new order rather than replaced, and
            // table numbers become 1, 2, 3 down the sorted list.
            pairings.Clear();
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].TableNumber = i + 1;
                pairings.Add(sorted[i]);
            }
        }

        /// <summary>
        /// Swaps which player is "Player 1" and "Player 2" for a pairing, flipping every
        /// per-player result field along with the result code so the exchange is transparent.
        /// </summary>
        private static void SwapPairingSides(Pairing p)
        {
            (p.Player1, p.Player2) = (p.Player2, p.Player1);
            (p.Player1MassacrePoints, p.Player2MassacrePoints) = (p.Player2MassacrePoints, p.Player1MassacrePoints);
            (p.Player1ConquestPoints, p.Player2ConquestPoints) = (p.Player2ConquestPoints, p.Player1ConquestPoints);
            (p.Player1VictoryPoints, p.Player2VictoryPoints) = (p.Player2VictoryPoints, p.Player1VictoryPoints);
            (p.Player1Score, p.Player2Score) = (p.Player2Score, p.Player1Score);
            (p.Player1WarlordKilled, p.Player2WarlordKilled) = (p.Player2WarlordKilled, p.Player1WarlordKilled);
            // Draw and Pending describe both sides equally, so they stay unchanged. Only a decided
            // result follows the player who moved.
            p.Result = p.Result switch
            {
                PairingResult.Player1Win => PairingResult.Player2Win,
                PairingResult.Player2Win => PairingResult.Player1Win,
                _ => p.Result
            };
        }
        
        /// <summary>
        /// Shows the entries newest first, or shows the empty message when there are none.
        /// </summary>
        private void LoadAuditLog()
        {
            if (_tournament == null) return;

            if (_tournament.AuditLog.Count > 0)
            {
                AuditLogDataGrid.ItemsSource = _tournament.AuditLog
                    .OrderByDescending(a => a.Timestamp)
                    .ToList();
                AuditLogDataGrid.Visibility = Visibility.Visible;
                NoAuditLogMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                AuditLogDataGrid.Visibility = Visibility.Collapsed;
                NoAuditLogMessage.Visibility = Visibility.Visible;
            }
        }
        
        private async void StartTournament_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;
            
            // Two players is the smallest field that allows a pairing, so starting is refused
            // below that without changing anything.
            if (_tournament.RegisteredPlayers.Count < 2)
            {
                MessageBox.Show("At least 2 players must be registered before starting the tournament.\n\n" +
                              "Use the Players tab to add players.",
                              "Not Enough Players", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show("Start the tournament?\n\n" +
                                        "This will lock the player list and change the status to 'In Progress'.",
                                        "Confirm Start", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Changing the status is what locks the player list. LoadPlayersTab only shows
                    // add and remove controls while the status is Setup.
                    _tournament.Status = TournamentStatus.InProgress;
                    await SaveTournament();

                    MessageBox.Show("Tournament started! You can now generate pairings for Round 1.",
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Runs only after the save succeeds. Generate Pairings then becomes enabled,
                    // because there are no rounds yet and the status is InProgress.
                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error starting tournament:\n\n{ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, gets pairings from the service, orders them, wraps them in a new
        /// Draft round, saves, and then reloads the page. Any failure along the way is shown with
        /// its message and stack trace.
        /// </summary>
        private async void GeneratePairings_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            try
            {
                // The next round number is one past the rounds already generated, so numbering
                // depends on rounds never being removed out of order.
                int roundNumber = _tournament.Rounds.Count + 1;
                
                // Show info about pairing method
                string firstRoundInfo = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank 
                    ? "Players will be paired by ELO ranking:\nTop half vs Bottom half"
                    : "Players will be paired randomly:\nTop half vs Bottom half";
                if (_tournament.ClubAvoidance)
                {
                    firstRoundInfo += " (with club avoidance)";
                }
                
                string pairingMethodText = _tournament.PairingCriteria switch
                {
                    SwissPairingCriteria.Wins => "Tournament Points (Wins)",
                    SwissPairingCriteria.VictoryPoints => "Victory Points",
                    SwissPairingCriteria.MassacrePoints => "Massacre Points",
                    _ => "Tournament Points (Wins)"
                };

                string confirmMessage;
                // Round 1 is described with the first-round method, and later rounds are described
                // with the Swiss criteria.
                bool isFirstRound = roundNumber == 1;
                
                if (isFirstRound)
                {
                    confirmMessage = $"Generate pairings for Round {roundNumber}?\n\n" +
                                   firstRoundInfo;
                }
                else
                {
                    confirmMessage = $"Generate pairings for Round {roundNumber}?\n\n" +
                                   $"Players will be paired using Swiss-system:\n" +
                                   $"Method: {pairingMethodText}\n" +
                                   $"Avoiding rematches when possible";
                }

                var result = MessageBox.Show(confirmMessage, "Confirm",
                                           MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Generate pairings
                    var pairings = _pairingService.GeneratePairings(_tournament, roundNumber);

                    // Normalize slot order: higher standing → Player 1, strongest tables first, BYEs last
                    NormalizePairingOrder(pairings);

                    // Create round in DRAFT mode (not active yet)
                    var round = new Round(roundNumber, _tournament.Id);
                    // The round starts in Draft, so the pairings grid offers Edit and not Enter
                    // Result until the round is locked.
                    round.Status = RoundStatus.Draft; // Draft mode allows editing

                    foreach (var pairing in pairings)
                    {
                        // Each pairing is tied to its round by id before it is added.
                        pairing.RoundId = round.Id;
                        round.Pairings.Add(pairing);
                    }

                    // The round has to be in the list before saving, because SaveTournament writes
                    // the whole tournament object.
                    _tournament.Rounds.Add(round);
                    try
                    {
                        await SaveTournament();
                    }
                    catch
                    {
                        // The unsaved round is taken out again, so memory matches the file.
                        _tournament.Rounds.Remove(round);
                        throw;
                    }

                    // Round 1 text uses the first-round method and club avoidance. Later rounds
                    // name the Swiss criteria.
                    string pairingMethod = isFirstRound
                        ? (_tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank
                            ? "Players paired by ELO ranking, top half vs bottom half"
                            : "Players paired randomly, top half vs bottom half") + 
                          (_tournament.ClubAvoidance ? " (club avoidance applied)" : "")
                        : $"Players paired using Swiss-system by {pairingMethodText}";

                    MessageBox.Show($"Pairings generated for Round {roundNumber}!\n\n" +
                                  $"{pairingMethod}\n" +
                                  $"{pairings.Count} pairing(s) created\n\n" +
                                  $"Round is in DRAFT mode - review and adjust pairings, then click 'Lock Round'",
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    // The reload turns the previous latest round into a historical tab and puts
                    // the new round on the current pairings tab.
                    LoadTournamentData();

                    // Switch to pairings tab to show the new round
                    MainTabControl.SelectedItem = CurrentPairingsTab;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating pairings:\n\n{ex.Message}\n\n{ex.StackTrace}",
                              "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Locks the latest round after confirmation. After the reload, Lock is hidden, Unlock is
        /// shown and the rows switch to Enter Result.
        /// </summary>
        private async void LockRound_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || _tournament.Rounds.Count == 0) return;

            var currentRound = _tournament.Rounds.Last();
            
            var result = MessageBox.Show(
                $"Lock Round {currentRound.RoundNumber}?\n\n" +
                $"This will finalize the pairings and allow result entry.\n" +
                $"You can unlock the round later if corrections are needed.",
                "Confirm Lock", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The round's own method changes its status. The save and the reload only
                    // happen if it does not throw.
                    currentRound.LockRound();
                    await SaveTournament();

                    MessageBox.Show($"Round {currentRound.RoundNumber} locked! Players can now enter results.",
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error locking round:\n\n{ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Unlocks the latest round after confirmation, which returns the rows to Edit mode on
        /// reload.
        /// </summary>
        private async void UnlockRound_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || _tournament.Rounds.Count == 0) return;

            var currentRound = _tournament.Rounds.Last();
            
            var result = MessageBox.Show(
                $"Unlock Round {currentRound.RoundNumber}?\n\n" +
                $"This will allow you to modify pairings again.\n" +
                $"Results cannot be entered while the round is unlocked.",
                "Confirm Unlock", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // As with locking, the round itself performs the status change, and the save
                    // follows only if that succeeds.
                    currentRound.UnlockRound();
                    await SaveTournament();

                    MessageBox.Show($"Round {currentRound.RoundNumber} unlocked! You can now adjust pairings.",
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error unlocking round:\n\n{ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens the edit dialog for one row of the latest round and records an audit entry when
        /// the dialog reports a change.
        /// </summary>
        private async void EditPairing_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag has to hold the row's PairingDisplay. Any other sender or Tag is
            // ignored and nothing happens.
            if (sender is Button button && button.Tag is PairingDisplay pairingDisplay)
            {
                if (_tournament == null || _tournament.Rounds.Count == 0) return;
                
                var currentRound = _tournament.Rounds.Last();
                
                // Get all registered players
                var allPlayers = _tournament.RegisteredPlayers.ToList();
                
                // Get players who already received a BYE in another pairing
                var pairedPlayerIds = _tournament.Rounds
                    .SelectMany(r => r.Pairings)
                    .Where(p => p.IsBye && p != pairingDisplay.Pairing && p.Player1 != null)
                    .Select(p => p.Player1!.Id)
                    .ToHashSet();
                
                // Find the current top-ranked player (for BYE selection)
                var topRankedPlayerId = _pairingService.GetTopRankedPlayerId(_tournament, currentRound.RoundNumber);

                // The dialog receives the pairing object itself, the set of players who already
                // had a bye in any other pairing of the tournament, and the service's top-ranked
                // player for this round.
                var dialog = new EditPairingDialog(pairingDisplay.Pairing, allPlayers, pairedPlayerIds, topRankedPlayerId);

                // Nothing is logged or saved unless the dialog was accepted and also reports a
                // change.
                if (dialog.ShowDialog() == true && dialog.WasModified)
                {
                    try
                    {
                        // Add audit log entry
                        var oldTable = $"Table {pairingDisplay.TableNumber}: {pairingDisplay.Player1Name} vs {pairingDisplay.Player2Name}";
                        // The old text comes from the display row's names, captured when the grid
                        // was built, and the new text is read from the pairing after the dialog.
                        // This gives the before and after of the edit.
                        var p1Name = pairingDisplay.Pairing.Player1?.Name ?? "Unknown";
                        var p2Name = pairingDisplay.Pairing.IsBye ? "BYE" : (pairingDisplay.Pairing.Player2?.Name ?? "Unknown");
                        var newTable = $"Table {pairingDisplay.TableNumber}: {p1Name} vs {p2Name}";
                        
                        var auditEntry = new PairingAuditLog(
                            currentRound.RoundNumber,
                            $"Edited pairing at table {pairingDisplay.TableNumber}",
                            oldTable,
                            newTable
                        );
                        // The audit entry is added before the save, so the change and its log
                        // entry are written together.
                        _tournament.AddAuditLogEntry(auditEntry);

                        await SaveTournament();

                        MessageBox.Show($"Pairing updated successfully!\n\n" +
                                      $"Table {pairingDisplay.TableNumber} has been updated.",
                                      "Edit Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                        LoadTournamentData();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error updating pairing:\n\n{ex.Message}",
                                      "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the result dialog for one row and reloads the page when the dialog is accepted.
        /// The Tag rules match EditPairing_Click.
        /// </summary>
        private void EnterResult_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PairingDisplay pairingDisplay)
            {
                var resultDialog = new EnterResultDialog(pairingDisplay.Pairing);
                if (resultDialog.ShowDialog() == true)
                {
                    // Pairing was already updated by reference
                    SaveTournamentAsync();
                    // The reload does not wait for the save to finish, so the screen shows the new
                    // result even while the write is still in progress.
                    LoadTournamentData();
                }
            }
        }
        
        /// <summary>
        /// Marks the tournament Completed after confirmation, saves, reloads and shows the
        /// standings.
        /// </summary>
        private async void CompleteTournament_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            var result = MessageBox.Show("Complete the tournament?\n\n" +
                                        "This will finalize all results and change the status to 'Completed'.",
                                        "Confirm Complete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // After the reload, Start, Generate and Complete are all disabled, because
                    // each of them requires a different status.
                    _tournament.Status = TournamentStatus.Completed;
                    await SaveTournament();

                    MessageBox.Show("Tournament completed!\n\n" +
                                  "You can export the final standings from the Tournaments page.",
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    LoadTournamentData();
                    // The same tab is used when the page is opened for an already completed
                    // tournament.
                    MainTabControl.SelectedItem = StandingsTab;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error completing tournament:\n\n{ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// Writes the whole in-memory tournament through a new persistence service. Errors are
        /// passed to the caller, and each caller decides how to report them.
        /// </summary>
        private async Task SaveTournament()
        {
            if (_tournament == null) return;

            var persistence = new TournamentPersistenceService();
            await persistence.SaveTournamentAsync(_tournament);
        }
        
        private async void SaveTournamentAsync()
        {
            // Nothing awaits this method, so a failed save is reported here rather than escaping
            // to the dispatcher.
            try
            {
                await SaveTournament();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving tournament:\n\n{ex.Message}",
                              "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        #region Players Tab
        
        /// <summary>
        /// One row of the players list. Missing values are shown as "-", and the Player reference
        /// is kept so the remove handler can act on the real object.
        /// </summary>
        private class PlayerListItem
        {
            public string Name { get; set; } = string.Empty;
            public string Ranking { get; set; } = string.Empty;
            public string Club { get; set; } = string.Empty;
            public string Faction { get; set; } = string.Empty;
            public Player Player { get; set; } = null!;
            public Visibility RemoveButtonVisibility { get; set; }

            public PlayerListItem(Player player, bool canRemove)
            {
                Name = player.Name;
                // An unranked player shows "-". The sort uses the number itself, not this text.
                Ranking = player.EloRanking?.ToString() ?? "-";
                Club = string.IsNullOrEmpty(player.Club) ? "-" : player.Club;
                Faction = player.Faction;
                Player = player;
                // Set per row from the tournament status, so the remove button appears only during
                // Setup.
                RemoveButtonVisibility = canRemove ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// The chosen sort is kept in fields, so reloading the page keeps the order that the user
        /// picked.
        /// </summary>
        private string _playerSortColumn = "Name";
        private bool _playerSortAscending = true;
        
        /// <summary>
        /// Orders rows by the current column and direction, always with case-insensitive ordinal
        /// comparison, and keeps placeholder values last in both directions.
        /// </summary>
        private IEnumerable<PlayerListItem> GetSortedPlayerItems(IEnumerable<PlayerListItem> items)
        {
            // Unranked players get int.MaxValue going up and int.MinValue going down, so they are
            // last either way. For clubs, "-" becomes a fixed key with a high character code going
            // up, and an empty string going down, which sorts last in descending order.
            return _playerSortColumn switch
            {
                "Ranking" => _playerSortAscending
                    ? items.OrderBy(i => i.Player.EloRanking ?? int.MaxValue)
                    : items.OrderByDescending(i => i.Player.EloRanking ?? int.MinValue),
                "Club" => _playerSortAscending
                    ? items.OrderBy(i => i.Club == "-" ? "\u00FF" : i.Club, StringComparer.OrdinalIgnoreCase)
                    : items.OrderByDescending(i => i.Club == "-" ? "" : i.Club, StringComparer.OrdinalIgnoreCase),
                "Faction" => _playerSortAscending
                    ? items.OrderBy(i => i.Faction, StringComparer.OrdinalIgnoreCase)
                    : items.OrderByDescending(i => i.Faction, StringComparer.OrdinalIgnoreCase),
                _ => _playerSortAscending
                    ? items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                    : items.OrderByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase)
            };
        }
        
        /// <summary>
        /// The active column shows ↑ or ↓ and every other column shows ⇅. An indicator that cannot
        /// be found by name is skipped.
        /// </summary>
        private void UpdatePlayerSortIndicators()
        {
            var indicators = new Dictionary<string, TextBlock?>
            {
                { "Name", FindName("SortIndicator_Name") as TextBlock },
                { "Ranking", FindName("SortIndicator_Ranking") as TextBlock },
                { "Club", FindName("SortIndicator_Club") as TextBlock },
                { "Faction", FindName("SortIndicator_Faction") as TextBlock }
            };
            foreach (var (key, indicator) in indicators)
            {
                if (indicator != null)
                    indicator.Text = key == _playerSortColumn
                        ? (_playerSortAscending ? " ↑" : " ↓")
                        : " ⇅";
            }
        }
        
        /// <summary>
        /// Fills the Players tab. Adding and removing are offered only while the tournament is in
        /// Setup.
        /// </summary>
        private void LoadPlayersTab()
        {
            if (_tournament == null) return;
            
            // Can only modify players if tournament is in Setup status
            bool canModify = _tournament.Status == TournamentStatus.Setup;
            AddPlayersButton.Visibility = canModify ? Visibility.Visible : Visibility.Collapsed;
            
            // Update player count
            int count = _tournament.RegisteredPlayers.Count;
            // Produces "1 player registered" for one player and "0 players registered" or "3
            // players registered" otherwise.
            PlayersTabCountText.Text = $"{count} player{(count != 1 ? "s" : "")} registered";
            
            // Populate player list
            var playerItems = _tournament.RegisteredPlayers
                .Select(p => new PlayerListItem(p, canModify))
                .ToList();
            
            // The list is sorted with the saved column and direction before it is shown.
            PlayersTabList.ItemsSource = GetSortedPlayerItems(playerItems).ToList();
            UpdatePlayerSortIndicators();
        }
        
        /// <summary>
        /// Clicking the same column header flips the direction, and clicking another column sorts
        /// by it ascending. Only the list is rebuilt, nothing is saved.
        /// </summary>
        private void PlayerHeader_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;
            // The header button's Tag holds the column key. A key that none of the four cases
            // handles sorts by name, and no indicator is highlighted.
            if (sender is Button { Tag: string column })
            {
                if (column == _playerSortColumn)
                    _playerSortAscending = !_playerSortAscending;
                else
                {
                    _playerSortColumn = column;
                    _playerSortAscending = true;
                }
                
                bool canModify = _tournament.Status == TournamentStatus.Setup;
                var playerItems = _tournament.RegisteredPlayers
                    .Select(p => new PlayerListItem(p, canModify))
                    .ToList();
                
                PlayersTabList.ItemsSource = GetSortedPlayerItems(playerItems).ToList();
                UpdatePlayerSortIndicators();
            }
        }
        
        private async void AddPlayers_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;
            
            // The dialog receives the current registrations, and its window owner is set so it
            // opens over this page's window.
            var dialog = new SelectPlayersDialog(_tournament.RegisteredPlayers)
            {
                Owner = Window.GetWindow(this)
            };
            
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Add selected players to tournament
                    foreach (var player in dialog.SelectedPlayers)
                    {
                        // All selected players are registered first and saved once at the end. If
                        // a registration throws, the players already added stay in memory without
                        // being saved.
                        _tournament.RegisterPlayer(player);
                    }

                    // Saving and reloading update the count, the list and the overview together.
                    await SaveTournament();
                    LoadTournamentData(); // Reload to update everything
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error adding players:\n\n{ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// Removes the player held in the button's Tag after confirmation, then saves and reloads.
        /// </summary>
        private async void RemovePlayer_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;
            
            if (sender is Button button && button.Tag is PlayerListItem playerItem)
            {
                var result = MessageBox.Show($"Remove {playerItem.Player.Name} from the tournament?",
                                            "Confirm Remove",
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The tournament's own method removes the registration. Standings
                        // afterwards ignore any pairings that still name this player.
                        _tournament.UnregisterPlayer(playerItem.Player);
                        await SaveTournament();
                        LoadTournamentData(); // Reload everything
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error removing player:\n\n{ex.Message}",
                                      "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
        
        #endregion

        /// <summary>
        /// Per-tournament file transfer: writes a single self-contained .sagatourney file the
        /// organiser can move to another system / copy to another computer.
        /// </summary>
        private async void ExportTournamentFile_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            try
            {
                // The regular save runs first, so the stored copy matches what is exported. A
                // failed save stops the export and goes to the catch below.
                await SaveTournament();

                // The suggested file name comes from the transfer service, and the dialog opens in
                // the Downloads folder under the user profile.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Tournament",
                    FileName = TournamentTransferService.BuildExportFileName(_tournament),
                    DefaultExt = ".sagatourney",
                    Filter = "QUAVADOR Tournament Export (*.sagatourney)|*.sagatourney|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
                };

                // Cancelling the dialog ends the export without showing any message.
                if (saveDialog.ShowDialog() != true) return;

                var transferService = new TournamentTransferService();
                // The path returned by the service is the one reported to the user, split into
                // file name and folder.
                string exportPath = await transferService.ExportTournamentAsync(_tournament, saveDialog.FileName);

                MessageBox.Show(
                    $"Tournament exported successfully!\n\n" +
                    $"File: {Path.GetFileName(exportPath)}\n" +
                    $"Location: {Path.GetDirectoryName(exportPath)}\n\n" +
                    $"This file contains the whole tournament and can be imported on " +
                    $"another system or kept as a backup.",
                    "Export Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting tournament:\n\n{ex.Message}",
                               "Error",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Goes back to a new Tournaments page. Nothing is saved here, because every change was
        /// already saved when it was made.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                // This only happens when the hosting window is a MainWindow. In any other window
                // the click does nothing.
                var tournamentsPage = new TournamentsPage();
                mainWindow.MainContent.Content = tournamentsPage;
                mainWindow.ContentHeaderText.Text = "Tournaments";
            }
        }
        
        #region Helper Classes
        
        /// <summary>
        /// A fixed snapshot of one pairing for grid binding. Its texts are computed once in the
        /// constructor, so a changed pairing only shows up after a new one is built.
        /// </summary>
        private class PairingDisplay
        {
            public Pairing Pairing { get; set; }
            public int TableNumber { get; set; }
            public string Player1Name { get; set; }
            public string Player2Name { get; set; }
            public string ResultText { get; set; }

            public PairingDisplay(Pairing pairing, int tableNumber)
            {
                Pairing = pairing;
                TableNumber = tableNumber;
                Player1Name = pairing.Player1?.Name ?? "Unknown";
                // A bye always shows "BYE" whatever Player2 holds. A missing player shows
                // "Unknown".
                Player2Name = pairing.IsBye ? "BYE" : (pairing.Player2?.Name ?? "Unknown");

                // Scores are left out while the result is Pending. Otherwise the text has the form
                // " (12-8 VP, MP: 3-1)", always in Player 1 to Player 2 order.
                string score = pairing.Result == PairingResult.Pending
                    ? string.Empty
                    : $" ({pairing.Player1VictoryPoints}-{pairing.Player2VictoryPoints} VP, MP: {pairing.Player1MassacrePoints}-{pairing.Player2MassacrePoints})";

                // A decided result names the winner. For example, a Player 2 win shows "✅", then
                // Player 2's name, then "Won" and the score.
                ResultText = pairing.Result switch
                {
                    PairingResult.Pending => "⏳ Pending",
                    PairingResult.Player1Win => $"✅ {pairing.Player1?.Name ?? "Unknown"} Won{score}",
                    PairingResult.Player2Win => $"✅ {pairing.Player2?.Name ?? "Unknown"} Won{score}",
                    PairingResult.Draw => $"🤝 Draw{score}",
                    _ => "Unknown"
                };
            }
        }
        
        /// <summary>
        /// One standings row. It is filled by CalculateStandings, which then sets Rank after
        /// sorting.
        /// </summary>
        private class StandingDisplay
        {
            public int Rank { get; set; }
            public Guid PlayerId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Faction { get; set; } = string.Empty;
            /// <summary>
            /// VP is a decimal while the other totals are whole numbers, so the ranking keys in
            /// NormalizePairingOrder use decimal for all three totals.
            /// </summary>
            public decimal TotalVP { get; set; }
            public int TotalMP { get; set; }
            public int TotalMPAgainst { get; set; }
            public int TotalPoints { get; set; }
            public int Wins { get; set; }
            public int Draws { get; set; }
            public int Losses { get; set; }
            public int GamesPlayed { get; set; }
            public int WarlordKills { get; set; }
        }
        
        #endregion
    }
}
