using MiteRa.Models;

namespace MiteRa.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The exports write to Downloads under the user profile, so HOME points at one temporary
    /// folder for the whole run. Read this before calling an export.
    /// </summary>
    public static string Downloads { get; }

    static TestSupport()
    {
        var home = TempDir();
        Environment.SetEnvironmentVariable("HOME", home);
        Downloads = Path.Combine(home, "Downloads");
        Directory.CreateDirectory(Downloads);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tournament-manager-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Player NewPlayer(string name, int? elo = null, string club = "") =>
        new(name, $"{name.ToLowerInvariant()}@example.org", "Vikings") { EloRanking = elo, Club = club };

    /// <summary>
    /// A tournament in progress with these players registered.
    /// </summary>
    public static Tournament Started(SwissPairingCriteria criteria, params Player[] players)
    {
        var tournament = new Tournament("Spring Open", new DateTime(2026, 5, 1), 5, criteria,
            firstRoundPairing: FirstRoundPairingMethod.EloRank);
        foreach (var player in players)
            tournament.RegisterPlayer(player);
        tournament.Status = TournamentStatus.InProgress;
        return tournament;
    }

    /// <summary>
    /// Adds a finished round built from the given pairings.
    /// </summary>
    public static Round AddRound(Tournament tournament, params Pairing[] pairings)
    {
        var round = new Round(tournament.Rounds.Count + 1, tournament.Id);
        foreach (var pairing in pairings)
            round.AddPairing(pairing);
        round.LockRound();
        round.CheckIfComplete();
        tournament.Rounds.Add(round);
        return round;
    }

    public static Pairing Game(Player player1, Player player2, PairingResult result, int player1MP, int player2MP)
    {
        var pairing = new Pairing(player1, player2, 0, Guid.Empty);
        pairing.RecordResult(result, player1MP, player2MP);
        return pairing;
    }

    public static Pairing Bye(Player player) => new(player, 0, Guid.Empty);
}
