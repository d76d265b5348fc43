/*
 * Unit tests for the Pairing, Round and Tournament models. The Pairing tests pin how RecordResult
 * splits victory points by the massacre or conquest margin and awards a score of 3, 1 or 0. The
 * Round tests pin the Draft, Locked and Completed rules and when a bye counts. The Tournament
 * tests pin registration limits, player changes between rounds, discarding a draft round, and the
 * preset and round-count checks.
 */
using MiteRa.Models;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class PairingTests
{
    private readonly Player _anna = NewPlayer("Anna");
    private readonly Player _bjorn = NewPlayer("Bjorn");

    [Fact]
    public void RecordResult_SplitsVictoryPointsByTheMargin()
    {
        // A margin of 6 (15 against 9) moves 2 of the 20 VP to the winner: 12 to 8.
        var pairing = Game(_anna, _bjorn, PairingResult.Player1Win, 15, 9);

        Assert.Equal((12m, 8m), (pairing.Player1VictoryPoints, pairing.Player2VictoryPoints));
        Assert.Equal((3, 0), (pairing.Player1Score, pairing.Player2Score));
    }

    [Fact]
    public void RecordResult_AWinOnEqualPointsGivesTenAndAHalfToTen()
    {
        // A win on a zero margin still gives the winner half a point more, 10.5 against 10, so the
        // total is no longer 20.
        var pairing = Game(_anna, _bjorn, PairingResult.Player1Win, 10, 10);

        Assert.Equal((10.5m, 10m), (pairing.Player1VictoryPoints, pairing.Player2VictoryPoints));
    }

    [Fact]
    public void RecordResult_UsesConquestPointsOnlyWhenBothAreGiven()
    {
        var both = new Pairing(_anna, _bjorn, 1, Guid.Empty);
        // The last two arguments are the conquest points; the two before them are the massacre
        // points.
        both.RecordResult(PairingResult.Player1Win, 10, 9, 20, 5);
        var one = new Pairing(_anna, _bjorn, 1, Guid.Empty);
        one.RecordResult(PairingResult.Player1Win, 10, 9, 20, null);

        Assert.True(both.UsesConquestPoints);
        // With both conquest points given, the split follows their margin of 15 (20 against 5): 14
        // to 6.
        Assert.Equal((14m, 6m), (both.Player1VictoryPoints, both.Player2VictoryPoints));
        Assert.False(one.UsesConquestPoints);
        // With only one given, both conquest values stay 0 and the split falls back to the
        // massacre margin of 1: 11 to 9.
        Assert.Equal((0, 0), (one.Player1ConquestPoints, one.Player2ConquestPoints));
        Assert.Equal((11m, 9m), (one.Player1VictoryPoints, one.Player2VictoryPoints));
    }

    [Fact]
    public void RecordResult_ADrawOnUnequalPointsGivesTheLargerShareToTheHigherScore()
    {
        var unequal = Game(_anna, _bjorn, PairingResult.Draw, 8, 10);
        var equal = Game(_anna, _bjorn, PairingResult.Draw, 8, 8);
        var reversed = Game(_anna, _bjorn, PairingResult.Draw, 10, 8);

        // A draw margin of 2 gives 11 to whichever side scored higher and 9 to the other.
        Assert.Equal((9m, 11m), (unequal.Player1VictoryPoints, unequal.Player2VictoryPoints));
        Assert.Equal((11m, 9m), (reversed.Player1VictoryPoints, reversed.Player2VictoryPoints));
        Assert.Equal((10m, 10m), (equal.Player1VictoryPoints, equal.Player2VictoryPoints));
        // A draw scores 1 each, whatever the VP split.
        Assert.Equal((1, 1), (unequal.Player1Score, unequal.Player2Score));
    }

    [Fact]
    public void RecordResult_APlayer2WinGivesPlayer2TheWinnersShare()
    {
        var pairing = Game(_anna, _bjorn, PairingResult.Player2Win, 5, 30);

        // A margin of 25 gives player 2 the winner's share, 16 to 4.
        Assert.Equal((4m, 16m), (pairing.Player1VictoryPoints, pairing.Player2VictoryPoints));
        Assert.Equal((0, 3), (pairing.Player1Score, pairing.Player2Score));
        Assert.Same(_bjorn, pairing.Winner);
    }

    [Fact]
    public void RecordResult_IsRefusedOnABye()
    {
        var bye = Bye(_anna);

        // A bye refuses any result, yet it counts as complete without one.
        Assert.Throws<InvalidOperationException>(() => bye.RecordResult(PairingResult.Draw, 0, 0));
        Assert.True(bye.IsComplete);
    }
}

public class RoundTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a fresh Draft round.
    /// </summary>
    private readonly Round _round = new(1, Guid.NewGuid());

    [Fact]
    public void LockAndUnlock_OnlyFromTheRightStatus()
    {
        // Unlocking is refused from Draft and locking is refused from Locked; a lock followed by
        // an unlock returns the round to Draft.
        Assert.Throws<InvalidOperationException>(() => _round.UnlockRound());
        _round.LockRound();
        Assert.Throws<InvalidOperationException>(() => _round.LockRound());
        _round.UnlockRound();

        Assert.Equal(RoundStatus.Draft, _round.Status);
    }

    [Fact]
    public void ALockedRound_RefusesPairingChanges()
    {
        var pairing = new Pairing(NewPlayer("Anna"), NewPlayer("Bjorn"), 1, Guid.Empty);
        _round.AddPairing(pairing);
        _round.LockRound();

        // Once the round is locked, both adding and removing pairings throw.
        Assert.Throws<InvalidOperationException>(() => _round.AddPairing(Bye(NewPlayer("Cnut"))));
        Assert.Throws<InvalidOperationException>(() => _round.RemovePairing(pairing));
        // AddPairing replaced the pairing's Guid.Empty round id with this round's id.
        Assert.Equal(_round.Id, pairing.RoundId);
    }

    [Fact]
    public void AByeCountsTowardStandings_OnlyOnceEveryGameHasAResult()
    {
        var game = new Pairing(NewPlayer("Anna"), NewPlayer("Bjorn"), 1, Guid.Empty);
        var bye = Bye(NewPlayer("Cnut"));
        _round.AddPairing(game);
        _round.AddPairing(bye);

        // The bye does not count while the other game is pending, and the pending game does not
        // count either.
        Assert.False(_round.CountsTowardStandings(bye));
        Assert.False(_round.CountsTowardStandings(game));
        game.RecordResult(PairingResult.Player1Win, 3, 1);
        // Recording the last result is enough to make the bye count.
        Assert.True(_round.CountsTowardStandings(bye));
    }

    [Fact]
    public void CheckIfComplete_CompletesALockedRoundOnlyWhenEveryResultIsIn()
    {
        var game = new Pairing(NewPlayer("Anna"), NewPlayer("Bjorn"), 1, Guid.Empty);
        _round.AddPairing(game);
        _round.LockRound();

        // Without every result the round stays Locked; CheckIfComplete must be called again after
        // the last result to move it to Completed.
        _round.CheckIfComplete();
        Assert.Equal(RoundStatus.Locked, _round.Status);
        game.RecordResult(PairingResult.Draw, 4, 4);
        _round.CheckIfComplete();
        Assert.Equal(RoundStatus.Completed, _round.Status);
    }
}

public class TournamentTests
{
    [Fact]
    public void RegisterPlayer_OnlyInSetupAndUpToMaxPlayers()
    {
        // Three rounds and room for two players.
        var tournament = new Tournament("Open", DateTime.Today, 3, maxPlayers: 2);
        var anna = NewPlayer("Anna");

        Assert.True(tournament.RegisterPlayer(anna));
        // Registering the same player twice is refused and does not use up a place.
        Assert.False(tournament.RegisterPlayer(anna));
        Assert.True(tournament.RegisterPlayer(NewPlayer("Bjorn")));
        // The third player is refused because maxPlayers is 2.
        Assert.False(tournament.RegisterPlayer(NewPlayer("Cnut")));
        tournament.Status = TournamentStatus.InProgress;
        // Unregistering is refused once the tournament has left Setup.
        Assert.False(tournament.UnregisterPlayer(anna));
        Assert.Equal(2, tournament.PlayerCount);
    }

    [Fact]
    public void LateEntryDropAndReinstate_OnlyBetweenRounds()
    {
        var anna = NewPlayer("Anna");
        var bjorn = NewPlayer("Bjorn");
        var tournament = Started(SwissPairingCriteria.Wins, anna, bjorn);
        var pending = new Pairing(anna, bjorn, 1, Guid.Empty);
        // Round 1 holds a game without a result.
        tournament.Rounds.Add(new Round(1, tournament.Id) { Pairings = { pending } });

        // Late entry and drops are refused while a pairing of the latest round lacks a result.
        Assert.False(tournament.AddLatePlayer(NewPlayer("Cnut")));
        Assert.False(tournament.DropPlayer(bjorn));

        pending.RecordResult(PairingResult.Player1Win, 5, 2);
        Assert.True(tournament.AddLatePlayer(NewPlayer("Cnut")));
        Assert.True(tournament.DropPlayer(bjorn));
        // A second drop of the same player is refused.
        Assert.False(tournament.DropPlayer(bjorn));
        Assert.DoesNotContain(bjorn, tournament.ActivePlayers);
        Assert.True(tournament.ReinstatePlayer(bjorn));
        // Anna, the reinstated Bjorn and the late entry Cnut.
        Assert.Equal(3, tournament.ActivePlayers.Count);
    }

    [Fact]
    public void DiscardLatestDraftRound_RebuildsThePairingHistory()
    {
        var anna = NewPlayer("Anna");
        var bjorn = NewPlayer("Bjorn");
        var cnut = NewPlayer("Cnut");
        var tournament = Started(SwissPairingCriteria.Wins, anna, bjorn, cnut);
        AddRound(tournament, Game(anna, bjorn, PairingResult.Draw, 3, 3), Bye(cnut));
        var draft = new Round(2, tournament.Id) { Pairings = { new Pairing(anna, cnut, 1, Guid.Empty), Bye(bjorn) } };
        tournament.Rounds.Add(draft);
        // The history now includes the draft's game between Anna and Cnut and Bjorn's bye.
        tournament.RebuildPairingHistory();

        // Discarding returns the removed draft round.
        Assert.Same(draft, tournament.DiscardLatestDraftRound());
        Assert.False(tournament.HavePlayedBefore(anna.Id, cnut.Id));
        Assert.True(tournament.HavePlayedBefore(bjorn.Id, anna.Id));
        // Bjorn's draft bye is gone; only Cnut's bye from round 1 is left.
        Assert.Equal(new[] { cnut.Id }, tournament.ByeAssignments);
        // With no draft round left on top, nothing is discarded and null is returned.
        Assert.Null(tournament.DiscardLatestDraftRound());
    }

    [Fact]
    public void TheRankingAndClubPreset_ExpandsToItsSettings()
    {
        // The preset's own settings win over the Random and false passed here.
        var tournament = new Tournament("Open", DateTime.Today, 3, SwissPairingCriteria.RankingAndClub,
            firstRoundPairing: FirstRoundPairingMethod.Random, clubAvoidance: false);

        Assert.Equal(SwissPairingCriteria.Wins, tournament.PairingCriteria);
        Assert.Equal(FirstRoundPairingMethod.EloRank, tournament.FirstRoundPairing);
        Assert.True(tournament.ClubAvoidance);
    }

    [Fact]
    public void ARoundCountOutsideOneToSeven_IsRefused()
    {
        // Eight rounds and zero rounds are both refused.
        Assert.Throws<ArgumentException>(() => new Tournament("Open", DateTime.Today, 8));
        Assert.Throws<ArgumentException>(() => new Tournament("Open", DateTime.Today, 0));
    }
}
