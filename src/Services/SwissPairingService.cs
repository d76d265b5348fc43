using System;
using System.Collections.Generic;
using System.Linq;
using MiteRa.Models;

namespace MiteRa.Services
{
    /// <summary>
    /// Pairs the active players of a tournament for one round. Round 1 pairs the top half against
    /// the bottom half (by ELO or after a shuffle); later rounds pair Swiss-style by the
    /// tournament's pairing criteria, avoiding rematches when the field allows it. What it pairs is
    /// recorded in the tournament's pairing history.
    /// </summary>
    public class SwissPairingService
    {
        /// <summary>
        /// ELO used for a player without a ranking.
        /// </summary>
        private const int UnrankedElo = 1500;

        private readonly Random _random = new();

        public List<Pairing> GeneratePairings(Tournament tournament, int roundNumber)
        {
            var ranked = RankPlayers(tournament, roundNumber);
            // The top-ranked player is taken before any shuffle, so a random first round still
            // keeps the bye off the highest ELO.
            Guid? topRankedId = ranked.FirstOrDefault()?.Id;

            if (roundNumber == 1 && tournament.FirstRoundPairing == FirstRoundPairingMethod.Random)
            {
                ranked = ranked.OrderBy(_ => _random.Next()).ToList();
            }

            Player? byePlayer = null;
            if (ranked.Count % 2 == 1)
            {
                // The lowest-ranked player without a bye; only when everyone else has had one does
                // a player get a second.
                byePlayer = ranked.LastOrDefault(p => p.Id != topRankedId && !tournament.HasReceivedBye(p.Id))
                    ?? ranked.Last(p => p.Id != topRankedId);
                ranked.Remove(byePlayer);
            }

            Func<Player, Player, bool> required;
            Func<Player, Player, bool> preferred;
            if (roundNumber == 1)
            {
                var topHalf = ranked.Take(ranked.Count / 2).ToHashSet();
                required = (a, b) => topHalf.Contains(a) != topHalf.Contains(b);
                preferred = (a, b) => required(a, b) && !(tournament.ClubAvoidance && SameClub(a, b));
            }
            else
            {
                required = (_, _) => true;
                preferred = (a, b) => !tournament.HavePlayedBefore(a.Id, b.Id);
            }

            var games = PairFrom(ranked, preferred, new HashSet<string>())
                ?? PairGreedily(ranked, required, preferred);

            var pairings = new List<Pairing>();
            foreach (var (player1, player2) in games)
            {
                pairings.Add(new Pairing(player1, player2, pairings.Count + 1, Guid.Empty));
                tournament.RecordOpponentPairing(player1.Id, player2.Id);
            }

            if (byePlayer != null)
            {
                pairings.Add(new Pairing(byePlayer, pairings.Count + 1, Guid.Empty));
                tournament.RecordByeAssignment(byePlayer.Id);
            }

            return pairings;
        }

        public Guid? GetTopRankedPlayerId(Tournament tournament, int roundNumber)
        {
            return RankPlayers(tournament, roundNumber).FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Active players ranked by the results of the rounds before roundNumber under the
        /// tournament's pairing criteria, ties broken by ELO. Before round 2 nobody has a score,
        /// so the ranking is by ELO alone.
        /// </summary>
        private static List<Player> RankPlayers(Tournament tournament, int roundNumber)
        {
            var players = tournament.ActivePlayers;
            var scores = players.ToDictionary(p => p.Id, _ => 0m);

            foreach (var round in tournament.Rounds.Where(r => r.RoundNumber < roundNumber))
            {
                foreach (var pairing in round.Pairings.Where(round.CountsTowardStandings))
                {
                    AddScore(scores, pairing.Player1, tournament.PairingCriteria switch
                    {
                        SwissPairingCriteria.VictoryPoints => pairing.Player1VictoryPoints,
                        SwissPairingCriteria.MassacrePoints => pairing.Player1MassacrePoints,
                        _ => TournamentPoints(pairing.Result, PairingResult.Player1Win)
                    });

                    if (!pairing.IsBye)
                    {
                        AddScore(scores, pairing.Player2, tournament.PairingCriteria switch
                        {
                            SwissPairingCriteria.VictoryPoints => pairing.Player2VictoryPoints,
                            SwissPairingCriteria.MassacrePoints => pairing.Player2MassacrePoints,
                            _ => TournamentPoints(pairing.Result, PairingResult.Player2Win)
                        });
                    }
                }
            }

            return players
                .OrderByDescending(p => scores[p.Id])
                .ThenByDescending(p => p.EloRanking ?? UnrankedElo)
                .ToList();
        }

        private static void AddScore(Dictionary<Guid, decimal> scores, Player? player, decimal points)
        {
            // Dropped players have no entry: their results no longer rank anyone.
            if (player != null && scores.ContainsKey(player.Id))
            {
                scores[player.Id] += points;
            }
        }

        /// <summary>
        /// 3 for a win (a bye is a Player 1 win), 1 for a draw, 0 otherwise.
        /// </summary>
        private static decimal TournamentPoints(PairingResult result, PairingResult win)
        {
            return result == win ? 3 : result == PairingResult.Draw ? 1 : 0;
        }

        private static bool SameClub(Player a, Player b)
        {
            return !string.IsNullOrWhiteSpace(a.Club) &&
                   string.Equals(a.Club.Trim(), b.Club?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pairs the first free player with the best-ranked free player that allowed accepts,
        /// backtracking when the rest of the field can't then be paired. Returns null when no
        /// pairing of the whole field satisfies allowed. Sets of players found unpairable are
        /// remembered, so no set is searched twice.
        /// </summary>
        private static List<(Player, Player)>? PairFrom(List<Player> free, Func<Player, Player, bool> allowed, HashSet<string> unpairable)
        {
            if (free.Count == 0)
                return new List<(Player, Player)>();

            string key = string.Join(",", free.Select(p => p.Id));
            if (unpairable.Contains(key))
                return null;

            var first = free[0];
            foreach (var opponent in free.Skip(1).Where(o => allowed(first, o)))
            {
                var rest = free.Where(p => p != first && p != opponent).ToList();
                var pairs = PairFrom(rest, allowed, unpairable);
                if (pairs != null)
                {
                    pairs.Insert(0, (first, opponent));
                    return pairs;
                }
            }

            unpairable.Add(key);
            return null;
        }

        /// <summary>
        /// Used when no pairing of the whole field meets every preference: each free player from
        /// the top takes the best-ranked free player it prefers, or else the best-ranked one it is
        /// allowed.
        /// </summary>
        private static List<(Player, Player)> PairGreedily(List<Player> players, Func<Player, Player, bool> required, Func<Player, Player, bool> preferred)
        {
            var free = new List<Player>(players);
            var pairs = new List<(Player, Player)>();
            while (free.Count > 1)
            {
                var first = free[0];
                var allowed = free.Skip(1).Where(o => required(first, o)).ToList();
                var opponent = allowed.FirstOrDefault(o => preferred(first, o)) ?? allowed[0];
                pairs.Add((first, opponent));
                free.Remove(first);
                free.Remove(opponent);
            }
            return pairs;
        }
    }
}
