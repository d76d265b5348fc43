/*
 * Holds one round's pairings and its status. LockRound and UnlockRound move the status from Draft
 * to Locked and back, and CheckIfComplete moves it from Locked to Completed. Pairings can be added
 * or removed through this class only while the round is a draft, and each addition stamps the
 * pairing with this round's Id. CountsTowardStandings and CheckIfComplete both judge progress by
 * whether results are still Pending.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MiteRa.Models
{
    public class Round : INotifyPropertyChanged
    {
 private int _roundNumber;
 private bool _isComplete;
 private RoundStatus _status;

 [JsonPropertyName("id")]
 public Guid Id { get; set; }

 [JsonPropertyName("roundNumber")]
 public int RoundNumber
 {
  get => _roundNumber;
  set
  {
   _roundNumber = value;
   OnPropertyChanged(nameof(RoundNumber));
  }
 }

 [JsonPropertyName("status")]
 public RoundStatus Status
 {
  get => _status;
  set
  {
   _status = value;
   OnPropertyChanged(nameof(Status));
  }
 }

 [JsonPropertyName("isComplete")]
 public bool IsComplete
 {
  get => _isComplete;
  set
  {
   _isComplete = value;
   OnPropertyChanged(nameof(IsComplete));
  }
 }

        /// <summary>
        /// The list can be set and changed from outside; the lock check guards only AddPairing and
        /// RemovePairing.
        /// </summary>
        [JsonPropertyName("pairings")]
        public List<Pairing> Pairings { get; set; } = new();

 [JsonPropertyName("tournamentId")]
 public Guid TournamentId { get; set; }

 public event PropertyChangedEventHandler? PropertyChanged;

 public Round()
 {
  Id = Guid.NewGuid();
  Status = RoundStatus.Draft;
 }

 public Round(int roundNumber, Guid tournamentId)
 {
  Id = Guid.NewGuid();
  RoundNumber = roundNumber;
  TournamentId = tournamentId;
  Status = RoundStatus.Draft;
 }

        public void AddPairing(Pairing pairing)
        {
            if(Status ==RoundStatus.Locked || Status ==RoundStatus.Completed)
     {
  throw new InvalidOperationException("Cannot modify pairings in a locked or completed round");
 }

 // Overwrites any RoundId the pairing already had, so it points to this round.
 pairing.RoundId = Id;
 Pairings.Add(pairing);
 OnPropertyChanged(nameof(Pairings));
        }

        public void RemovePairing(Pairing pairing)
        {
       if (Status == RoundStatus.Locked || Status == RoundStatus.Completed)
 {
  throw new InvalidOperationException("Cannot modify pairings in a locked or completed round");
   }

   // Removal compares through Pairing.Equals, that is by Id; if the pairing is absent nothing is
   // removed, but PropertyChanged is still raised.
   Pairings.Remove(pairing);
   OnPropertyChanged(nameof(Pairings));
        }

 public void LockRound()
 {
  if (Status != RoundStatus.Draft)
  {
   throw new InvalidOperationException("Can only lock draft rounds");
  }

  Status = RoundStatus.Locked;
 }

 public void UnlockRound()
 {
  if (Status != RoundStatus.Locked)
  {
   throw new InvalidOperationException("Can only unlock locked rounds");
  }

  Status = RoundStatus.Draft;
 }

        /// <summary>
        /// A pending game never counts. A bye counts only once every real game in the round has a
        /// result, so byes stay out of the standings while the round is in play.
        /// </summary>
        public bool CountsTowardStandings(Pairing pairing)
        {
            if (pairing.Result == PairingResult.Pending)
            {
                return false;
            }
            
            if (pairing.IsBye)
            {
            return Pairings.All(p => p.IsBye || p.Result != PairingResult.Pending);
            }
            
            return true;
        }

     /// <summary>
     /// An empty round counts as complete, because All is true when there are no elements. Only a
     /// locked round moves to Completed; a draft stays Draft even when every result is in.
     /// </summary>
     public void CheckIfComplete()
        {
  IsComplete = Pairings.All(p => p.Result != PairingResult.Pending);
        if (IsComplete && Status == RoundStatus.Locked)
   {
     Status = RoundStatus.Completed;
  }
        }

  protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
 {
  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
 }

 public override bool Equals(object? obj)
 {
  return obj is Round round && Id.Equals(round.Id);
 }

 public override int GetHashCode()
 {
  return Id.GetHashCode();
 }
    }
}
