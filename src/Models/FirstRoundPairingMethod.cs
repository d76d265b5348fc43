/*
 * Ways to pair the first round, saved to JSON by member name; Tournament defaults to Random.
 */
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum FirstRoundPairingMethod
    {
        Random,
        EloRank
    }
}
