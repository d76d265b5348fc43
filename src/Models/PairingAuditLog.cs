/*
 * Records one change to a round's pairings: the round number, a description, and the pairings
 * before and after, held as plain strings in whatever text form the caller supplies. Each entry
 * gets a new Id and a UTC timestamp when built, and deserialization sets the stored values over
 * them.
 */
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    public class PairingAuditLog
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonPropertyName("roundNumber")]
        public int RoundNumber { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Held as text rather than Pairing objects, so an entry keeps no live references to
        /// pairings.
        /// </summary>
        [JsonPropertyName("beforePairings")]
        public string BeforePairings { get; set; } = string.Empty;

        [JsonPropertyName("afterPairings")]
        public string AfterPairings { get; set; } = string.Empty;

        public PairingAuditLog()
        {
            Id = Guid.NewGuid();
            Timestamp = DateTime.UtcNow;
        }

        public PairingAuditLog(int roundNumber, string description, string before, string after)
        {
            Id = Guid.NewGuid();
            Timestamp = DateTime.UtcNow;
            RoundNumber = roundNumber;
            Description = description;
            BeforePairings = before;
            AfterPairings = after;
        }
    }
}
