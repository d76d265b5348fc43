/*
 * Holds a tournament's settings, registered players and rounds, plus the pairing history: who has
 * met whom, bye records and an audit log. Players can register only while the status is Setup.
 * RecordOpponentPairing keeps PreviousOpponents symmetric, and HavePlayedBefore relies on that.
 * Bye counts, warlord kills and massacre points against are recomputed from the rounds' pairings
 * on every call. Setting PairingCriteria to RankingAndClub stores Wins and also turns on Elo
 * first-round pairing and club avoidance.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    public class Tournament : INotifyPropertyChanged
    {
  private string _name = string.Empty;
   private DateTime _date;
        private int _numberOfRounds;
   private TournamentStatus _status;
        private SwissPairingCriteria _pairingCriteria;
        private FirstRoundPairingMethod _firstRoundPairing;
        private bool _clubAvoidance;

       [JsonPropertyName("id")]
 public Guid Id { get; set; }

        [JsonPropertyName("name")]
   public string Name
        {
      get => _name;
      set
          {
    _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        [JsonPropertyName("date")]
        public DateTime Date
      {
            get => _date;
set
            {
 _date = value;
 OnPropertyChanged(nameof(Date));
            }
        }

/// <summary>
/// RegisterPlayer and IsFull both check this limit; it raises no PropertyChanged.
/// </summary>
[JsonPropertyName("maxPlayers")]
        public int MaxPlayers { get; set; } = 100;

        [JsonPropertyName("numberOfRounds")]
  public int NumberOfRounds
        {
          get => _numberOfRounds;
   set
        {
         // Throws for values outside 1 to 7, during deserialization as well, because the
         // serializer goes through this setter.
         if (value < 1 || value > 7)
       {
      throw new ArgumentException("Number of rounds must be between 1 and 7");
          }
          _numberOfRounds = value;
       OnPropertyChanged(nameof(NumberOfRounds));
  }
        }

        [JsonPropertyName("pairingCriteria")]
 public SwissPairingCriteria PairingCriteria
        {
            get => _pairingCriteria;
            set
            {
         // RankingAndClub acts as a preset, not a stored value: the getter never returns it, so
         // saved JSON never contains it.
         if (value == SwissPairingCriteria.RankingAndClub)
     {
         _pairingCriteria = SwissPairingCriteria.Wins;
         FirstRoundPairing = FirstRoundPairingMethod.EloRank;
         ClubAvoidance = true;
     }
                else
         {
         _pairingCriteria = value;
 }
                OnPropertyChanged(nameof(PairingCriteria));
    }
        }

 [JsonPropertyName("firstRoundPairing")]
  public FirstRoundPairingMethod FirstRoundPairing
        {
   get => _firstRoundPairing;
     set
   {
      _firstRoundPairing = value;
   OnPropertyChanged(nameof(FirstRoundPairing));
}
 }

   [JsonPropertyName("clubAvoidance")]
        public bool ClubAvoidance
    {
            get => _clubAvoidance;
set
   {
           _clubAvoidance = value;
         OnPropertyChanged(nameof(ClubAvoidance));
       }
        }

 private WinCondition _winCondition = WinCondition.VictoryPoints;
 [JsonPropertyName("winCondition")]
 public WinCondition WinCondition
 {
  get => _winCondition;
  set
  {
   _winCondition = value;
   OnPropertyChanged(nameof(WinCondition));
  }
 }

        [JsonPropertyName("status")]
 public TournamentStatus Status
   {
     get => _status;
  set
   {
 _status = value;
           OnPropertyChanged(nameof(Status));
      }
     }

       [JsonPropertyName("registeredPlayers")]
      public List<Player> RegisteredPlayers { get; set; } = new();

        [JsonPropertyName("rounds")]
        public List<Round> Rounds { get; set; } = new();

     [JsonPropertyName("previousOpponents")]
        public Dictionary<Guid, List<Guid>> PreviousOpponents { get; set; } = new();

        [JsonPropertyName("byeAssignments")]
      public List<Guid> ByeAssignments { get; set; } = new();

        [JsonPropertyName("auditLog")]
        public List<PairingAuditLog> AuditLog { get; set; } = new();

[JsonIgnore]
        public int PlayerCount => RegisteredPlayers.Count;

     [JsonIgnore]
 public bool IsFull => RegisteredPlayers.Count >= MaxPlayers;

 public event PropertyChangedEventHandler? PropertyChanged;

 public Tournament()
 {
  Id = Guid.NewGuid();
  Date = DateTime.UtcNow;
  // 3 keeps the default inside the 1 to 7 range that the setter enforces.
  NumberOfRounds = 3;
  Status = TournamentStatus.Setup;
  PairingCriteria = SwissPairingCriteria.Wins;
 }

        public Tournament(string name, DateTime date, int numberOfRounds, 
            SwissPairingCriteria pairingCriteria = SwissPairingCriteria.Wins,
    int maxPlayers = 100,
     FirstRoundPairingMethod firstRoundPairing = FirstRoundPairingMethod.Random,
            bool clubAvoidance = false,
WinCondition winCondition = WinCondition.VictoryPoints)
  {
  Id = Guid.NewGuid();
      Name = name;
   Date = date;
   NumberOfRounds = numberOfRounds;
            MaxPlayers = maxPlayers;
  Status = TournamentStatus.Setup;
            FirstRoundPairing = firstRoundPairing;
            ClubAvoidance = clubAvoidance;
            WinCondition = winCondition;
            // PairingCriteria is set last, so a RankingAndClub preset overrides the
            // firstRoundPairing and clubAvoidance arguments.
            PairingCriteria = pairingCriteria;
 }

        /// <summary>
        /// Returns false instead of throwing when the status is not Setup, when the tournament is
        /// full, or when a player with the same Id is already registered.
        /// </summary>
        public bool RegisterPlayer(Player player)
 {
  if (Status != TournamentStatus.Setup)
    {
    return false;
    }

  if (RegisteredPlayers.Count >= MaxPlayers)
 {
  return false;
 }

    if (RegisteredPlayers.Contains(player))
    {
  return false;
 }

         RegisteredPlayers.Add(player);
        OnPropertyChanged(nameof(RegisteredPlayers));
    OnPropertyChanged(nameof(PlayerCount));
        return true;
    }

   public bool UnregisterPlayer(Player player)
        {
   if (Status != TournamentStatus.Setup)
 {
    return false;
}

  var removed = RegisteredPlayers.Remove(player);
         if (removed)
                {
     OnPropertyChanged(nameof(RegisteredPlayers));
      OnPropertyChanged(nameof(PlayerCount));
  }
      return removed;
     }

   /// <summary>
   /// Writes both directions and skips entries that already exist, so repeating a call for the same
   /// pair changes nothing.
   /// </summary>
   public void RecordOpponentPairing(Guid player1Id, Guid player2Id)
   {
            if (!PreviousOpponents.ContainsKey(player1Id))
    {
                PreviousOpponents[player1Id] = new List<Guid>();
            }
      
   if (!PreviousOpponents.ContainsKey(player2Id))
            {
   PreviousOpponents[player2Id] = new List<Guid>();
    }

       if (!PreviousOpponents[player1Id].Contains(player2Id))
{
                PreviousOpponents[player1Id].Add(player2Id);
       }

   if (!PreviousOpponents[player2Id].Contains(player1Id))
 {
    PreviousOpponents[player2Id].Add(player1Id);
       }
   }

        /// <summary>
        /// Checks one direction only and relies on the symmetric entries that RecordOpponentPairing
        /// writes.
        /// </summary>
        public bool HavePlayedBefore(Guid player1Id, Guid player2Id)
 {
 return PreviousOpponents.ContainsKey(player1Id) && 
   PreviousOpponents[player1Id].Contains(player2Id);
}

/// <summary>
/// Keeps each Id once; GetByeCountForPlayer does not read this list.
/// </summary>
public void RecordByeAssignment(Guid playerId)
  {
  if (!ByeAssignments.Contains(playerId))
     {
    ByeAssignments.Add(playerId);
 }
}

        public int GetByeCountForPlayer(Guid playerId)
        {
            // Counts bye pairings in all rounds where the player sits as Player1, the seat a bye
            // uses. A player with two byes gets 2 here, although ByeAssignments lists them once.
            return Rounds.Sum(r => r.Pairings.Count(p => p.IsBye && p.Player1?.Id == playerId));
 }

   public bool HasReceivedBye(Guid playerId)
 {
            return GetByeCountForPlayer(playerId) > 0;
 }

     public void AddAuditLogEntry(PairingAuditLog entry)
        {
      AuditLog.Add(entry);
      OnPropertyChanged(nameof(AuditLog));
        }

  protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
   PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
 }

 public override string ToString()
 {
  // The date is printed as year-month-day, followed by the number of registered players against
  // the limit.
  return $"{Name} - {Date:yyyy-MM-dd} ({PlayerCount}/{MaxPlayers} players, {Status})";
 }

 public override bool Equals(object? obj)
 {
  return obj is Tournament tournament && Id.Equals(tournament.Id);
 }

 public override int GetHashCode()
 {
  return Id.GetHashCode();
 }

        /// <summary>
        /// Counts completed non-bye games in which the warlord flag of the player's opponent is
        /// set, whichever seat the player had.
        /// </summary>
        public int GetWarlordKillsForPlayer(Guid playerId)
        {
  int kills = 0;
  foreach (var round in Rounds)
   {
     foreach (var pairing in round.Pairings)
  {
  if (pairing.Result != PairingResult.Pending && !pairing.IsBye)
   {
    if (pairing.Player1?.Id == playerId && pairing.Player2WarlordKilled)
     kills++;
    else if (pairing.Player2?.Id == playerId && pairing.Player1WarlordKilled)
    kills++;
               }
        }
  }
  return kills;
        }

        /// <summary>
        /// Sums the opponent's massacre points over completed non-bye games. Example: a 12 to 5
        /// game as Player1 and an 8 to 3 game as Player2 add 5 and 8, giving 13.
        /// </summary>
        public int GetMassacrePointsAgainstForPlayer(Guid playerId)
        {
   int mp = 0;
         foreach (var round in Rounds)
      {
 foreach (var pairing in round.Pairings)
  {
  if (pairing.Result != PairingResult.Pending && !pairing.IsBye)
   {
    if (pairing.Player1?.Id == playerId)
     mp += pairing.Player2MassacrePoints;
                else if (pairing.Player2?.Id == playerId)
      mp += pairing.Player1MassacrePoints;
       }
     }
   }
 return mp;
     }
    }
}
