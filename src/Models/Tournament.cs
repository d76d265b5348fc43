/*
 * Holds one tournament's settings, roster, rounds and pairing history, and raises PropertyChanged
 * from setters and roster methods so bound views can refresh. Players can register or unregister
 * only in Setup. Once the tournament is InProgress, late adds, drops and reinstatements are
 * allowed only between finished rounds. PreviousOpponents and ByeAssignments are derived from
 * Rounds, and RebuildPairingHistory regenerates them, for example after a draft round is
 * discarded. Equality rests on Id alone, and the statistics helpers walk every decided, non-bye
 * pairing to total figures for one player.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace MiteRa.Models;

public class Tournament : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private DateTime _date;
    private int _numberOfRounds;
    private TournamentStatus _status;
    private SwissPairingCriteria _pairingCriteria;
    private FirstRoundPairingMethod _firstRoundPairing;
    private bool _clubAvoidance;
    /// <summary>
    /// The parameterless constructor never assigns WinCondition, so this initializer is what gives
    /// it VictoryPoints.
    /// </summary>
    private WinCondition _winCondition = WinCondition.VictoryPoints;

    public event PropertyChangedEventHandler? PropertyChanged;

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

    [JsonPropertyName("numberOfRounds")]
    public int NumberOfRounds
    {
        get => _numberOfRounds;
        set
        {
            // The accepted range is 1 to 7 inclusive. Because the setter also runs during
            // deserialization, a stored value of 0 or 8 throws while loading.
            if (value < 1 || value > 7)
                throw new ArgumentException("Number of rounds must be between 1 and 7");
            _numberOfRounds = value;
            OnPropertyChanged(nameof(NumberOfRounds));
        }
    }

    [JsonPropertyName("maxPlayers")]
    public int MaxPlayers { get; set; } = 100; // Default max, can be set by user

    [JsonPropertyName("registeredPlayers")]
    public List<Player> RegisteredPlayers { get; set; } = new();

    [JsonPropertyName("pairingCriteria")]
    public SwissPairingCriteria PairingCriteria
    {
        get => _pairingCriteria;
        set
        {
            // RankingAndClub works as a preset and is never kept. Reading the property back after
            // setting it returns Wins, and the setter also overwrites FirstRoundPairing and
            // ClubAvoidance.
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

    [JsonIgnore]
    public List<Player> ActivePlayers =>
        RegisteredPlayers.Where(p => !IsDropped(p.Id)).ToList();

    [JsonIgnore]
    public bool CanChangeRosterMidTournament =>
        Status == TournamentStatus.InProgress &&
        Rounds.Count < NumberOfRounds &&
        (Rounds.Count == 0 || Rounds.Last().Pairings.All(p => p.Result != PairingResult.Pending));

    [JsonIgnore]
    public int PlayerCount => RegisteredPlayers.Count;

    [JsonIgnore]
    public bool IsFull => RegisteredPlayers.Count >= MaxPlayers;

    [JsonPropertyName("rounds")]
    public List<Round> Rounds { get; set; } = new();

    // Track previous opponents to avoid repairing (structure: PlayerID -> List of OpponentIDs)
    [JsonPropertyName("previousOpponents")]
    public Dictionary<Guid, List<Guid>> PreviousOpponents { get; set; } = new();

    // Track who received BYEs across all rounds
    [JsonPropertyName("byeAssignments")]
    public List<Guid> ByeAssignments { get; set; } = new();

    // Track audit trail of pairings
    [JsonPropertyName("auditLog")]
    public List<PairingAuditLog> AuditLog { get; set; } = new();

    /// <summary>
    /// Dropping a player records only the Id here and keeps the Player in RegisteredPlayers.
    /// </summary>
    [JsonPropertyName("droppedPlayerIds")]
    public List<Guid> DroppedPlayerIds { get; set; } = new();

    public Tournament()
    {
        // System.Text.Json uses this public parameterless constructor, so these defaults (new Id,
        // current UTC time, 3 rounds, Wins) last only until the stored values are assigned.
        Id = Guid.NewGuid();
        Date = DateTime.UtcNow;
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
        
        // This is assigned last so that a RankingAndClub argument overrides the firstRoundPairing
        // and clubAvoidance arguments set above.
        PairingCriteria = pairingCriteria;
    }

    public bool RegisterPlayer(Player player)
    {
        if (Status != TournamentStatus.Setup)
            return false;
        if (RegisteredPlayers.Count >= MaxPlayers)
            return false;
        // Duplicates are judged by List.Contains, which relies on Player's own equality.
        if (RegisteredPlayers.Contains(player))
            return false;
        
        RegisteredPlayers.Add(player);
        // PlayerCount is derived from the list, so both notifications are raised.
        OnPropertyChanged(nameof(RegisteredPlayers));
        OnPropertyChanged(nameof(PlayerCount));
        return true;
    }

    public bool UnregisterPlayer(Player player)
    {
        if (Status != TournamentStatus.Setup)
            return false;
        
        // This returns false when the player was not registered. Nothing is raised in that case.
        bool result = RegisteredPlayers.Remove(player);
        if (result)
        {
            OnPropertyChanged(nameof(RegisteredPlayers));
            OnPropertyChanged(nameof(PlayerCount));
        }
        return result;
    }

    public bool IsDropped(Guid playerId) => DroppedPlayerIds.Contains(playerId);

    /// <summary>
    /// The capacity and duplicate checks match RegisterPlayer, but the gate is the between-rounds
    /// condition instead of Setup. The player is only appended to the roster, and earlier rounds
    /// are untouched.
    /// </summary>
    public bool AddLatePlayer(Player player)
    {
        if (!CanChangeRosterMidTournament)
            return false;
        if (RegisteredPlayers.Count >= MaxPlayers || RegisteredPlayers.Contains(player))
            return false;

        RegisteredPlayers.Add(player);
        OnPropertyChanged(nameof(RegisteredPlayers));
        OnPropertyChanged(nameof(PlayerCount));
        return true;
    }

    public bool DropPlayer(Player player)
    {
        // Refusing an already dropped player keeps each Id at most once in DroppedPlayerIds, so
        // one Remove in ReinstatePlayer fully restores the player.
        if (!CanChangeRosterMidTournament || !RegisteredPlayers.Contains(player) || IsDropped(player.Id))
            return false;
        DroppedPlayerIds.Add(player.Id);
        OnPropertyChanged(nameof(DroppedPlayerIds));
        return true;
    }

    public bool ReinstatePlayer(Player player)
    {
        if (!CanChangeRosterMidTournament)
            return false;
        // This returns false when the Id was not in the dropped list.
        bool removed = DroppedPlayerIds.Remove(player.Id);
        if (removed)
            OnPropertyChanged(nameof(DroppedPlayerIds));
        return removed;
    }

    [JsonIgnore]
    public bool CanDiscardLatestRound =>
        Status == TournamentStatus.InProgress &&
        Rounds.Count > 0 &&
        Rounds.Last().Status == RoundStatus.Draft;

    public Round? DiscardLatestDraftRound()
    {
        if (!CanDiscardLatestRound)
            return null;

        var draft = Rounds.Last();
        Rounds.Remove(draft);
        // The history still holds the discarded round's opponents and byes, so it is rebuilt from
        // the remaining rounds instead of being left stale.
        RebuildPairingHistory();
        OnPropertyChanged(nameof(Rounds));
        return draft;
    }

    public void RebuildPairingHistory()
    {
        // Both collections are cleared and every pairing of every round is replayed, including
        // pending results. A pairing with no Player1 is skipped, a bye is credited to Player1, and
        // a non-bye with no Player2 is ignored.
        PreviousOpponents.Clear();
        ByeAssignments.Clear();
        foreach (var pairing in Rounds.SelectMany(r => r.Pairings))
        {
            if (pairing.Player1 == null)
                continue;
            if (pairing.IsBye)
            {
                RecordByeAssignment(pairing.Player1.Id);
            }
            else if (pairing.Player2 != null)
            {
                RecordOpponentPairing(pairing.Player1.Id, pairing.Player2.Id);
            }
        }
    }

    public void RecordOpponentPairing(Guid player1Id, Guid player2Id)
    {
        // Entries are created and filled for both sides. The Contains guards keep each opponent
        // once even when two players meet twice.
        if (!PreviousOpponents.ContainsKey(player1Id))
            PreviousOpponents[player1Id] = new List<Guid>();
        if (!PreviousOpponents.ContainsKey(player2Id))
            PreviousOpponents[player2Id] = new List<Guid>();
        
        if (!PreviousOpponents[player1Id].Contains(player2Id))
            PreviousOpponents[player1Id].Add(player2Id);
        if (!PreviousOpponents[player2Id].Contains(player1Id))
            PreviousOpponents[player2Id].Add(player1Id);
    }

    public bool HavePlayedBefore(Guid player1Id, Guid player2Id)
    {
        // Only player1's list is checked, which is enough because RecordOpponentPairing always
        // writes both directions.
        return PreviousOpponents.ContainsKey(player1Id) && 
               PreviousOpponents[player1Id].Contains(player2Id);
    }

    public void RecordByeAssignment(Guid playerId)
    {
        // Each player appears here at most once, so this list shows whether a player has had a
        // bye, not how many.
        if (!ByeAssignments.Contains(playerId))
            ByeAssignments.Add(playerId);
    }

    public int GetByeCountForPlayer(Guid playerId)
    {
        // The count comes from Rounds rather than ByeAssignments. For example, byes in rounds 1
        // and 3 give 2. Draft rounds are included.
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
        // For example, this gives "Spring Open - 2024-03-09 (12/100 players, Setup)".
        return $"{Name} - {Date:yyyy-MM-dd} ({PlayerCount}/{MaxPlayers} players, {Status})";
    }

    public override bool Equals(object? obj)
    {
        // Two instances with the same Id are equal even if their contents differ, and GetHashCode
        // stays consistent with that.
        if (obj is Tournament other)
            return Id.Equals(other.Id);
        return false;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    public int GetWarlordKillsForPlayer(Guid playerId)
    {
        int count = 0;
        foreach (var round in Rounds)
        {
            foreach (var pairing in round.Pairings)
            {
                // Pending pairings and byes are skipped. The flag read is always the opponent's
                // side, and the else-if counts at most one per pairing.
                if (pairing.Result != PairingResult.Pending && !pairing.IsBye)
                {
                    if (pairing.Player1?.Id == playerId && pairing.Player2WarlordKilled)
                        count++;
                    else if (pairing.Player2?.Id == playerId && pairing.Player1WarlordKilled)
                        count++;
                }
            }
        }
        return count;
    }

    public int GetMassacrePointsAgainstForPlayer(Guid playerId)
    {
        int points = 0;
        foreach (var round in Rounds)
        {
            foreach (var pairing in round.Pairings)
            {
                // This sums the opponent's massacre points. For example, facing 3 points as
                // Player1 and 5 points as Player2 gives 8.
                if (pairing.Result != PairingResult.Pending && !pairing.IsBye)
                {
                    if (pairing.Player1?.Id == playerId)
                        points += pairing.Player2MassacrePoints;
                    else if (pairing.Player2?.Id == playerId)
                        points += pairing.Player1MassacrePoints;
                }
            }
        }
        return points;
    }
}
