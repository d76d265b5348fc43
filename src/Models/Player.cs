/*
 * Describes a registered player: name, contact details, faction, club, registration time and an
 * optional Elo rating. Two Player objects are equal whenever their Ids match, and Tournament's
 * duplicate check and list removal both rely on this.
 */
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    public class Player
    {
        [JsonPropertyName("id")]
      public Guid Id { get; set; }

   [JsonPropertyName("name")]
   public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The JSON key is "email" although the property holds general contact details; changing the
    /// key would stop existing saved data from filling this property.
    /// </summary>
    [JsonPropertyName("email")]
        public string ContactDetails { get; set; } = string.Empty;

        [JsonPropertyName("faction")]
 public string Faction { get; set; } = string.Empty;

      [JsonPropertyName("club")]
        public string Club { get; set; } = string.Empty;

     [JsonPropertyName("dateRegistered")]
        public DateTime DateRegistered { get; set; }

   /// <summary>
   /// Null means that no rating was recorded.
   /// </summary>
   [JsonPropertyName("eloRanking")]
  public int? EloRanking { get; set; }

        public Player()
      {
  Id = Guid.NewGuid();
       DateRegistered = DateTime.UtcNow;
        }

        public Player(string name, string contactDetails, string faction)
     {
    Id = Guid.NewGuid();
  Name = name;
            ContactDetails = contactDetails;
            Faction = faction;
  DateRegistered = DateTime.UtcNow;
        }

        public override string ToString()
        {
   return $"{Name} ({Faction})";
        }

        public override bool Equals(object? obj)
        {
      return obj is Player player && Id == player.Id;
        }

        public override int GetHashCode()
        {
      return Id.GetHashCode();
        }
    }
}
