/*
 * Holds one table's game within a round: the two players, the result, and the massacre, conquest
 * and victory points and match score that follow from it. A pairing starts Pending, or already
 * decided as a bye, and RecordResult fills in points and score together from the reported result.
 * CalculateVictoryPoints turns the gap between the compared points into a winner and loser share
 * that sums to 20, except for the 10.5 to 10 case. Only the players, table, result and bye flag
 * raise PropertyChanged; the point and score fields change silently. Identity is the Id alone.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    public class Pairing : INotifyPropertyChanged
    {
        private Player _player1;
        private Player _player2;
        private int _tableNumber;
        private PairingResult _result;
        private bool _isBye;

        /// <summary>
        /// Each constructor assigns a fresh Guid, and deserialization then sets the stored id over
        /// it; Equals and GetHashCode use only this value.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("player1")]
        public Player Player1
        {
            get => _player1;
            set
            {
                _player1 = value;
                OnPropertyChanged(nameof(Player1));
            }
        }

        [JsonPropertyName("player2")]
        public Player Player2
        {
            get => _player2;
            set
            {
                _player2 = value;
                OnPropertyChanged(nameof(Player2));
            }
        }

        [JsonPropertyName("tableNumber")]
        public int TableNumber
        {
            get => _tableNumber;
            set
            {
                _tableNumber = value;
                OnPropertyChanged(nameof(TableNumber));
            }
        }

        [JsonPropertyName("result")]
        public PairingResult Result
        {
            get => _result;
            set
            {
                _result = value;
                OnPropertyChanged(nameof(Result));
            }
        }

        [JsonPropertyName("player1MassacrePoints")]
        public int Player1MassacrePoints { get; set; }

        [JsonPropertyName("player2MassacrePoints")]
        public int Player2MassacrePoints { get; set; }

        /// <summary>
        /// True only when RecordResult received both conquest values, in which case conquest points
        /// rather than massacre points decide the VP split.
        /// </summary>
        [JsonPropertyName("usesConquestPoints")]
        public bool UsesConquestPoints { get; set; }

        [JsonPropertyName("player1ConquestPoints")]
        public int Player1ConquestPoints { get; set; }

        [JsonPropertyName("player2ConquestPoints")]
        public int Player2ConquestPoints { get; set; }

        /// <summary>
        /// Held as decimal because a decisive result with equal points gives the winner 10.5.
        /// </summary>
        [JsonPropertyName("player1VictoryPoints")]
        public decimal Player1VictoryPoints { get; set; }

        [JsonPropertyName("player2VictoryPoints")]
        public decimal Player2VictoryPoints { get; set; }

        /// <summary>
        /// Both arguments only feed the absolute difference, so the caller decides which side
        /// receives which share. Example: 12 against 5 gives a gap of 7, which falls in the 7 to 10
        /// band, so the result is (13, 7). isEqualMPDraw only matters when the gap is 0.
        /// </summary>
        public static (decimal winnerVP, decimal loserVP) CalculateVictoryPoints(int winnerMP, int loserMP, bool isEqualMPDraw = false)
        {
            var mpDifference = Math.Abs(winnerMP - loserMP);
            
            // A decisive result with equal points still rewards the declared winner, by half a
            // point: (10.5, 10).
            if (mpDifference == 0 && !isEqualMPDraw)
            {
                return (10.5m, 10m);
            }
            
            // Bands are inclusive and widen from three points to five; a gap of 36 or more caps at
            // (19, 1).
            return mpDifference switch
            {
                0 => (10m, 10m),
                >= 1 and <= 3 => (11m, 9m),
                >= 4 and <= 6 => (12m, 8m),
                >= 7 and <= 10 => (13m, 7m),
                >= 11 and <= 15 => (14m, 6m),
                >= 16 and <= 20 => (15m, 5m),
                >= 21 and <= 25 => (16m, 4m),
                >= 26 and <= 30 => (17m, 3m),
                >= 31 and <= 35 => (18m, 2m),
                >= 36 => (19m, 1m),
                _ => (10m, 10m)
            };
        }

        /// <summary>
        /// Match score is 3 for a win, 1 for a draw and 0 otherwise, and only RecordResult sets it,
        /// so a bye keeps 0 here even though it carries 10 VP.
        /// </summary>
        [JsonPropertyName("player1Score")]
        public int Player1Score { get; set; }

        [JsonPropertyName("player2Score")]
        public int Player2Score { get; set; }

        [JsonPropertyName("player1WarlordKilled")]
        public bool Player1WarlordKilled { get; set; }

        [JsonPropertyName("player2WarlordKilled")]
        public bool Player2WarlordKilled { get; set; }

        [JsonPropertyName("isBye")]
        public bool IsBye
        {
            get => _isBye;
            set
            {
                _isBye = value;
                OnPropertyChanged(nameof(IsBye));
            }
        }

        [JsonPropertyName("roundId")]
        public Guid RoundId { get; set; }

        /// <summary>
        /// A bye counts as complete from construction, because its result starts as Player1Win.
        /// </summary>
        [JsonIgnore]
        public bool IsComplete => Result != PairingResult.Pending;

        /// <summary>
        /// For a bye this is Player1; a draw or a pending result gives null.
        /// </summary>
        [JsonIgnore]
        public Player? Winner => Result switch
        {
            PairingResult.Player1Win => Player1,
            PairingResult.Player2Win => Player2,
            _ => null
        };

        [JsonIgnore]
        public Player? Loser => Result switch
        {
            PairingResult.Player1Win => Player2,
            PairingResult.Player2Win => Player1,
            _ => null
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Lets the JSON serializer create an instance and then set the stored values over these
        /// defaults; the players stay unset until it does.
        /// </summary>
        public Pairing()
        {
            Id = Guid.NewGuid();
            Result = PairingResult.Pending;
            Player1MassacrePoints = 0;
            Player2MassacrePoints = 0;
            Player1VictoryPoints = 0m;
            Player2VictoryPoints = 0m;
            Player1Score = 0;
            Player2Score = 0;
            Player1WarlordKilled = false;
            Player2WarlordKilled = false;
            IsBye = false;
        }

        public Pairing(Player player1, Player player2, int tableNumber, Guid roundId)
        {
            Id = Guid.NewGuid();
            Player1 = player1;
            Player2 = player2;
            TableNumber = tableNumber;
            RoundId = roundId;
            Result = PairingResult.Pending;
            Player1MassacrePoints = 0;
            Player2MassacrePoints = 0;
            Player1VictoryPoints = 0m;
            Player2VictoryPoints = 0m;
            Player1Score = 0;
            Player2Score = 0;
            Player1WarlordKilled = false;
            Player2WarlordKilled = false;
            IsBye = false;
        }

        /// <summary>
        /// Builds a bye: no second player, already decided as a Player1 win with a flat 10 VP and
        /// no match score. RecordResult refuses byes, so these values stay as set here.
        /// </summary>
        public Pairing(Player player, int tableNumber, Guid roundId)
        {
            Id = Guid.NewGuid();
            Player1 = player;
            Player2 = null;
            TableNumber = tableNumber;
            RoundId = roundId;
            Result = PairingResult.Player1Win;
            Player1MassacrePoints = 0;
            Player2MassacrePoints = 0;
            Player1VictoryPoints = 10m;
            Player2VictoryPoints = 0m;
            Player1Score = 0;
            Player2Score = 0;
            Player1WarlordKilled = false;
            Player2WarlordKilled = false;
            IsBye = true;
        }

        /// <summary>
        /// Stores the reported result and points, then derives VP and score from them. Example,
        /// Player1Win at 5 to 12 MP with no CP: the gap is 7, so Player1 gets 13 VP and Player2
        /// gets 7, even though Player1 scored fewer MP. A Pending result leaves the earlier VP
        /// untouched but still overwrites the points and resets both scores to 0.
        /// </summary>
        public void RecordResult(PairingResult result, int player1MP, int player2MP, int? player1CP = null, int? player2CP = null)
        {
            if (IsBye)
            {
                throw new InvalidOperationException("Cannot record result for a bye pairing");
            }

            Result = result;
            Player1MassacrePoints = player1MP;
            Player2MassacrePoints = player2MP;
            
            // If either CP value is missing, both stored CP become 0 and the split falls back to
            // massacre points.
            var usingCP = player1CP.HasValue && player2CP.HasValue;
            UsesConquestPoints = usingCP;
            Player1ConquestPoints = usingCP ? player1CP!.Value : 0;
            Player2ConquestPoints = usingCP ? player2CP!.Value : 0;
            
            var pointsForComparison1 = usingCP ? Player1ConquestPoints : player1MP;
            var pointsForComparison2 = usingCP ? Player2ConquestPoints : player2MP;
            
            // A draw takes the 10 to 10 arm only when the compared points are equal. A draw with
            // unequal points still gets an uneven split, and the player with more points gets the
            // larger share.
            if (result == PairingResult.Draw)
            {
                // Example: a draw at 20 to 14 CP has a gap of 6, giving (12, 8) with the 12 going
                // to Player1; a draw at 14 to 14 gives (10, 10).
                var (winnerVP, loserVP) = CalculateVictoryPoints(pointsForComparison1, pointsForComparison2, isEqualMPDraw: true);
                (Player1VictoryPoints, Player2VictoryPoints) = pointsForComparison1 >= pointsForComparison2
                    ? (winnerVP, loserVP)
                    : (loserVP, winnerVP);
            }
            else if (result == PairingResult.Player1Win)
            {
                var (winnerVP, loserVP) = CalculateVictoryPoints(pointsForComparison1, pointsForComparison2, isEqualMPDraw: false);
                Player1VictoryPoints = winnerVP;
                Player2VictoryPoints = loserVP;
            }
            else if (result == PairingResult.Player2Win)
            {
                // Player2's points go in as the winner's, and the shares are then mapped back to
                // each side.
                var (winnerVP, loserVP) = CalculateVictoryPoints(pointsForComparison2, pointsForComparison1, isEqualMPDraw: false);
                Player1VictoryPoints = loserVP;
                Player2VictoryPoints = winnerVP;
            }
            
            Player1Score = result switch
            {
                PairingResult.Player1Win => 3,
                PairingResult.Draw => 1,
                _ => 0
            };
            
            Player2Score = result switch
            {
                PairingResult.Player2Win => 3,
                PairingResult.Draw => 1,
                _ => 0
            };
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            if (IsBye)
            {
                // A bye shows only Player1 and its fixed VP; the absent Player2 is never read.
                return $"Table {TableNumber}: {Player1?.Name} (BYE - {Player1VictoryPoints} VP)";
            }
            
            // The text reads from Player1's side, so on a Player2 win it says that Player1 lost to
            // Player2.
            var resultString = Result switch
            {
                PairingResult.Pending => "vs",
                PairingResult.Player1Win => $"defeated ({Player1VictoryPoints}-{Player2VictoryPoints} VP)",
                PairingResult.Player2Win => $"lost to ({Player1VictoryPoints}-{Player2VictoryPoints} VP)",
                PairingResult.Draw => $"drew with ({Player1VictoryPoints}-{Player2VictoryPoints} VP)",
                _ => "vs"
            };
            
            return $"Table {TableNumber}: {Player1?.Name} {resultString} {Player2?.Name} [MP: {Player1MassacrePoints}-{Player2MassacrePoints}]";
        }

        public override bool Equals(object? obj)
        {
            // Equality is by Id only, so two pairings of the same players in different rounds are
            // different, while a deserialized copy equals its source.
            return obj is Pairing pairing && Id.Equals(pairing.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
