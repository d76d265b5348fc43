/*
 * Checks the Swiss pairing service on small tournaments: first rounds by Elo or at random, club
 * avoidance, later rounds under each criterion, rematch avoidance, byes and dropped players. Each
 * test builds a started tournament, may append rounds with results, asks for one round's pairings
 * and compares them as name strings. Some tests also read what pairing leaves on the tournament,
 * such as opponent history and bye assignments, so a round must be added before the next is
 * generated.
 */
using MiteRa.Models;
using MiteRa.Services;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class SwissPairingServiceTests
{
    private readonly SwissPairingService _service = new();

    /// <summary>
    /// Sorting the two names makes a game read the same whichever seat each player holds, so Bjorn
    /// against Anna gives "Anna-Bjorn"; a bye reads as "Eirik-BYE".
    /// </summary>
    private static string Names(Pairing pairing) =>
        pairing.IsBye ? $"{pairing.Player1.Name}-BYE" : string.Join("-", new[] { pairing.Player1.Name, pairing.Player2.Name }.Order());

    private static void AssertEachActivePlayerOnce(Tournament tournament, List<Pairing> pairings)
    {
        // A bye adds only Player1. Comparing sorted name lists fails both when someone is left out
        // and when someone is paired twice.
        var paired = pairings.SelectMany(p => p.IsBye ? new[] { p.Player1 } : new[] { p.Player1, p.Player2 });
        Assert.Equal(tournament.ActivePlayers.Select(p => p.Name).Order(), paired.Select(p => p.Name).Order());
    }

    /// <summary>
    /// Pairs the next round as the page does, with every game drawn.
    /// </summary>
    private List<Pairing> PlayDrawnRound(Tournament tournament)
    {
        // The round number is one past the stored rounds, so repeated calls walk rounds 1, 2, 3.
        var pairings = _service.GeneratePairings(tournament, tournament.Rounds.Count + 1);
        // Results are recorded on the pairing objects after they are added, as the bye test below
        // also does.
        AddRound(tournament, pairings.ToArray());
        foreach (var game in pairings.Where(p => !p.IsBye))
            game.RecordResult(PairingResult.Draw, 5, 5);
        return pairings;
    }

    [Fact]
    public void RoundOneByElo_PairsTheTopHalfAgainstTheBottomHalf_ByeToTheLowest()
    {
        // Players are registered out of Elo order, and Bjorn has no Elo, so the registration
        // indexes below (2 for Anna, 1 for Bjorn, 0 for Eirik) differ from table order.
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Eirik", 1300), NewPlayer("Bjorn"), NewPlayer("Anna", 2000), NewPlayer("Cnut", 1600), NewPlayer("Dagny", 1400));

        var pairings = _service.GeneratePairings(tournament, 1);

        Assert.Equal(new[] { "Anna-Bjorn", "Cnut-Dagny", "Eirik-BYE" }, pairings.Select(Names));
        // Tables are numbered from 1 in output order, and the bye takes the last number.
        Assert.Equal(new[] { 1, 2, 3 }, pairings.Select(p => p.TableNumber));
        var anna = tournament.RegisteredPlayers[2];
        // Generating the round already records the opponents and the bye, before any result
        // exists.
        Assert.True(tournament.HavePlayedBefore(anna.Id, tournament.RegisteredPlayers[1].Id));
        Assert.Equal(new[] { tournament.RegisteredPlayers[0].Id }, tournament.ByeAssignments);
        Assert.Equal(anna.Id, _service.GetTopRankedPlayerId(tournament, 1));
    }

    [Fact]
    public void RoundOneRandom_PairsEveryoneOnceAndKeepsTheByeOffTheHighestElo()
    {
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800), NewPlayer("Dagny", 1700), NewPlayer("Eirik", 1600));
        // Random pairings can't be compared exactly, so this test checks only that everyone is
        // seated once and who may not take the bye.
        tournament.FirstRoundPairing = FirstRoundPairingMethod.Random;

        var pairings = _service.GeneratePairings(tournament, 1);

        AssertEachActivePlayerOnce(tournament, pairings);
        Assert.NotEqual("Anna", pairings.Single(p => p.IsBye).Player1.Name);
    }

    [Fact]
    public void ClubAvoidance_SwapsASameClubGame()
    {
        // "Jarls" and "jarls" differ only in case, yet the expected swap shows they count as one
        // club.
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000, "Jarls"), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800, "jarls"), NewPlayer("Dagny", 1700, "Huscarls"));
        tournament.ClubAvoidance = true;

        var pairings = _service.GeneratePairings(tournament, 1);

        Assert.Equal(new[] { "Anna-Dagny", "Bjorn-Cnut" }, pairings.Select(Names));
    }

    [Fact]
    public void ClubAvoidance_StillAvoidsWhatItCanWhenNotEveryClashCanBeAvoided()
    {
        // With three Jarls among four players, some game must be Jarls against Jarls. Only one
        // clash can be avoided, and the expected tables avoid it for Anna.
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000, "Jarls"), NewPlayer("Bjorn", 1900, "Jarls"), NewPlayer("Cnut", 1800, "Jarls"), NewPlayer("Dagny", 1700, "Huscarls"));
        tournament.ClubAvoidance = true;

        var pairings = _service.GeneratePairings(tournament, 1);

        Assert.Equal(new[] { "Anna-Dagny", "Bjorn-Cnut" }, pairings.Select(Names));
    }

    [Theory]
    [InlineData(SwissPairingCriteria.Wins, "Anna-Dagny")]
    [InlineData(SwissPairingCriteria.VictoryPoints, "Anna-Cnut")]
    [InlineData(SwissPairingCriteria.MassacrePoints, "Bjorn-Cnut")]
    public void RoundTwo_PairsTheLeadersByTheCriteria(SwissPairingCriteria criteria, string firstTable)
    {
        // The same round-one results give a different leading table under each criterion, which
        // the theory rows list.
        Player anna = NewPlayer("Anna", 1500), bjorn = NewPlayer("Bjorn", 1500), cnut = NewPlayer("Cnut", 1500), dagny = NewPlayer("Dagny", 1600);
        var tournament = Started(criteria, anna, bjorn, cnut, dagny);
        AddRound(tournament,
            Game(anna, bjorn, PairingResult.Player1Win, 10, 30),
            Game(cnut, dagny, PairingResult.Draw, 40, 5));

        var pairings = _service.GeneratePairings(tournament, 2);

        Assert.Equal(firstTable, Names(pairings[0]));
        Assert.Equal(2, pairings.Count);
    }

    [Fact]
    public void LaterRounds_AvoidARematchWhereTheWholeFieldAllowsIt()
    {
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800),
            NewPlayer("Dagny", 1700), NewPlayer("Eirik", 1600), NewPlayer("Frida", 1500));
        var p = tournament.RegisteredPlayers;
        AddRound(tournament,
            Game(p[0], p[1], PairingResult.Draw, 5, 5), Game(p[2], p[3], PairingResult.Draw, 5, 5), Game(p[4], p[5], PairingResult.Draw, 5, 5));
        // History is rebuilt from the stored rounds before pairing, so the round-one games count
        // as played.
        tournament.RebuildPairingHistory();

        var pairings = _service.GeneratePairings(tournament, 2);

        // The field is all drawn, so pairing neighbours in seed order would repeat every round-one
        // game. Each player meets the next one they haven't played instead.
        Assert.Equal(new[] { "Anna-Cnut", "Bjorn-Eirik", "Dagny-Frida" }, pairings.Select(Names));
    }

    [Fact]
    public void AFieldThatCannotAvoidARematch_IsStillPaired()
    {
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800), NewPlayer("Dagny", 1700));

        // Four players have six possible games, and three rounds of two use them all (checked
        // below), so round 4 must repeat one.
        var opponents = Enumerable.Range(0, 3).SelectMany(_ => PlayDrawnRound(tournament)).Select(Names).ToList();
        var round4 = _service.GeneratePairings(tournament, 4);

        Assert.Equal(6, opponents.Distinct().Count());
        AssertEachActivePlayerOnce(tournament, round4);
    }

    [Fact]
    public void Byes_SkipPlayersWhoHadOneAndNeverGoToTheTopRankedPlayer()
    {
        var tournament = Started(SwissPairingCriteria.MassacrePoints,
            NewPlayer("Anna", 2000), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800));
        var (anna, bjorn, cnut) = (tournament.RegisteredPlayers[0], tournament.RegisteredPlayers[1], tournament.RegisteredPlayers[2]);
        AddRound(tournament, Game(anna, bjorn, PairingResult.Player1Win, 10, 5), Bye(cnut));

        var round2 = _service.GeneratePairings(tournament, 2);
        AddRound(tournament, round2.ToArray());
        round2.Single(p => !p.IsBye).RecordResult(PairingResult.Player1Win, 10, 0);
        var round3 = _service.GeneratePairings(tournament, 3);

        // Cnut already had a bye and Anna ranks top, so the round-2 bye falls to Bjorn.
        Assert.Equal("Bjorn-BYE", Names(round2.Last()));
        Assert.Equal(anna.Id, _service.GetTopRankedPlayerId(tournament, 3));
        // Now both non-leaders have had a bye, so one goes to Cnut rather than to top-ranked Anna.
        Assert.Equal("Cnut-BYE", Names(round3.Last()));
    }

    [Fact]
    public void DroppedPlayers_AreNotPaired()
    {
        var tournament = Started(SwissPairingCriteria.Wins,
            NewPlayer("Anna", 2000), NewPlayer("Bjorn", 1900), NewPlayer("Cnut", 1800), NewPlayer("Dagny", 1700), NewPlayer("Eirik", 1600));
        // Dropping Bjorn leaves four active players, so there is no bye.
        tournament.DropPlayer(tournament.RegisteredPlayers[1]);

        var pairings = _service.GeneratePairings(tournament, 1);

        Assert.DoesNotContain(pairings, p => p.IsBye);
        AssertEachActivePlayerOnce(tournament, pairings);
        Assert.DoesNotContain("Bjorn", pairings.Select(Names).SelectMany(n => n.Split('-')));
    }
}
