/*
 * Writes tournament data to CSV files in the user's Downloads folder and returns the full path of
 * the file written. The standings export first rebuilds per-player totals from every counted
 * pairing in CalculateStandings. It then orders them by the tournament's win condition and writes
 * one escaped row per player. The ELO export instead writes one row per finished game, ordered by
 * round and table. Both build the whole text in memory before a single asynchronous write. Both
 * wrap failures inside their try block in an IOException.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using MiteRa.Models;

namespace MiteRa.Utils
{
    /// <summary>
    /// Handles CSV export functionality for tournament standings and game results
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// Exports detailed player standings to CSV.
        /// Columns: Rank, Player Name, Faction, VP, MP, MP- (Against), TP, W, D, L, GP, WK
        /// Sorted by the tournament's configured win condition, then by the remaining
        /// values among Victory Points, Massacre Points and Tournament Points as tiebreakers.
        /// </summary>
        public static async Task<string> ExportTournamentStandingsToCsvAsync(Tournament tournament, string outputFilePath)
        {
            if (tournament == null)
                throw new ArgumentNullException(nameof(tournament), "Tournament cannot be null");

            if (string.IsNullOrWhiteSpace(outputFilePath))
                throw new ArgumentNullException(nameof(outputFilePath), "Output file path cannot be null or empty");

            try
            {
                // Only the file name part of outputFilePath is kept, so "C:\temp\out.csv" is
                // written as out.csv in Downloads; that folder is created if absent.
                string downloadsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!System.IO.Directory.Exists(downloadsPath))
                    System.IO.Directory.CreateDirectory(downloadsPath);

                string fileName = System.IO.Path.GetFileName(outputFilePath);
                string finalOutputPath = System.IO.Path.Combine(downloadsPath, fileName);

                // Calculate most recent standings with fresh data
                var standings = CalculateStandings(tournament);

                // Sort by win condition, then apply tiebreaker order
                List<PlayerStanding> sortedStandings = tournament.WinCondition switch
                {
                    WinCondition.Wins => standings
                        .OrderByDescending(s => s.TotalPoints)        // Primary: Tournament Points (Wins = 3TP)
                        .ThenByDescending(s => s.TotalVictoryPoints)  // Tiebreaker 1: Victory Points
                        .ThenByDescending(s => s.TotalMP)             // Tiebreaker 2: Massacre Points
                        .ToList(),
                    WinCondition.MassacrePoints => standings
                        .OrderByDescending(s => s.TotalMP)            // Primary: Massacre Points
                        .ThenByDescending(s => s.TotalVictoryPoints)  // Tiebreaker 1: Victory Points
                        .ThenByDescending(s => s.TotalPoints)         // Tiebreaker 2: Tournament Points
                        .ToList(),
                    _ => standings
                        .OrderByDescending(s => s.TotalVictoryPoints) // Primary: Victory Points
                        .ThenByDescending(s => s.TotalMP)             // Tiebreaker 1: Massacre Points
                        .ThenByDescending(s => s.TotalPoints)         // Tiebreaker 2: Tournament Points
                        .ToList()
                };

                var csv = new StringBuilder();
                csv.AppendLine("Rank,Player Name,Faction,VP,MP,MP-,TP,W,D,L,GP,WK");

                // Ranks are consecutive positions, so two players with identical totals still get
                // ranks 1 and 2 in sort order.
                int rank = 1;
                foreach (var standing in sortedStandings)
                {
                    var playerName = EscapeCsvField(standing.PlayerName);
                    var faction = EscapeCsvField(standing.Faction);

                    // The "0.#" format drops a trailing zero, so 12 VP prints as "12" and 12.5 as
                    // "12.5", with a point in every culture.
                    csv.AppendLine(
                        $"{rank}," +
                        $"{playerName}," +
                        $"{faction}," +
                        $"{standing.TotalVictoryPoints.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}," +
                        $"{standing.TotalMP}," +
                        $"{standing.MassacrePointsAgainst}," +
                        $"{standing.TotalPoints}," +
                        $"{standing.Wins}," +
                        $"{standing.Draws}," +
                        $"{standing.Losses}," +
                        $"{standing.GamesPlayed}," +
                        $"{standing.WarlordKills}");

                    rank++;
                }

                await File.WriteAllTextAsync(finalOutputPath, csv.ToString());
                // Returns an absolute path so the caller can show or open the exact file.
                return System.IO.Path.GetFullPath(finalOutputPath);
            }
            catch (Exception ex) when (ex is not ArgumentNullException)
            {
                // The filter lets ArgumentNullException pass through unwrapped, while every other
                // failure becomes an IOException carrying the original as its inner exception.
                throw new IOException($"Failed to export tournament standings to CSV: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Calculates the victory points, massacre points, results and TP for each player in the tournament
        /// </summary>
        private static List<PlayerStanding> CalculateStandings(Tournament tournament)
        {
            // Keyed by player Id so each pairing can find its players; a player who appears in a
            // pairing but is not registered is skipped by TryGetValue.
            var playerStandings = new Dictionary<Guid, PlayerStanding>();

            // Initialize all players with zero stats
            foreach (var player in tournament.RegisteredPlayers)
            {
                playerStandings[player.Id] = new PlayerStanding
                {
                    PlayerName = player.Name,
                    Faction = player.Faction ?? "N/A",
                    TotalVictoryPoints = 0,
                    TotalMP = 0,
                    Wins = 0,
                    Draws = 0,
                    Losses = 0,
                    TotalPoints = 0,
                    GamesPlayed = 0,
                    WarlordKills = tournament.GetWarlordKillsForPlayer(player.Id),
                    MassacrePointsAgainst = tournament.GetMassacrePointsAgainstForPlayer(player.Id)
                };
            }

            // Process each round's pairings to aggregate stats
            foreach (var round in tournament.Rounds)
            {
                foreach (var pairing in round.Pairings)
                {
                    // Pairings the round reports as not counting are skipped entirely, byes
                    // included.
                    if (!round.CountsTowardStandings(pairing))
                        continue;

                    // A bye scores as a full win: one game, 3 TP, plus whatever VP and MP are
                    // stored for Player1.
                    if (pairing.IsBye)
                    {
                        if (pairing.Player1 != null && playerStandings.TryGetValue(pairing.Player1.Id, out var standing))
                        {
                            standing.Wins++;
                            standing.TotalPoints += 3;
                            standing.GamesPlayed++;
                            standing.TotalVictoryPoints += pairing.Player1VictoryPoints;
                            standing.TotalMP += pairing.Player1MassacrePoints;
                        }
                        continue;
                    }

                    // A non-bye pairing with a missing player cannot be scored for either side.
                    if (pairing.Player1 == null || pairing.Player2 == null) continue;

                    // Win gives 3 TP, draw 1, loss 0, and each player always adds their own VP and
                    // MP whatever the result. For example, Player1Win at 18 VP to 12 VP gives
                    // Player1 one win, +3 TP, +18 VP, and Player2 one loss, +0 TP, +12 VP.
                    switch (pairing.Result)
                    {
                        case PairingResult.Player1Win:
                            if (playerStandings.TryGetValue(pairing.Player1.Id, out var p1Win))
                            {
                                p1Win.Wins++;
                                p1Win.TotalPoints += 3;
                                p1Win.GamesPlayed++;
                                p1Win.TotalVictoryPoints += pairing.Player1VictoryPoints;
                                p1Win.TotalMP += pairing.Player1MassacrePoints;
                            }
                            if (playerStandings.TryGetValue(pairing.Player2.Id, out var p2Loss))
                            {
                                p2Loss.Losses++;
                                p2Loss.TotalPoints += 0;
                                p2Loss.GamesPlayed++;
                                p2Loss.TotalVictoryPoints += pairing.Player2VictoryPoints;
                                p2Loss.TotalMP += pairing.Player2MassacrePoints;
                            }
                            break;

                        case PairingResult.Player2Win:
                            if (playerStandings.TryGetValue(pairing.Player2.Id, out var p2Win))
                            {
                                p2Win.Wins++;
                                p2Win.TotalPoints += 3;
                                p2Win.GamesPlayed++;
                                p2Win.TotalVictoryPoints += pairing.Player2VictoryPoints;
                                p2Win.TotalMP += pairing.Player2MassacrePoints;
                            }
                            if (playerStandings.TryGetValue(pairing.Player1.Id, out var p1Loss))
                            {
                                p1Loss.Losses++;
                                p1Loss.TotalPoints += 0;
                                p1Loss.GamesPlayed++;
                                p1Loss.TotalVictoryPoints += pairing.Player1VictoryPoints;
                                p1Loss.TotalMP += pairing.Player1MassacrePoints;
                            }
                            break;

                        case PairingResult.Draw:
                            if (playerStandings.TryGetValue(pairing.Player1.Id, out var p1Draw))
                            {
                                p1Draw.Draws++;
                                p1Draw.TotalPoints += 1;
                                p1Draw.GamesPlayed++;
                                p1Draw.TotalVictoryPoints += pairing.Player1VictoryPoints;
                                p1Draw.TotalMP += pairing.Player1MassacrePoints;
                            }
                            if (playerStandings.TryGetValue(pairing.Player2.Id, out var p2Draw))
                            {
                                p2Draw.Draws++;
                                p2Draw.TotalPoints += 1;
                                p2Draw.GamesPlayed++;
                                p2Draw.TotalVictoryPoints += pairing.Player2VictoryPoints;
                                p2Draw.TotalMP += pairing.Player2MassacrePoints;
                            }
                            break;

                        // Any other result leaves both players' stats untouched,
                        // including games played.
                        default:
                            continue;
                    }
                }
            }

            // Returned unordered; the caller applies the win-condition sort.
            return playerStandings.Values.ToList();
        }

        private static string EscapeCsvField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            // Fields with a comma, quote or line break are wrapped in quotes with inner quotes
            // doubled, so Smith, "Ace" becomes "Smith, ""Ace""". Null or empty input gives an
            // empty field.
            if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
                return "\"" + field.Replace("\"", "\"\"") + "\"";

            return field;
        }

        /// <summary>
        /// Exports game results data formatted for ELO package scrubber.
        /// Columns: Player1Name, Player2Name, Result (Win/Draw), MatchDate
        /// </summary>
        public static async Task<string> ExportTournamentEloDataToCsvAsync(Tournament tournament, string outputFilePath)
        {
            if (tournament == null)
                throw new ArgumentNullException(nameof(tournament), "Tournament cannot be null");

            if (string.IsNullOrWhiteSpace(outputFilePath))
                throw new ArgumentNullException(nameof(outputFilePath), "Output file path cannot be null or empty");

            try
            {
                // Uses the same Downloads location as the standings export and keeps only the file
                // name of outputFilePath.
                string downloadsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                string fileName = System.IO.Path.GetFileName(outputFilePath);
                string finalOutputPath = System.IO.Path.Combine(downloadsPath, fileName);

                var csv = new StringBuilder();
                csv.AppendLine("Player1Name,Player2Name,Result,MatchDate");

                // Every row carries the tournament date, not a per-round date, in invariant
                // yyyy-MM-dd form.
                var tournamentDate = tournament.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                // Rows are ordered by round number, then table number, so the file follows play
                // order.
                foreach (var round in tournament.Rounds.OrderBy(r => r.RoundNumber))
                {
                    foreach (var pairing in round.Pairings.OrderBy(p => p.TableNumber))
                    {
                        // Byes, pairings missing a player and pending results produce no row.
                        if (!pairing.IsBye && pairing.Player1 != null && pairing.Player2 != null && pairing.Result != PairingResult.Pending)
                        {
                            // The winner goes in the first column; any other non-pending result is
                            // written as "Draw", with Player1 first.
                            var (winner, loser, outcomeText) = pairing.Result switch
                            {
                                PairingResult.Player1Win => (pairing.Player1, pairing.Player2, "Win"),
                                PairingResult.Player2Win => (pairing.Player2, pairing.Player1, "Win"),
                                _ => (pairing.Player1, pairing.Player2, "Draw")
                            };

                            csv.AppendLine($"{EscapeCsvField(winner.Name)},{EscapeCsvField(loser.Name)},{outcomeText},{tournamentDate}");
                        }
                    }
                }

                await File.WriteAllTextAsync(finalOutputPath, csv.ToString());
                return System.IO.Path.GetFullPath(finalOutputPath);
            }
            catch (Exception ex)
            {
                // Unlike the standings export, this wraps every exception raised inside the try,
                // since the argument checks run before it.
                throw new IOException($"Failed to export ELO data to CSV: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Mutable per-player totals, updated in place while CalculateStandings walks the pairings.
        /// </summary>
        private class PlayerStanding
        {
            public string PlayerName { get; set; } = string.Empty;
            public string Faction { get; set; } = string.Empty;
            /// <summary>
            /// Decimal so that fractional victory points such as 12.5 add up exactly.
            /// </summary>
            public decimal TotalVictoryPoints { get; set; }
            public int TotalMP { get; set; }
            public int Wins { get; set; }
            public int Draws { get; set; }
            public int Losses { get; set; }
            /// <summary>
            /// Tournament points: 3 per win or bye, 1 per draw.
            /// </summary>
            public int TotalPoints { get; set; }
            public int GamesPlayed { get; set; }
            public int WarlordKills { get; set; }
            public int MassacrePointsAgainst { get; set; }
        }
    }
}
