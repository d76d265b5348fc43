/*
 * Drives the page for one open tournament: it shows header stats, an overview, the latest round's
 * editable pairing grid, one read-only tab per earlier round, the standings, the audit log and the
 * player roster, and it runs the handlers that change them. Most handlers follow the same order:
 * check state, confirm with a message box, change the shared Tournament object, await
 * SaveTournament, then call LoadTournamentData, which rebuilds every tab from that object. New
 * rounds come from SwissPairingService and are reordered by NormalizePairingOrder using the same
 * ranking as CalculateStandings. Each new round starts as Draft, and locking, result entry and
 * completion move it on from there. The Players tab keeps its own sort state, and each row offers
 * Remove, Drop or Reinstate depending on the tournament's status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using MiteRa.Models;
using MiteRa.Services;
using MiteRa.Utils;
using MiteRa.Persistence;

namespace MiteRa.Pages
{
    public partial class ActiveTournamentPage : UserControl
    {
        /// <summary>
        /// The tournament being shown and edited. Handlers change this one object and then persist
        /// it through SaveTournament. The constructor sets it, yet each method still returns early
        /// when it is null.
        /// </summary>
        private Tournament? _tournament;
        private string? _tournamentFilePath;
        /// <summary>
        /// Created once in the constructor. It builds each new round and finds the top-ranked
        /// player passed to the edit dialog.
        /// </summary>
        private SwissPairingService? _pairingService;
        /// <summary>
        /// Tabs that RefreshRoundTabs inserted for earlier rounds. They are kept here so the next
        /// refresh can remove exactly those tabs and leave the tabs defined in XAML alone.
        /// </summary>
        private readonly List<TabItem> _historicalRoundTabs = new();

        // Players tab sorting state
        private string _playerSortColumn = "Name";
        /// <summary>
        /// Together with _playerSortColumn this is the Players tab sort. It lives only on this page
        /// instance, so it starts again at Name ascending whenever a new page is built.
        /// </summary>
        private bool _playerSortAscending = true;

        /// <summary>
        /// Stores the tournament, builds the pairing service and fills every tab at once.
        /// InitializeComponent must run first because LoadTournamentData writes to the named XAML
        /// elements.
        /// </summary>
        public ActiveTournamentPage(Tournament tournament, string filePath)
        {
            InitializeComponent();
            _tournament = tournament;
            _tournamentFilePath = filePath;
            _pairingService = new SwissPairingService();

            LoadTournamentData();

            // Route completed tournaments straight to the results
            if (_tournament?.Status == TournamentStatus.Completed)
            {
                // The tab is selected after loading, so the standings grid is already filled when
                // it appears.
                MainTabControl.SelectedItem = StandingsTab;
            }
        }

        /// <summary>
        /// Central refresh called after every change. It writes the header and stat cards, then
        /// rebuilds each tab from the tournament, so handlers never patch single controls.
        /// UpdateButtonStates also reaches LoadCurrentRoundPairings through UpdateRoundStatusUI, in
        /// addition to the direct call further down.
        /// </summary>
        private void LoadTournamentData()
        {
            if (_tournament == null) return;

            // Header
            TournamentNameText.Text = _tournament.Name;
            TournamentDateText.Text = $"Date: {_tournament.Date:yyyy-MM-dd}";
            TournamentStatusText.Text = $"Status: {_tournament.Status}";

            // The header packs all pairing settings into one line. For example, an ELO first round
            // with club avoidance, Wins pairing and a VP winner gives 'Pairing: R1 ELO Rank + Club
            // Avoid, then Wins • Winner: Victory Points'.
            string firstRoundMethod = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank ? "ELO Rank" : "Random";
            if (_tournament.ClubAvoidance)
                firstRoundMethod += " + Club Avoid";
            // Unlisted values fall to the default arm: Wins here, and Victory Points for the win
            // condition below.
            string pairingCriteria = _tournament.PairingCriteria switch
            {
                SwissPairingCriteria.VictoryPoints => "Victory Points",
                SwissPairingCriteria.MassacrePoints => "Massacre Points",
                _ => "Wins"
            };
            string winCondition = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins",
                WinCondition.MassacrePoints => "Massacre Points",
                _ => "Victory Points"
            };
            PairingMethodText.Text = $"Pairing: R1 {firstRoundMethod}, then {pairingCriteria} • Winner: {winCondition}";

            // Status colour: orange for Setup, green for InProgress, blue for Completed and grey
            // for anything else.
            TournamentStatusText.Foreground = _tournament.Status switch
            {
                TournamentStatus.Setup => new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                TournamentStatus.InProgress => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                TournamentStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                _ => new SolidColorBrush(Color.FromRgb(127, 140, 141))
            };

            // Stat cards
            int droppedCount = _tournament.RegisteredPlayers.Count(p => _tournament.IsDropped(p.Id));
            // Dropped players are still registered, so they are subtracted from the headline count
            // and shown separately. For example, 10 registered with 2 dropped reads '8 (+2
            // dropped)'.
            PlayerCountText.Text = droppedCount > 0
                ? $"{_tournament.RegisteredPlayers.Count - droppedCount} (+{droppedCount} dropped)"
                : _tournament.RegisteredPlayers.Count.ToString();
            // Rounds.Count counts every generated round, a Draft one included. After pairing round
            // 3 of 5 this reads '3/5' even before any result is in.
            CurrentRoundText.Text = $"{_tournament.Rounds.Count}/{_tournament.NumberOfRounds}";

            int totalMatches = _tournament.Rounds.Sum(r => r.Pairings.Count);
            // A match counts as completed once its result is anything but Pending. Byes are
            // ordinary pairings here and are included in both totals.
            int completedMatches = _tournament.Rounds.Sum(r => r.Pairings.Count(p => p.Result != PairingResult.Pending));
            MatchesText.Text = $"{completedMatches}/{totalMatches}";

            // Overview tab
            PopulateOverviewTab();

            // Update button states
            UpdateButtonStates();

            // Refresh the round pairing tabs (current + historical)
            RefreshRoundTabs();

            // Players tab
            LoadPlayersTab();

            // Load current round pairings
            LoadCurrentRoundPairings();

            // Load standings
            LoadStandings();

            // Load audit log
            LoadAuditLog();
        }

        /// <summary>
        /// Fills the Overview tab with longer forms of the settings shown in the header, plus the
        /// full roster with dropped players tagged.
        /// </summary>
        private void PopulateOverviewTab()
        {
            if (_tournament == null) return;

            string firstRoundMethod = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank ? "ELO Rank" : "Random";
            if (_tournament.ClubAvoidance)
                firstRoundMethod += " (with club avoidance)";

            string pairingCriteria = _tournament.PairingCriteria switch
            {
                SwissPairingCriteria.VictoryPoints => "Victory Points",
                SwissPairingCriteria.MassacrePoints => "Massacre Points",
                _ => "Wins (Tournament Points: 3/1/0)"
            };
            string winCondition = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins (Tournament Points: 3/1/0)",
                WinCondition.MassacrePoints => "Massacre Points",
                _ => "Victory Points"
            };

            OverviewNameText.Text = _tournament.Name;
            OverviewDateText.Text = _tournament.Date.ToString("yyyy-MM-dd");
            OverviewRoundsText.Text = _tournament.NumberOfRounds.ToString();
            OverviewFirstRoundText.Text = firstRoundMethod;
            OverviewPairingCriteriaText.Text = pairingCriteria;
            OverviewWinConditionText.Text = winCondition;
            // Lists every registered player in registration order. For example, three players with
            // the second one dropped reads '3 registered — A, B (dropped), C'.
            OverviewPlayersText.Text = $"{_tournament.RegisteredPlayers.Count} registered — " +
                string.Join(", ", _tournament.RegisteredPlayers.Select(p =>
                    _tournament.IsDropped(p.Id) ? $"{p.Name} (dropped)" : p.Name));

            // Only the explanatory text changes with the first-round method. The pairing itself is
            // done by SwissPairingService.
            OverviewRound1Run.Text = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank
                ? "• Round 1: Top half vs bottom half by ELO rank (unranked = 1500)"
                : "• Round 1: Top half vs bottom half after a random shuffle";
            OverviewRounds2Run.Text = $"• Rounds 2+: Players paired by {pairingCriteria}";
        }

        /// <summary>
        /// Enables the tournament-level buttons from the status and round progress, then refreshes
        /// the round-level controls.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (_tournament == null) return;

            // Start button - enabled if status is Setup
            StartTournamentButton.IsEnabled = _tournament.Status == TournamentStatus.Setup;

            // Generate Pairings - enabled if InProgress and (no rounds OR all previous rounds complete)
            bool canGeneratePairings = _tournament.Status == TournamentStatus.InProgress &&
                                       _tournament.Rounds.Count < _tournament.NumberOfRounds;

            // Only the latest round is inspected, and a round with no pairings passes because All
            // is true on an empty list. Example: InProgress with 3 of 5 rounds and one Pending
            // pairing in round 3 keeps the button disabled until that result is entered.
            if (_tournament.Rounds.Count > 0)
            {
                var lastRound = _tournament.Rounds.Last();
                bool allPreviousComplete = lastRound.Pairings.All(p => p.Result != PairingResult.Pending);
                canGeneratePairings = canGeneratePairings && allPreviousComplete;
            }

            GeneratePairingsButton.IsEnabled = canGeneratePairings;

            // Complete button - enabled only if tournament is InProgress and all rounds have all results entered
            bool allRoundsComplete = _tournament.Rounds.Count == _tournament.NumberOfRounds &&
                                    _tournament.Rounds.All(r => r.Pairings.All(p => p.Result != PairingResult.Pending));

            CompleteTournamentButton.IsEnabled = _tournament.Status == TournamentStatus.InProgress && allRoundsComplete;

            // Round button states
            UpdateRoundStatusUI();
        }

        /// <summary>
        /// Shows the state of the latest round only, plus the buttons that apply to it. With no
        /// rounds yet, every round control is hidden.
        /// </summary>
        private void UpdateRoundStatusUI()
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
            {
                RoundStatusText.Text = "Round Status: No Round";
                PrintPairingsButton.Visibility = Visibility.Collapsed;
                DiscardDraftButton.Visibility = Visibility.Collapsed;
                LockRoundButton.Visibility = Visibility.Collapsed;
                UnlockRoundButton.Visibility = Visibility.Collapsed;
                DraftModeWarning.Visibility = Visibility.Collapsed;
                return;
            }

            var currentRound = _tournament.Rounds.Last();
            RoundStatusText.Text = $"Round {currentRound.RoundNumber} Status: {currentRound.Status}";
            RoundStatusText.Foreground = currentRound.Status switch
            {
                RoundStatus.Draft => new SolidColorBrush(Color.FromRgb(255, 193, 7)),      // Yellow
                RoundStatus.Locked => new SolidColorBrush(Color.FromRgb(76, 175, 80)),     // Green
                RoundStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Blue
                _ => new SolidColorBrush(Color.FromRgb(127, 140, 141))                     // Gray
            };

            // Print button is always available once there's a pairing sheet to print
            PrintPairingsButton.Visibility = currentRound.Pairings.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Discard/re-pair is only possible while the round is still a Draft
            DiscardDraftButton.Visibility = _tournament.CanDiscardLatestRound
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Lock button - only in Draft mode
            LockRoundButton.Visibility = currentRound.Status == RoundStatus.Draft
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Unlock button - only when Locked
            UnlockRoundButton.Visibility = currentRound.Status == RoundStatus.Locked
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Draft mode warning
            DraftModeWarning.Visibility = currentRound.Status == RoundStatus.Draft
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Update action buttons in rows
            UpdatePairingActionButtons(currentRound.Status);
        }

        /// <summary>
        /// Reloads the pairing grid. LoadCurrentRoundPairings then schedules
        /// UpdateRowButtonVisibility with the latest round's status, which is where the per-row
        /// buttons are actually set.
        /// </summary>
        private void UpdatePairingActionButtons(RoundStatus status)
        {
            // Buttons would be shown/hidden based on round status
            // (Edit button only in Draft, Enter Result only in Locked)
            // This is handled in LoadCurrentRoundPairings when creating the display
            LoadCurrentRoundPairings();
        }

        /// <summary>
        /// Binds the latest round's pairings to the editable grid as PairingDisplay rows. Earlier
        /// rounds get their own tabs from CreateHistoricalRoundTab instead.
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

            // Each row wraps the round's own Pairing object, so dialogs opened from a row receive
            // that object itself. The row's display strings are fixed when the row is built and
            // change only on the next reload.
            var pairingDisplays = currentRound.Pairings.Select(p => new PairingDisplay(p, p.TableNumber)).ToList();
            PairingsDataGrid.ItemsSource = pairingDisplays;

            if (pairingDisplays.Count > 0)
            {
                PairingsDataGrid.Visibility = Visibility.Visible;
                NoPairingsMessage.Visibility = Visibility.Collapsed;

                // Update row visibility based on round status after layout completes
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs at Loaded priority, after the new ItemsSource has been laid out. The
                    // row buttons live inside generated row containers, which do not exist yet at
                    // the moment ItemsSource is assigned.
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
        /// Updates the visibility of Edit and Enter Result buttons for each row based on round status.
        /// Must be called after containers are generated.
        /// </summary>
        private void UpdateRowButtonVisibility(RoundStatus status)
        {
            // Queues a further pass at Background priority, which is below Loaded. Inside it,
            // UpdateLayout is forced so the rows have containers before they are searched.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    PairingsDataGrid.UpdateLayout();

                    foreach (var item in PairingsDataGrid.Items)
                    {
                        // ContainerFromItem returns null for a row that has no generated
                        // container, such as one virtualized off screen. Such rows are left
                        // untouched.
                        if (PairingsDataGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                        {
                            var enterResultBtn = FindVisualChild<Button>(row, "EnterResultBtn");
                            var editBtn = FindVisualChild<Button>(row, "EditBtn");

                            // A Draft round allows editing but not results. Any other status,
                            // Locked or Completed, shows Enter Result and hides Edit.
                            if (status == RoundStatus.Draft)
                            {
                                if (enterResultBtn != null)
                                    enterResultBtn.Visibility = Visibility.Collapsed;
                                if (editBtn != null)
                                    editBtn.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                if (enterResultBtn != null)
                                    enterResultBtn.Visibility = Visibility.Visible;
                                if (editBtn != null)
                                    editBtn.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                })
            );
        }

        /// <summary>
        /// SelectionChanged bubbles up from selectors inside the tabs, such as the data grids.
        /// e.Source is checked so that only a tab control itself switching to the pairing tab
        /// triggers this.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source is TabControl tabControl && tabControl.SelectedItem == CurrentPairingsTab)
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Waits 150 ms so the tab content can load and lay out before the row buttons
                    // are searched. UpdateRowButtonVisibility then adds its own
                    // Background-priority pass on top of this delay.
                    await System.Threading.Tasks.Task.Delay(150);
                    // The tournament is read again after the delay, so a round generated or
                    // discarded in the meantime is taken into account.
                    if (_tournament != null && _tournament.Rounds.Count > 0)
                    {
                        var currentRound = _tournament.Rounds.Last();
                        UpdateRowButtonVisibility(currentRound.Status);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Keeps a tab per past round (read only pairing sheets) alongside the always
        /// present editable round tab, whose header names the latest round.
        /// </summary>
        private void RefreshRoundTabs()
        {
            // The previously inserted tabs are removed first so that repeated refreshes don't
            // stack up. Without this, each reload would add another copy of every past round.
            foreach (var tab in _historicalRoundTabs)
                MainTabControl.Items.Remove(tab);
            _historicalRoundTabs.Clear();

            if (_tournament == null) return;

            var rounds = _tournament.Rounds;
            // The editable tab always stands for the latest round, whatever its status. With three
            // rounds its header reads 'Round 3'.
            CurrentPairingsTab.Header = rounds.Count > 0
                ? $"⚔️ Round {rounds.Last().RoundNumber}"
                : "⚔️ Pairings";

            // Insert one tab per past round, chronological, right after the first tab
            for (int i = 0; i < rounds.Count - 1; i++)
            {
                // Every round but the last gets a read-only tab at index 1 + i. With rounds 1 to
                // 3, the tabs for rounds 1 and 2 land at positions 1 and 2, in order, right after
                // the first tab.
                var historicalTab = CreateHistoricalRoundTab(rounds[i]);
                _historicalRoundTabs.Add(historicalTab);
                MainTabControl.Items.Insert(1 + i, historicalTab);
            }
        }

        /// <summary>
        /// Builds a self-contained read-only tab in code. It has a header with the status and a
        /// print button, above a non-editable grid bound to the same PairingDisplay rows as the
        /// live tab.
        /// </summary>
        private TabItem CreateHistoricalRoundTab(Round round)
        {
            var darkColor = new SolidColorBrush(Color.FromRgb(44, 62, 80));
            var borderColor = new SolidColorBrush(Color.FromRgb(189, 195, 199));
            var mutedColor = new SolidColorBrush(Color.FromRgb(127, 140, 141));

            // A Draft round falls to the muted grey.
            var statusColor = round.Status switch
            {
                RoundStatus.Locked => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                RoundStatus.Completed => new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                _ => mutedColor
            };

            var headerText = new TextBlock
            {
                Text = $"Round {round.RoundNumber} Pairings",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = darkColor,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var statusText = new TextBlock
            {
                Text = $"Round {round.RoundNumber} Status: {round.Status}",
                FontSize = 14,
                Foreground = statusColor
            };

            var headerStack = new StackPanel();
            headerStack.Children.Add(headerText);
            headerStack.Children.Add(statusText);

            // Print / PDF shortcut for this round's pairings
            var printButton = new Button
            {
                Content = "🖨️ Print / PDF",
                Background = darkColor,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(5),
                ToolTip = $"Preview Round {round.RoundNumber}'s pairings, then save as PDF or print",
                VerticalAlignment = VerticalAlignment.Top
            };
            // The lambda captures this round, so each historical tab prints its own round rather
            // than the latest one.
            printButton.Click += (_, _) => ShowPairingSheet(round);

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 15) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(headerStack, 0);
            Grid.SetColumn(printButton, 1);
            headerGrid.Children.Add(headerStack);
            headerGrid.Children.Add(printButton);

            // These grids are created at runtime, so their column header styling is built here as
            // a Style with setters instead of coming from the page XAML.
            var headerStyle = new Style(typeof(DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, darkColor));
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
                RowHeight = 45,
                FontSize = 13,
                Background = Brushes.White,
                BorderBrush = borderColor,
                BorderThickness = new Thickness(1),
                ColumnHeaderStyle = headerStyle
            };
            // Columns bind to PairingDisplay by property name. Renaming those properties breaks
            // these bindings at runtime rather than at compile time.
            grid.Columns.Add(new DataGridTextColumn { Header = "Table", Binding = new Binding("TableNumber"), Width = new DataGridLength(70) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Player 1", Binding = new Binding("Player1Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Player 2", Binding = new Binding("Player2Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Result", Binding = new Binding("ResultText"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
            // The rows are a snapshot taken now. Later edits show up here only because the tab is
            // rebuilt on every LoadTournamentData.
            grid.ItemsSource = round.Pairings.Select(p => new PairingDisplay(p, p.TableNumber)).ToList();

            // Despite the name this is a two-row Grid. The header takes its natural height and the
            // data grid fills the remaining height.
            var stackPanel = new Grid { Margin = new Thickness(20) };
            stackPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stackPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(headerGrid, 0);
            Grid.SetRow(grid, 1);
            stackPanel.Children.Add(headerGrid);
            stackPanel.Children.Add(grid);

            // The Tag marks the tab as a historical round. RefreshRoundTabs finds these tabs
            // through _historicalRoundTabs, not through this tag.
            return new TabItem
            {
                Header = $"Round {round.RoundNumber}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Tag = "HistoricalRound",
                Content = stackPanel
            };
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T with
        /// the given Name, or null. Named buttons inside a row template are found this way because
        /// template names are not exposed as page fields.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T element && element.Name == name)
                {
                    return element;
                }

                // Recurses into every child, including ones of the wrong type, since the target
                // may sit deep inside panels and borders.
                var result = FindVisualChild<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the tie-break order for the current win condition and binds freshly computed
        /// standings to the grid.
        /// </summary>
        private void LoadStandings()
        {
            if (_tournament == null) return;

            // Explain the current tie-break ladder (changes with the Winner criterion)
            StandingsRankedByText.Text = _tournament.WinCondition switch
            {
                WinCondition.Wins => "Wins (TP) → Victory Points (VP) → Massacre Points (MP)",
                WinCondition.MassacrePoints => "Massacre Points (MP) → Victory Points (VP) → Wins (TP)",
                _ => "Victory Points (VP) → Massacre Points (MP) → Wins (TP)"
            };

            // Standings are recomputed every time, so dropped players show up
            // (tagged "(Dropped)") until reinstated.
            var standings = CalculateStandings();
            StandingsDataGrid.ItemsSource = standings;
        }

        /// <summary>
        /// One row of the standings table.
        /// </summary>
        private class StandingDisplay
        {
            public int Rank { get; set; }
            public Guid PlayerId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Faction { get; set; } = string.Empty;
            public decimal TotalVP { get; set; }
            public int TotalMP { get; set; }
            /// <summary>
            /// Massacre points conceded, taken as a whole from the tournament rather than summed
            /// from the pairings loop.
            /// </summary>
            public int TotalMPAgainst { get; set; }
            public int TotalPoints { get; set; }
            public int Wins { get; set; }
            public int Draws { get; set; }
            public int Losses { get; set; }
            /// <summary>
            /// Counts every pairing this player took part in that its round lets count, byes
            /// included, whatever the result.
            /// </summary>
            public int GamesPlayed { get; set; }
            /// <summary>
            /// Also fetched from the tournament as a total, not accumulated per pairing.
            /// </summary>
            public int WarlordKills { get; set; }
        }

        /// <summary>
        /// Builds one row per registered player, adds up every counted pairing, then orders the
        /// rows by the win condition's ladder and numbers the ranks. NormalizePairingOrder reuses
        /// this result so that tables follow the same ranking.
        /// </summary>
        private List<StandingDisplay> CalculateStandings()
        {
            if (_tournament == null)
                return new List<StandingDisplay>();

            var standings = new Dictionary<Guid, StandingDisplay>();

            // Tally every registered player, including anyone dropped part way through
            foreach (var player in _tournament.RegisteredPlayers)
            {
                // Every registered player gets a row up front, so someone with no counted games
                // still appears, with zero totals.
                standings[player.Id] = new StandingDisplay
                {
                    PlayerId = player.Id,
                    Name = _tournament.IsDropped(player.Id) ? $"{player.Name} (Dropped)" : player.Name,
                    Faction = player.Faction,
                    TotalVP = 0m,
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

            // Calculate stats from all pairings
            foreach (var round in _tournament.Rounds)
            {
                foreach (var pairing in round.Pairings)
                {
                    // Skip pairings the round says don't count toward standings
                    if (!round.CountsTowardStandings(pairing)) continue;
                    // Skip if player data is invalid
                    if (pairing.Player1 == null) continue;

                    // Ensure player1 exists in standings
                    if (!standings.ContainsKey(pairing.Player1.Id)) continue;

                    // Player 1 is credited with the game, its VP and its MP before the result is
                    // looked at. Both sides of a played pairing therefore get their points
                    // whatever the outcome.
                    var player1Stats = standings[pairing.Player1.Id];
                    player1Stats.GamesPlayed++;
                    player1Stats.TotalVP += pairing.Player1VictoryPoints;
                    player1Stats.TotalMP += pairing.Player1MassacrePoints;

                    // A bye is a win worth 3 tournament points for Player 1, and no opponent row
                    // is touched. Its VP and MP were already added above.
                    if (pairing.IsBye)
                    {
                        player1Stats.Wins++;
                        player1Stats.TotalPoints += 3;
                    }
                    else if (pairing.Player2 != null && standings.ContainsKey(pairing.Player2.Id))
                    {
                        // When Player 2 is null or not registered and the pairing isn't a bye,
                        // Player 1 keeps the game, VP and MP added above but gets no win, draw or
                        // loss.
                        var player2Stats = standings[pairing.Player2.Id];
                        player2Stats.GamesPlayed++;
                        player2Stats.TotalVP += pairing.Player2VictoryPoints;
                        player2Stats.TotalMP += pairing.Player2MassacrePoints;

                        // Tournament points are 3 for a win, 1 for a draw and 0 for a loss, so a
                        // 2-1-0 record gives 7 TP. A Pending result matches no case and adds no
                        // W/D/L, though the game itself was already counted above.
                        switch (pairing.Result)
                        {
                            case PairingResult.Player1Win:
                                player1Stats.Wins++;
                                player1Stats.TotalPoints += 3;
                                player2Stats.Losses++;
                                break;

                            case PairingResult.Player2Win:
                                player2Stats.Wins++;
                                player2Stats.TotalPoints += 3;
                                player1Stats.Losses++;
                                break;

                            case PairingResult.Draw:
                                player1Stats.Draws++;
                                player1Stats.TotalPoints += 1;
                                player2Stats.Draws++;
                                player2Stats.TotalPoints += 1;
                                break;
                        }
                    }
                }
            }

            // Order according to the best-of criterion: whichever axis decides who wins
            // is the primary rank, then the remaining axes as tie-breakers.
            IOrderedEnumerable<StandingDisplay> ordered = _tournament.WinCondition switch
            {
                WinCondition.Wins => standings.Values
                    .OrderByDescending(s => s.TotalPoints)
                    .ThenByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalMP),
                WinCondition.MassacrePoints => standings.Values
                    .OrderByDescending(s => s.TotalMP)
                    .ThenByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalPoints),
                _ => standings.Values  // Default: Victory Points
                    .OrderByDescending(s => s.TotalVP)
                    .ThenByDescending(s => s.TotalMP)
                    .ThenByDescending(s => s.TotalPoints)
            };

            // LINQ ordering is stable, so players level on all three keys keep their registration
            // order. Example under Wins: A with 7 TP and 40 VP ranks above B with 7 TP and 35 VP,
            // and B ranks above C with 6 TP and 60 VP.
            var result = ordered.ToList();

            // Add rank
            for (int i = 0; i < result.Count; i++)
            {
                // Ranks are list positions, so tied players still get distinct numbers such as 1,
                // 2 and 3.
                result[i].Rank = i + 1;
            }

            return result;
        }

        /// <summary>
        /// Puts the higher-ranked player of each pairing on the Player 1 side, then orders
        /// the tables by the Player 1 ranking (highest first) with the BYE last and
        /// renumbers them. Results are swapped with their players, never changed.
        /// </summary>
        private void NormalizePairingOrder(List<Pairing> pairings)
        {
            if (_tournament == null) return;

            // Current standings, so every pairing player can be compared (same ordering
            // rule as the live standings).
            var standingByPlayer = CalculateStandings()
                .ToDictionary(s => s.PlayerId);

            // Ranking keys in the order the win condition ranks them, then ELO.
            // A missing player ranks below everyone, a player without standing at zero.
            (decimal primary, decimal secondary, decimal tertiary, int elo) Values(Player? player)
            {
                // A null side gets -1 on every key, so it compares below a real player's zero or
                // positive totals.
                if (player == null)
                    return (-1m, -1m, -1m, -1);
                // A player without an ELO ranking compares as 0 on the last key.
                int elo = player.EloRanking ?? 0;
                // A player missing from the standings, for example one who isn't registered, gets
                // zero totals but keeps their ELO for the final tie-break.
                if (!standingByPlayer.TryGetValue(player.Id, out var standing))
                    return (0m, 0m, 0m, elo);
                // The keys follow the same ladder as CalculateStandings: under Wins that is TP,
                // then VP, then MP. ELO only breaks a full tie.
                return _tournament!.WinCondition switch
                {
                    WinCondition.Wins => ((decimal)standing.TotalPoints, standing.TotalVP, (decimal)standing.TotalMP, elo),
                    WinCondition.MassacrePoints => ((decimal)standing.TotalMP, standing.TotalVP, (decimal)standing.TotalPoints, elo),
                    _ => (standing.TotalVP, (decimal)standing.TotalMP, (decimal)standing.TotalPoints, elo)
                };
            }

            // Returns a positive number when a outranks b, comparing keys in order and stopping at
            // the first difference. Example under Wins: 6 TP and 50 VP against 6 TP and 45 VP ties
            // on TP, then 50 beats 45 on VP, so a ranks higher.
            int CompareSides(Player? a, Player? b)
            {
                var (ap, asec, at, ae) = Values(a);
                var (bp, bsec, bt, be) = Values(b);
                int byPrimary = ap.CompareTo(bp); if (byPrimary != 0) return byPrimary;
                int bySecondary = asec.CompareTo(bsec); if (bySecondary != 0) return bySecondary;
                int byTertiary = at.CompareTo(bt); if (byTertiary != 0) return byTertiary;
                return ae.CompareTo(be);
            }

            foreach (var p in pairings)
            {
                // Byes and one-sided pairings stay as they are, since there is no opponent to swap
                // with.
                if (p.IsBye || p.Player2 == null) continue;
                // Sides are swapped only when Player 2 strictly outranks Player 1. On a full tie,
                // ELO included, the pairing keeps the service's order.
                if (CompareSides(p.Player2, p.Player1) > 0)
                {
                    // Player 2 outranks Player 1 — swap sides, keep each player's own numbers
                    SwapPairingSides(p);
                }
            }

            // Reorder and renumber tables: highest-ranked Player 1 first, BYE last.
            var ordered = pairings
                .OrderBy(p => p.IsBye)
                .ThenByDescending(p => Values(p.Player1).primary)
                .ThenByDescending(p => Values(p.Player1).secondary)
                .ThenByDescending(p => Values(p.Player1).tertiary)
                .ThenByDescending(p => Values(p.Player1).elo)
                .ToList();

            // The caller's list is refilled in place, so GenerateNextRoundAsync sees the new order
            // without a return value. Non-byes sort first and tables are renumbered from 1, so
            // four games plus a bye become tables 1 to 4 with the bye at table 5.
            pairings.Clear();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].TableNumber = i + 1;
                pairings.Add(ordered[i]);
            }
        }

        /// <summary>
        /// Moves each player together with their own scores, so the swap changes only which side
        /// they sit on. A Player1Win becomes a Player2Win and vice versa, while Draw and Pending
        /// stay as they are.
        /// </summary>
        private static void SwapPairingSides(Pairing p)
        {
            (p.Player1, p.Player2) = (p.Player2, p.Player1);
            (p.Player1MassacrePoints, p.Player2MassacrePoints) = (p.Player2MassacrePoints, p.Player1MassacrePoints);
            (p.Player1ConquestPoints, p.Player2ConquestPoints) = (p.Player2ConquestPoints, p.Player1ConquestPoints);
            (p.Player1VictoryPoints, p.Player2VictoryPoints) = (p.Player2VictoryPoints, p.Player1VictoryPoints);
            (p.Player1Score, p.Player2Score) = (p.Player2Score, p.Player1Score);
            (p.Player1WarlordKilled, p.Player2WarlordKilled) = (p.Player2WarlordKilled, p.Player1WarlordKilled);
            p.Result = p.Result switch
            {
                PairingResult.Player1Win => PairingResult.Player2Win,
                PairingResult.Player2Win => PairingResult.Player1Win,
                _ => p.Result
            };
        }

        /// <summary>
        /// Shows the newest entries first. When the log is empty, the grid is hidden in favour of a
        /// message.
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

        /// <summary>
        /// Needs at least two registered players. After a confirmed start, the status is set and
        /// saved, and the page is reloaded so Generate Pairings becomes available.
        /// </summary>
        private async void StartTournament_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            if (_tournament.RegisteredPlayers.Count < 2)
            {
                MessageBox.Show(
                    "At least 2 players must be registered before starting the tournament.\n\nUse the Players tab to add players.",
                    "Not Enough Players",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                "Start the tournament?\n\nThis will lock the player list and change the status to 'In Progress'.",
                "Confirm Start",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _tournament.Status = TournamentStatus.InProgress;
                    await SaveTournament();

                    MessageBox.Show(
                        "Tournament started! You can now generate pairings for Round 1.",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error starting tournament:\n\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The button path always asks for confirmation. Only the discard-and-re-pair path skips
        /// the prompt.
        /// </summary>
        private async void GeneratePairings_Click(object sender, RoutedEventArgs e)
        {
            await GenerateNextRoundAsync(askToConfirm: true);
        }

        /// <summary>
        /// Pairs the next round and switches to its tab; <paramref name="askToConfirm"/>
        /// is off when re-pairing straight after a discard (the user chose that already).
        /// </summary>
        private async System.Threading.Tasks.Task GenerateNextRoundAsync(bool askToConfirm)
        {
            if (_tournament == null) return;

            try
            {
                // The next round number is one past the generated rounds, so after a draft round
                // is discarded its number is used again.
                int roundNumber = _tournament.Rounds.Count + 1;

                // Only active players are paired, so late players and drops are picked up
                // every time a round is (re)generated.
                if (_tournament.ActivePlayers.Count < 2)
                {
                    MessageBox.Show(
                        "At least 2 active players are needed to generate pairings.\n\nReinstate or add players on the Players tab.",
                        "Not Enough Players",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                string pairingMethodText = _tournament.PairingCriteria switch
                {
                    SwissPairingCriteria.VictoryPoints => "Victory Points",
                    SwissPairingCriteria.MassacrePoints => "Massacre Points",
                    _ => "Tournament Points (Wins)"
                };
                bool isFirstRound = roundNumber == 1;
                string roundInfo = _tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank
                    ? "Players will be paired by ELO ranking:\nTop half vs Bottom half"
                    : "Players will be paired randomly:\nTop half vs Bottom half";
                if (_tournament.ClubAvoidance)
                    roundInfo += " (with club avoidance)";

                // Round 1 describes the first-round method, while later rounds describe Swiss
                // pairing by the chosen criterion.
                var message = isFirstRound
                    ? $"Generate pairings for Round {roundNumber}?\n\n{roundInfo}"
                    : $"Generate pairings for Round {roundNumber}?\n\n" +
                      $"Players will be paired using Swiss-system:\n" +
                      $"Method: {pairingMethodText}\n" +
                      $"Avoiding rematches when possible";

                // Reports how many players will be paired. With 10 active and 2 dropped, the
                // prompt ends '10 active player(s) will be paired (2 dropped player(s) left out).'
                int dropped = _tournament.RegisteredPlayers.Count(p => _tournament.IsDropped(p.Id));
                message += $"\n\n{_tournament.ActivePlayers.Count} active player(s) will be paired";
                if (dropped > 0)
                    message += $" ({dropped} dropped player(s) left out)";
                message += ".";

                // With askToConfirm false, the dialog is skipped and treated as Yes.
                var result = askToConfirm
                    ? MessageBox.Show(message, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    : MessageBoxResult.Yes;

                if (result == MessageBoxResult.Yes)
                {
                    // The service returns a list that NormalizePairingOrder reorders in place
                    // before anything is stored.
                    var pairings = _pairingService!.GeneratePairings(_tournament, roundNumber);

                    // Higher-ranked player on the Player 1 side, tables ordered by rank,
                    // BYE always last.
                    NormalizePairingOrder(pairings);

                    // Every new round starts as Draft, so its pairings can be edited or discarded
                    // before Lock Round allows result entry.
                    var round = new Round(roundNumber, _tournament.Id)
                    {
                        Status = RoundStatus.Draft
                    };

                    foreach (var pairing in pairings)
                    {
                        // Each pairing is tied to the new round by its id before being added.
                        pairing.RoundId = round.Id;
                        round.Pairings.Add(pairing);
                    }

                    // The round is added in memory before saving, and taken out again if the save
                    // fails. The UI is reloaded only after the save completes.
                    _tournament.Rounds.Add(round);
                    try
                    {
                        await SaveTournament();
                    }
                    catch
                    {
                        _tournament.Rounds.Remove(round);
                        throw;
                    }

                    string pairMethod = isFirstRound
                        ? (_tournament.FirstRoundPairing == FirstRoundPairingMethod.EloRank
                            ? "Players paired by ELO ranking, top half vs bottom half"
                            : "Players paired randomly, top half vs bottom half") + (_tournament.ClubAvoidance ? " (club avoidance applied)" : "")
                        : $"Players paired using Swiss-system by {pairingMethodText}";

                    MessageBox.Show(
                        $"Pairings generated for Round {roundNumber}!\n\n{pairMethod}\n{pairings.Count} pairing(s) created\n\n" +
                        $"Round is in DRAFT mode - review and adjust pairings, then click 'Lock Round'",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // The page is reloaded first, then the round tab is selected, so its header
                    // already names the new round.
                    LoadTournamentData();
                    MainTabControl.SelectedItem = CurrentPairingsTab;
                }
            }
            catch (Exception ex)
            {
                // This error dialog also shows the stack trace, unlike the error messages of the
                // other handlers.
                MessageBox.Show(
                    "Error generating pairings:\n\n" + ex.Message + "\n\n" + ex.StackTrace,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Throws away the latest Draft round. It then either re-pairs at once or sends the user to
        /// the Players tab to change the roster first.
        /// </summary>
        private async void DiscardDraft_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || !_tournament.CanDiscardLatestRound)
                return;

            var round = _tournament.Rounds.Last();
            int roundNumber = round.RoundNumber;

            var choice = MessageBox.Show(
                $"Discard the Round {roundNumber} draft pairings?\n\n" +
                "Yes — discard and re-pair now with the same players.\n" +
                "No — discard, then go to the Players tab to drop or add players first.\n" +
                "Cancel — keep the current pairings.\n\n" +
                "Any manual edits to these pairings will be lost.",
                "Discard Draft Round",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            // Cancel keeps the draft. Yes and No both discard and differ only in what happens
            // afterwards.
            if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None)
                return;

            try
            {
                // Capture the pairings for the audit log before removing anything
                string removedPairings = string.Join("; ", round.Pairings
                    .OrderBy(p => p.IsBye)
                    .ThenBy(p => p.TableNumber)
                    .Select(p => p.IsBye
                        ? $"{p.Player1?.Name ?? "Unknown"} - BYE"
                        : $"T{p.TableNumber}: {p.Player1?.Name ?? "Unknown"} vs {p.Player2?.Name ?? "Unknown"}"));

                // A null return is taken as a refusal, and nothing is logged or saved. The
                // pairings text captured above, such as 'T1: A vs B; T2: C vs D; E - BYE', goes to
                // the audit log only when the discard went through.
                if (_tournament.DiscardLatestDraftRound() == null)
                {
                    MessageBox.Show(
                        "Only a round that is still in Draft can be discarded.",
                        "Cannot Discard",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                _tournament.AddAuditLogEntry(new PairingAuditLog(
                    roundNumber,
                    $"Round {roundNumber} draft pairings discarded",
                    removedPairings,
                    ""));

                // Saved and reloaded before re-pairing, so GenerateNextRoundAsync sees the round
                // gone and reuses its number.
                await SaveTournament();
                LoadTournamentData();

                if (choice == MessageBoxResult.Yes)
                {
                    // Skips the confirmation because the user already chose Yes in the discard
                    // prompt.
                    await GenerateNextRoundAsync(askToConfirm: false);
                    return;
                }

                MainTabControl.SelectedItem = PlayersTab;
                MessageBox.Show(
                    $"Round {roundNumber} draft discarded.\n\n" +
                    "Drop, reinstate or add players here, then click 'Generate Pairings' to pair the round again.",
                    "Draft Discarded",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error discarding round:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Locks the latest round through Round.LockRound, then saves and reloads so the round
        /// controls and row buttons reflect its new status.
        /// </summary>
        private async void LockRound_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
                return;

            var currentRound = _tournament.Rounds.Last();

            var result = MessageBox.Show(
                $"Lock Round {currentRound.RoundNumber}?\n\n" +
                "This will finalize the pairings and allow result entry.\n" +
                "You can unlock the round later if corrections are needed.",
                "Confirm Lock",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    currentRound.LockRound();
                    await SaveTournament();

                    MessageBox.Show(
                        $"Round {currentRound.RoundNumber} locked! Players can now enter results.",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error locking round:\n\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Works like LockRound_Click but calls Round.UnlockRound. Its button is shown only while
        /// the latest round is Locked.
        /// </summary>
        private async void UnlockRound_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
                return;

            var currentRound = _tournament.Rounds.Last();

            var result = MessageBox.Show(
                $"Unlock Round {currentRound.RoundNumber}?\n\n" +
                "This will allow you to modify pairings again.\n" +
                "Results cannot be entered while the round is unlocked.",
                "Confirm Unlock",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    currentRound.UnlockRound();
                    await SaveTournament();

                    MessageBox.Show(
                        $"Round {currentRound.RoundNumber} unlocked! You can now adjust pairings.",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    LoadTournamentData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error unlocking round:\n\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Edits one pairing of the latest round in a dialog. The button's Tag carries the
        /// PairingDisplay, and the dialog receives its Pairing directly.
        /// </summary>
        private async void EditPairing_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PairingDisplay pairingDisplay)
            {
                if (_tournament == null || _tournament.Rounds.Count == 0)
                    return;

                var currentRound = _tournament.Rounds.Last();

                // Get all active players for the dropdowns (dropped players can't be paired)
                var allPlayers = _tournament.ActivePlayers;

                // Every player who already holds a bye somewhere in the tournament, and the
                // top-ranked player in the round — a bye can never go to the top-ranked
                // player, or to anyone who's already had one.
                var previousByePlayerIds = _tournament.Rounds
                    .SelectMany(r => r.Pairings)
                    .Where(p => p.IsBye && p != pairingDisplay.Pairing && p.Player1 != null)
                    .Select(p => p.Player1!.Id)
                    .ToHashSet();
                // Bye holders are collected from every round, skipping the pairing being edited so
                // that its current bye player is not counted against it. Both values are passed to
                // the dialog, which decides how to apply them.
                Guid? topRankedPlayerId = _pairingService?.GetTopRankedPlayerId(_tournament, currentRound.RoundNumber);

                var dialog = new EditPairingDialog(pairingDisplay.Pairing, allPlayers, previousByePlayerIds, topRankedPlayerId);
                // Nothing is logged or saved unless the dialog returns true and reports a change.
                if (dialog.ShowDialog() == true && dialog.WasModified)
                {
                    try
                    {
                        // The PairingDisplay name strings were fixed before the dialog opened, so
                        // they still hold the old pairing. addedPairing instead reads the Pairing
                        // object as it stands after the dialog.
                        string removedPairing = $"Table {pairingDisplay.TableNumber}: {pairingDisplay.Player1Name} vs {pairingDisplay.Player2Name}";
                        string addedPairing = $"Table {pairingDisplay.TableNumber}: " +
                            $"{pairingDisplay.Pairing.Player1?.Name ?? "Unknown"} vs " +
                            $"{(pairingDisplay.Pairing.IsBye ? "BYE" : pairingDisplay.Pairing.Player2?.Name ?? "Unknown")}";

                        var auditEntry = new PairingAuditLog(
                            currentRound.RoundNumber,
                            $"Edited pairing at table {pairingDisplay.TableNumber}",
                            removedPairing,
                            addedPairing);

                        _tournament.AddAuditLogEntry(auditEntry);

                        // Rebuild who has played whom from the edited pairings
                        _tournament.RebuildPairingHistory();
                        await SaveTournament();

                        MessageBox.Show(
                            $"Pairing updated successfully!\n\nTable {pairingDisplay.TableNumber} has been updated.",
                            "Edit Complete",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        LoadTournamentData();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Error updating pairing:\n\n" + ex.Message,
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the result dialog on the row's Pairing. On OK, the latest round is checked for
        /// completion, a save is started without being awaited, and the page reloads from memory
        /// straight away.
        /// </summary>
        private void EnterResult_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PairingDisplay pairingDisplay)
            {
                var dialog = new EnterResultDialog(pairingDisplay.Pairing);
                if (dialog.ShowDialog() == true)
                {
                    // A Locked round whose results are now all in becomes Completed.
                    _tournament?.Rounds.LastOrDefault()?.CheckIfComplete();
                    // SaveTournamentAsync reports its own errors, so a failed save doesn't stop
                    // the reload below.
                    SaveTournamentAsync();
                    LoadTournamentData();
                }
            }
        }

        /// <summary>
        /// Marks the tournament Completed after confirmation, saves, and opens the Standings tab.
        /// The button is only enabled once every round has all its results.
        /// </summary>
        private async void CompleteTournament_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            var result = MessageBox.Show(
                "Complete the tournament?\n\nThis will finalize all results and change the status to 'Completed'.",
                "Confirm Complete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _tournament.Status = TournamentStatus.Completed;
                    await SaveTournament();

                    MessageBox.Show(
                        "Tournament completed!\n\nYou can export the final standings from the Tournaments page.",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    LoadTournamentData();

                    // Switch to Standings tab to show final results
                    MainTabControl.SelectedItem = StandingsTab;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error completing tournament:\n\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Saves first so the exported data matches what is stored, then writes an export file to a
        /// path the user picks. The picker starts in the Downloads folder under the user profile.
        /// </summary>
        private async void ExportTournamentFile_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            try
            {
                // Make sure the on-disk copy is current before exporting it
                await SaveTournament();

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Tournament",
                    FileName = TournamentTransferService.BuildExportFileName(_tournament),
                    DefaultExt = TournamentTransferService.FileExtension,
                    Filter = TournamentTransferService.FileDialogFilter,
                    InitialDirectory = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads")
                };

                if (dialog.ShowDialog() == true)
                {
                    var transferService = new TournamentTransferService();
                    // The service returns the path it actually wrote, which the message splits
                    // into file name and folder.
                    var savedPath = await transferService.ExportTournamentAsync(_tournament, dialog.FileName);

                    MessageBox.Show(
                        $"Tournament exported successfully!\n\n" +
                        $"File: {System.IO.Path.GetFileName(savedPath)}\n" +
                        $"Location: {System.IO.Path.GetDirectoryName(savedPath)}\n\n" +
                        $"This file contains the whole tournament and can be imported on another system or kept as a backup.",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error exporting tournament:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints the latest round. Earlier rounds print from the buttons on their own tabs.
        /// </summary>
        private void PrintCurrentRound_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null || _tournament.Rounds.Count == 0)
                return;

            ShowPairingSheet(_tournament.Rounds.Last());
        }

        /// <summary>
        /// Builds the pairing sheet HTML for a round and hands it to the print window
        /// (screen preview with Print / Save as PDF).
        /// </summary>
        private void ShowPairingSheet(Round round)
        {
            if (_tournament == null) return;

            // Draft pairings can still change, so printing them needs an extra Yes.
            if (round.Status == RoundStatus.Draft)
            {
                var draftChoice = MessageBox.Show(
                    $"Round {round.RoundNumber} is still in DRAFT mode, so its pairings may still change.\n\n" +
                    $"Print the pairings anyway?",
                    "Draft Pairings",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (draftChoice != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                string title = $"{_tournament.Name} — Round {round.RoundNumber} Pairings";
                string html = PairingSheetBuilder.BuildHtml(_tournament, round);
                // Setting Owner ties the preview to this page's window, so ShowDialog opens it as
                // that window's modal child.
                var printWindow = new PrintPairingsWindow(html, title, PairingSheetBuilder.BuildFileName(_tournament, round))
                {
                    Owner = Window.GetWindow(this)
                };
                printWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error preparing the pairing sheet:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates a new persistence service for each save. Most handlers await this before
        /// reloading, and a null tournament makes it a no-op.
        /// </summary>
        private async System.Threading.Tasks.Task SaveTournament()
        {
            if (_tournament == null) return;

            var persistenceService = new TournamentPersistenceService();
            await persistenceService.SaveTournamentAsync(_tournament);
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
                MessageBox.Show(
                    "Error saving tournament:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #region Players Tab

        /// <summary>
        /// Orders the player rows by the selected column. Unranked players and players
        /// without a club end up last in either direction.
        /// </summary>
        private IEnumerable<PlayerListItem> GetSortedPlayerItems(IEnumerable<PlayerListItem> items)
        {
            // Unknown column names fall to the Name sort. For rankings, ascending maps a missing
            // ELO to int.MaxValue and descending maps it to int.MinValue, so unranked players end
            // last either way. For clubs, the '-' placeholder becomes 'ÿ' when ascending, which
            // sorts after plain letters, and '' when descending, which sorts lowest and so comes
            // last.
            return _playerSortColumn switch
            {
                "Ranking" => _playerSortAscending
                    ? items.OrderBy(i => i.Player.EloRanking ?? int.MaxValue)
                    : items.OrderByDescending(i => i.Player.EloRanking ?? int.MinValue),
                "Club" => _playerSortAscending
                    ? items.OrderBy(i => i.Club == "-" ? "ÿ" : i.Club, StringComparer.OrdinalIgnoreCase)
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
        /// Sets what the roster controls allow in the current state, then rebuilds the list.
        /// </summary>
        private void LoadPlayersTab()
        {
            if (_tournament == null) return;

            // Roster changes are allowed during setup, or between rounds of
            // a tournament that's already in progress.
            bool changesAllowed = _tournament.CanChangeRosterMidTournament;
            // The add buttons show during Setup or when CanChangeRosterMidTournament is true, and
            // are hidden otherwise.
            bool showAddControl = _tournament.Status == TournamentStatus.Setup || changesAllowed;

            AddPlayersButton.Visibility = showAddControl ? Visibility.Visible : Visibility.Collapsed;
            NewPlayerButton.Visibility = showAddControl ? Visibility.Visible : Visibility.Collapsed;

            // Player count line
            int totalCount = _tournament.RegisteredPlayers.Count;
            int droppedCount = _tournament.RegisteredPlayers.Count(p => _tournament.IsDropped(p.Id));
            // Pluralises by count, giving '1 player registered' but '5 players registered • 2
            // dropped'.
            PlayersTabCountText.Text = $"{totalCount} player{(totalCount != 1 ? "s" : "")} registered" +
                (droppedCount > 0 ? $" • {droppedCount} dropped" : "");

            // Inline hint explaining what the Add/Drop controls do right now
            if (changesAllowed)
            {
                // The hint names the round the change applies to. After 2 rounds it says changes
                // take effect when Round 3 is paired.
                RosterHintText.Text = $"Changes take effect when Round {_tournament.Rounds.Count + 1} is paired. " +
                    "Late players start with no games played; dropped players keep their results but are no longer paired.";
                RosterHintText.Visibility = Visibility.Visible;
            }
            else if (_tournament.Status == TournamentStatus.InProgress && _tournament.Rounds.Count < _tournament.NumberOfRounds)
            {
                // When roster changes aren't allowed mid-run, the hint gives the reason. A Draft
                // round must be discarded first; otherwise, every result of the current round must
                // be entered.
                RosterHintText.Text = _tournament.CanDiscardLatestRound
                    ? $"Round {_tournament.Rounds.Last().RoundNumber} is already paired (Draft). To add or drop players for it, " +
                      "use '♻️ Discard / Re-pair' on the round tab first."
                    : "Players can be added or dropped once every result of the current round has been entered.";
                RosterHintText.Visibility = Visibility.Visible;
            }
            else
            {
                RosterHintText.Visibility = Visibility.Collapsed;
            }

            RefreshPlayersList();
        }

        /// <summary>
        /// Header click toggles sort direction on repeat and resets to ascending on a new column.
        /// </summary>
        private void PlayerHeader_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            // The column key comes from the header button's Tag. It must match a case in
            // GetSortedPlayerItems and a key in UpdatePlayerSortIndicators.
            if (!(sender is Button { Tag: string column })) return;

            if (column == _playerSortColumn)
                _playerSortAscending = !_playerSortAscending;
            else
            {
                _playerSortColumn = column;
                _playerSortAscending = true;
            }

            RefreshPlayersList();
        }

        /// <summary>
        /// Rebuilds the player list and its sort indicators from current tournament data.
        /// Sorting is display-only — the registered players list itself is never reordered.
        /// Each row carries its own action (Remove, Drop or Reinstate).
        /// </summary>
        private void RefreshPlayersList()
        {
            if (_tournament == null) return;

            // Each row is built from the tournament's current state, so the action it offers
            // reflects the status at the time of this refresh.
            var items = _tournament.RegisteredPlayers.Select(player => new PlayerListItem(player, _tournament));
            PlayersTabList.ItemsSource = GetSortedPlayerItems(items).ToList();
            UpdatePlayerSortIndicators();
        }

        private async void AddPlayers_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            // The current registrations are passed to the dialog. Whatever it returns goes through
            // AddPlayersToTournamentAsync, just as a newly created player does.
            var dialog = new SelectPlayersDialog(_tournament.RegisteredPlayers)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                await AddPlayersToTournamentAsync(dialog.SelectedPlayers);
            }
        }

        private async void NewPlayer_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            var dialog = new AddPlayerDialog
            {
                Owner = Window.GetWindow(this)
            };
            // Only a player the dialog actually saved is added.
            if (dialog.ShowDialog() == true && dialog.SavedPlayer != null)
            {
                await AddPlayersToTournamentAsync(new[] { dialog.SavedPlayer });
            }
        }

        /// <summary>
        /// Adds players in the way the current status permits: plain registration during Setup,
        /// late entry otherwise, with a summary and an audit entry for late joins. It saves and
        /// reloads in both cases, even when nothing was added.
        /// </summary>
        private async System.Threading.Tasks.Task AddPlayersToTournamentAsync(IEnumerable<Player> players)
        {
            if (_tournament == null) return;

            try
            {
                if (_tournament.Status == TournamentStatus.Setup)
                {
                    // Pre-start: straightforward add to the player list
                    foreach (var player in players)
                        _tournament.RegisterPlayer(player);
                }
                else
                {
                    // Mid-tournament: late players join at the next pairing, with no games yet
                    var added = new List<string>();
                    var skipped = new List<string>();
                    foreach (var player in players)
                    {
                        // A false return from AddLatePlayer is reported to the user under 'already
                        // registered or tournament full'.
                        if (_tournament.AddLatePlayer(player))
                            added.Add(player.Name);
                        else
                            skipped.Add(player.Name);
                    }

                    int nextRound = _tournament.Rounds.Count + 1;
                    if (added.Count > 0)
                    {
                        // One audit entry covers the whole batch, for example 'Late players added
                        // before Round 3' followed by their names.
                        _tournament.AddAuditLogEntry(new PairingAuditLog(
                            nextRound,
                            $"Late player{(added.Count != 1 ? "s" : "")} added before Round {nextRound}",
                            "",
                            string.Join(", ", added)));
                    }

                    string message = added.Count > 0
                        ? $"Added before Round {nextRound}:\n• {string.Join("\n• ", added)}\n\n" +
                          $"They start with no games played and will be paired from Round {nextRound}."
                        : "No players were added.";

                    if (skipped.Count > 0)
                        message += "\n\nNot added (already registered or tournament full):\n• " + string.Join("\n• ", skipped);

                    MessageBox.Show(
                        message,
                        "Late Players",
                        MessageBoxButton.OK,
                        added.Count > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }

                await SaveTournament();
                LoadTournamentData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error adding players:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the row's action from its PlayerListItem. Remove and Drop ask for confirmation,
        /// Drop and Reinstate can be refused by the tournament, and any path that returns early
        /// skips the save.
        /// </summary>
        private async void PlayerAction_Click(object sender, RoutedEventArgs e)
        {
            if (_tournament == null) return;

            if (!(sender is Button { Tag: PlayerListItem item })) return;

            var player = item.Player;

            // The next round number, used in messages and audit entries; it is 3 after two rounds.
            int nextRound = _tournament.Rounds.Count + 1;

            try
            {
                switch (item.Action)
                {
                    case PlayerRowAction.None:
                        return;

                    case PlayerRowAction.Remove:
                        if (MessageBox.Show(
                                $"Remove {player.Name} from the tournament?",
                                "Confirm Remove",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                        // Removal writes no audit entry, unlike Drop and Reinstate.
                        _tournament.UnregisterPlayer(player);
                        break;

                    case PlayerRowAction.Drop:
                        var dropConfirm = MessageBox.Show(
                            $"Drop {player.Name} from the tournament?\n\n" +
                            $"They will not be paired from Round {nextRound} onward. " +
                            "Their results so far are kept and they stay in the standings.\n\n" +
                            "You can reinstate them before the next round is paired.",
                            "Confirm Drop",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        if (dropConfirm != MessageBoxResult.Yes)
                            return;
                        // A false return from DropPlayer means the tournament refused the drop, so
                        // nothing is logged or saved.
                        if (!_tournament.DropPlayer(player))
                        {
                            MessageBox.Show(
                                "Players can only be dropped between rounds.",
                                "Cannot Drop",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                        _tournament.AddAuditLogEntry(new PairingAuditLog(
                            nextRound,
                            $"Player dropped before Round {nextRound}",
                            player.Name,
                            ""));
                        break;

                    case PlayerRowAction.Reinstate:
                        // Reinstate asks for no confirmation and relies only on the tournament's
                        // own check.
                        if (!_tournament.ReinstatePlayer(player))
                        {
                            MessageBox.Show(
                                "Players can only be reinstated between rounds.",
                                "Cannot Reinstate",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                        _tournament.AddAuditLogEntry(new PairingAuditLog(
                            nextRound,
                            $"Player reinstated before Round {nextRound}",
                            "",
                            player.Name));
                        break;
                }

                await SaveTournament();
                LoadTournamentData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error updating player:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sort indicator beside Name/Ranking/Club/Faction. "⇅" appears idle until the user
        /// clicks that column (then "↑"/"↓" once it becomes the active sort column).
        /// </summary>
        private void UpdatePlayerSortIndicators()
        {
            // The indicators are looked up by name with FindName, and a missing one is skipped, so
            // the XAML may leave any of them out.
            var indicatorsByColumn = new Dictionary<string, TextBlock?>
            {
                ["Name"] = FindName("SortIndicator_Name") as TextBlock,
                ["Ranking"] = FindName("SortIndicator_Ranking") as TextBlock,
                ["Club"] = FindName("SortIndicator_Club") as TextBlock,
                ["Faction"] = FindName("SortIndicator_Faction") as TextBlock
            };

            foreach (var (column, indicator) in indicatorsByColumn)
            {
                if (indicator == null) continue;

                // The active column shows its direction, while the other columns show the neutral
                // ⇅.
                indicator.Text = column == _playerSortColumn
                    ? (_playerSortAscending ? " ↑" : " ↓")
                    : " ⇅";
            }
        }

        /// <summary>
        /// Goes back by replacing the main window's content with a new TournamentsPage. Nothing
        /// happens if this page isn't hosted in MainWindow.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                var tournamentPage = new TournamentsPage();
                mainWindow.MainContent.Content = tournamentPage;
                mainWindow.ContentHeaderText.Text = "Tournaments";
            }
        }

        /// <summary>
        /// One row of the Players tab list. Computed up-front (rather than formatted
        /// in XAML) so blank rankings show as "-" instead of an empty/blank cell.
        /// </summary>
        private class PlayerListItem
        {
            public string Name { get; set; }
            public string Ranking { get; set; }
            public string Club { get; set; }
            public string Faction { get; set; }
            public Player Player { get; set; }
            public bool IsDropped { get; set; }
            /// <summary>
            /// Dropped rows are faded to 0.55 opacity; all other rows use full opacity.
            /// </summary>
            public double RowOpacity { get; set; }

            /// <summary>
            /// Which action button (if any) this row shows: Remove during Setup,
            /// Drop/Reinstate between rounds of a running tournament.
            /// </summary>
            public PlayerRowAction Action { get; set; }
            public string ActionText { get; set; }
            public string ActionToolTip { get; set; }
            public Brush ActionBrush { get; set; }
            public Visibility ActionVisibility { get; set; }

            /// <summary>
            /// Fixes every display value at construction, from the player and the tournament state
            /// at that moment.
            /// </summary>
            public PlayerListItem(Player player, Tournament tournament)
            {
                IsDropped = tournament.IsDropped(player.Id);
                Name = IsDropped ? $"{player.Name} (Dropped)" : player.Name;
                Ranking = player.EloRanking?.ToString() ?? "-";
                Club = string.IsNullOrEmpty(player.Club) ? "-" : player.Club;
                Faction = player.Faction;
                Player = player;
                RowOpacity = IsDropped ? 0.55 : 1.0;

                // Setup is checked first, so a Setup tournament always offers Remove, whatever
                // CanChangeRosterMidTournament returns.
                if (tournament.Status == TournamentStatus.Setup)
                {
                    Action = PlayerRowAction.Remove;
                }
                else if (tournament.CanChangeRosterMidTournament)
                {
                    Action = IsDropped ? PlayerRowAction.Reinstate : PlayerRowAction.Drop;
                }
                else
                {
                    Action = PlayerRowAction.None;
                }

                (ActionText, ActionToolTip, ActionBrush) = Action switch
                {
                    PlayerRowAction.Remove => ("Remove",
                        "Remove this player from the tournament",
                        new SolidColorBrush(Color.FromRgb(231, 76, 60))),
                    PlayerRowAction.Drop => ("Drop",
                        $"Leave this player out of all remaining rounds (results so far are kept)",
                        new SolidColorBrush(Color.FromRgb(230, 126, 34))),
                    PlayerRowAction.Reinstate => ("Reinstate",
                        $"Put this player back into the pairings from the next round",
                        new SolidColorBrush(Color.FromRgb(39, 174, 96))),
                    _ => ("", "", Brushes.Transparent)
                };

                // Rows with no action collapse the button rather than show an empty, transparent
                // one.
                ActionVisibility = Action == PlayerRowAction.None ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private enum PlayerRowAction { None, Remove, Drop, Reinstate }

        /// <summary>
        /// Flat, bindable view of one pairing, used by both the live grid and the historical tabs.
        /// Its strings are computed once in the constructor.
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
                // A bye shows 'BYE' in the Player 2 column whatever Player2 holds, and a null
                // player shows 'Unknown'.
                Player2Name = pairing.IsBye ? "BYE" : (pairing.Player2?.Name ?? "Unknown");

                string scoreDetails = "";
                // Scores are appended only once a result exists. A Player 1 win at 15-10 VP and
                // 3-1 MP reads '✅ <name> Won (15-10 VP, MP: 3-1)'.
                if (pairing.Result != PairingResult.Pending)
                {
                    scoreDetails = $" ({pairing.Player1VictoryPoints}-{pairing.Player2VictoryPoints} VP, MP: {pairing.Player1MassacrePoints}-{pairing.Player2MassacrePoints})";
                }

                ResultText = pairing.Result switch
                {
                    PairingResult.Pending => "⏳ Pending",
                    PairingResult.Player1Win => $"✅ {pairing.Player1?.Name ?? "Unknown"} Won{scoreDetails}",
                    PairingResult.Player2Win => $"✅ {pairing.Player2?.Name ?? "Unknown"} Won{scoreDetails}",
                    PairingResult.Draw => $"🤝 Draw{scoreDetails}",
                    _ => "Unknown"
                };
            }
        }
        #endregion
    }
}
