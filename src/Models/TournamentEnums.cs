/*
 * Status and result enums shared by the models, each saved to JSON by member name. Pairings start
 * Pending, rounds start Draft and tournaments start Setup.
 */
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PairingResult
    {
        Pending,
        Player1Win,
        Player2Win,
        Draw
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TournamentStatus
    {
        Setup,
        InProgress,
        Completed
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RoundStatus
    {
        Draft,
  Locked,
    Completed
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SwissPairingCriteria
    {
        Wins,
        VictoryPoints,
        MassacrePoints,
        /// <summary>
        /// Tournament.PairingCriteria turns this into Wins with Elo first-round pairing and club
        /// avoidance.
        /// </summary>
        RankingAndClub
    }
}
