/*
 * Declares the enums used for tournament settings, round state and game outcomes. Each one carries
 * JsonStringEnumConverter, so System.Text.Json reads and writes them by member name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace MiteRa.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TournamentStatus
{
    Setup = 0,
    InProgress = 1,
    Completed = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WinCondition
{
    Wins = 0,
    VictoryPoints = 1,
    MassacrePoints = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RoundStatus
{
    Draft = 0,     // Can edit individual pairings
    Locked = 1,    // Has some results, can't regenerate
    Completed = 2  // All results recorded
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SwissPairingCriteria
{
    Wins = 0,
    VictoryPoints = 1,
    MassacrePoints = 2,
    /// <summary>
    /// Tournament.PairingCriteria never stores this value. Its setter turns it into Wins, EloRank
    /// first-round pairing and club avoidance.
    /// </summary>
    RankingAndClub = 3
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FirstRoundPairingMethod
{
    Random = 0,
    EloRank = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PairingResult
{
    Pending = 0,
    Player1Win = 1,
    Player2Win = 2,
    Draw = 3
}
