/*
 * Exercises TournamentPersistenceService and TournamentTransferService against a temporary folder.
 * A saved tournament is one JSON file named from the sanitised name and the date. Corrupt files
 * are skipped by bulk loading but refused when loaded one by one. The transfer tests cover the
 * export wrapper and its format version, the plain-JSON fallback, the copy and overwrite import
 * modes, and the merging of players and clubs into their repositories.
 */
using System.Text.Json;
using MiteRa.Models;
using MiteRa.Persistence;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class TournamentPersistenceServiceTests
{
    /// <summary>
    /// xUnit creates the class for each test, so every test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = TempDir();
    private readonly Player _anna = NewPlayer("Anna");
    private readonly Player _bjorn = NewPlayer("Bjorn");
    private readonly Player _cnut = NewPlayer("Cnut");

    /// <summary>
    /// Two completed rounds: Bjorn beats Anna 9 to 4 while Cnut has the bye, then Anna and Cnut
    /// draw 6 all while Bjorn has the bye.
    /// </summary>
    private Tournament Played(string name)
    {
        var tournament = Started(SwissPairingCriteria.VictoryPoints, _anna, _bjorn, _cnut);
        tournament.Name = name;
        AddRound(tournament, Game(_anna, _bjorn, PairingResult.Player2Win, 4, 9), Bye(_cnut));
        AddRound(tournament, Game(_anna, _cnut, PairingResult.Draw, 6, 6), Bye(_bjorn));
        return tournament;
    }

    [Fact]
    public async Task SaveAndLoad_RoundTripsUnderTheSanitisedNameAndDate()
    {
        var service = new TournamentPersistenceService(_folder);
        var tournament = Played("Spring/Open Cup");

        var path = await service.SaveTournamentAsync(tournament);
        var loaded = await service.LoadTournamentAsync(path);

        // The slash in the name becomes an underscore and the date is appended.
        Assert.Equal("Spring_Open_Cup_2026-05-01.json", Path.GetFileName(path));
        Assert.Equal(tournament.Id, loaded.Id);
        Assert.Equal(SwissPairingCriteria.VictoryPoints, loaded.PairingCriteria);
        // The round status survives the round trip.
        Assert.Equal(RoundStatus.Completed, loaded.Rounds[0].Status);
        var game = loaded.Rounds[0].Pairings[0];
        // Bjorn's 9 to 4 win, a margin of 5, was stored as 12 VP.
        Assert.Equal((PairingResult.Player2Win, 9, 12m), (game.Result, game.Player2MassacrePoints, game.Player2VictoryPoints));
        // Existence is keyed by name and date, so the same name one day later is not found.
        Assert.True(service.TournamentExists("Spring/Open Cup", tournament.Date));
        Assert.False(service.TournamentExists("Spring/Open Cup", tournament.Date.AddDays(1)));
    }

    [Fact]
    public async Task LoadAllTournaments_SkipsACorruptFile()
    {
        var service = new TournamentPersistenceService(_folder);
        await service.SaveTournamentAsync(Played("Good"));
        // A file with a valid name but invalid JSON.
        await File.WriteAllTextAsync(Path.Combine(_folder, "Broken_2026-05-01.json"), "{ not json");

        var all = await service.LoadAllTournamentsAsync();

        // Bulk loading skips the corrupt file and returns only the good tournament.
        Assert.Equal("Good", Assert.Single(all).Name);
        // Loading that file directly throws InvalidOperationException instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadTournamentAsync(Path.Combine(_folder, "Broken_2026-05-01.json")));
    }

    [Fact]
    public async Task DeleteTournament_RemovesTheFileOnce()
    {
        var service = new TournamentPersistenceService(_folder);
        var path = await service.SaveTournamentAsync(Played("Gone"));

        Assert.True(service.DeleteTournament(path));
        // The second delete finds no file and returns false.
        Assert.False(service.DeleteTournament(path));
        Assert.Empty(service.ListTournamentFiles());
    }

    [Fact]
    public async Task ExportStandingsToCsv_OrdersByPointsWithTheByeAsAWin()
    {
        _ = Downloads;
        var path = await new TournamentPersistenceService(_folder).ExportStandingsToCsvAsync(Played("Standings Plain"));

        Assert.Equal(Downloads, Path.GetDirectoryName(path));
        // Bjorn has one win plus a bye counted as a win, for 6 points; Cnut has a bye plus a draw,
        // for 4; Anna has a loss plus a draw, for 1.
        Assert.Equal(new[]
        {
            "PlayerName,Wins,Losses,Draws,Points",
            "Bjorn,2,0,0,6",
            "Cnut,1,0,1,4",
            "Anna,0,1,1,1"
        }, await File.ReadAllLinesAsync(path));
    }

    [Fact]
    public async Task ExportTournamentStandingsToCsv_WritesTheDatedFileInDownloads()
    {
        _ = Downloads;
        var path = await new TournamentPersistenceService(_folder).ExportTournamentStandingsToCsvAsync(Played("Standings Full"));

        // The full export goes to Downloads under the sanitised name, "_Standings_" and the date.
        Assert.Equal(Path.Combine(Downloads, "Standings_Full_Standings_2026-05-01.csv"), path);
        Assert.StartsWith("Rank,Player Name,Faction,VP", File.ReadLines(path).First());
    }
}

public class TournamentTransferServiceTests
{
    private readonly string _folder = TempDir();
    private readonly TournamentPersistenceService _persistence;
    private readonly TournamentTransferService _transfer;

    public TournamentTransferServiceTests()
    {
        // Saved tournaments live in a Tournaments subfolder of the temporary folder.
        _persistence = new TournamentPersistenceService(Path.Combine(_folder, "Tournaments"));
        _transfer = new TournamentTransferService(_persistence);
    }

    private static Tournament Sample()
    {
        // Anna has an Elo of 1800 and the club Jarls; Bjorn has only the club Huscarls.
        var tournament = Started(SwissPairingCriteria.Wins, NewPlayer("Anna", 1800, "Jarls"), NewPlayer("Bjorn", club: "Huscarls"));
        AddRound(tournament, Game(tournament.RegisteredPlayers[0], tournament.RegisteredPlayers[1], PairingResult.Player1Win, 7, 2));
        return tournament;
    }

    [Fact]
    public async Task ExportAndRead_GiveBackTheWholeTournament()
    {
        var tournament = Sample();
        var file = Path.Combine(_folder, "out", TournamentTransferService.BuildExportFileName(tournament));

        await _transfer.ExportTournamentAsync(tournament, file);
        var read = await _transfer.ReadExportFileAsync(file);

        // The export name is the sanitised name and the date with the .sagatourney extension.
        Assert.EndsWith("Spring_Open_2026-05-01.sagatourney", file);
        Assert.Equal(tournament.Id, read.Id);
        Assert.Equal(PairingResult.Player1Win, read.Rounds.Single().Pairings.Single().Result);
        // The Elo ranking is carried through the export.
        Assert.Equal(1800, read.RegisteredPlayers[0].EloRanking);
    }

    [Fact]
    public async Task ReadExportFile_AcceptsAPlainTournamentJson()
    {
        var file = Path.Combine(_folder, "plain.json");
        // A bare Tournament, serialised without the export wrapper.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(Sample()));

        Assert.Equal("Spring Open", (await _transfer.ReadExportFileAsync(file)).Name);
    }

    [Theory]
    [InlineData("{\"formatVersion\": 2, \"tournament\": {\"name\": \"Later\"}}", "newer version")]
    [InlineData("{\"formatVersion\": 1, \"tournament\": null}", "does not contain a tournament")]
    [InlineData("{ broken", "not a valid")]
    public async Task ReadExportFile_RefusesWhatItCannotImport(string json, string message)
    {
        var file = Path.Combine(_folder, "bad.sagatourney");
        await File.WriteAllTextAsync(file, json);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _transfer.ReadExportFileAsync(file));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Import_AsACopyRenamesWithANewIdAndAsAnOverwriteReplaces()
    {
        var original = Sample();
        await _persistence.SaveTournamentAsync(original);

        // Same name and date as the saved original, imported as a copy.
        var copy = await _transfer.ImportTournamentAsync(Sample(), ImportConflictResolution.ImportAsCopy);
        var imported = Sample();
        var overwrite = await _transfer.ImportTournamentAsync(imported, ImportConflictResolution.Overwrite);

        // The copy takes the name with " (Imported)" and a new id, so it does not clash with the
        // original.
        Assert.True(copy.WasRenamed);
        Assert.Equal("Spring Open (Imported)", copy.TournamentName);
        Assert.NotEqual(original.Id, (await _persistence.LoadTournamentAsync(copy.FilePath)).Id);
        Assert.True(overwrite.Overwrote);
        // Overwrite replaces the file with the same name and date, which now holds the imported
        // id.
        Assert.Equal(imported.Id, (await _persistence.LoadTournamentByNameAsync("Spring Open", original.Date))!.Id);
        // The copy and the overwritten original make two files.
        Assert.Equal(2, _persistence.ListTournamentFiles().Count);
    }

    [Fact]
    public async Task Import_MergesUnknownPlayersAndClubs()
    {
        var players = new PlayerRepository(Path.Combine(_folder, "players.json"));
        await players.AddPlayerAsync(new Player("Anna A.", "ANNA@example.org", "Welsh"));
        var clubs = new ClubRepository(Path.Combine(_folder, "clubs.json"));
        // Lower case, so the import's "Jarls" has to match it while ignoring case.
        clubs.Add("jarls");

        var result = await _transfer.ImportTournamentAsync(Sample(), ImportConflictResolution.Overwrite, players, clubs);

        // One player is added and one is recognised as known; only Huscarls is a new club, because
        // "Jarls" matched "jarls".
        Assert.Equal((1, 1, 1), (result.PlayersAdded, result.PlayersAlreadyKnown, result.ClubsAdded));
        // The known player is not added again, so the list holds the stored "Anna A." and the new
        // Bjorn.
        Assert.Equal(new[] { "Anna A.", "Bjorn" }, (await players.GetAllPlayersAsync()).Select(p => p.Name));
        Assert.Equal(new[] { "Huscarls", "jarls" }, clubs.GetAll());
    }
}
