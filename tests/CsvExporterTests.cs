/*
 * Checks the CsvExporter outputs against small tournaments built with the TestSupport helpers.
 * Each test asserts on the written lines after the header, which Rows drops. The expected rows pin
 * the column order, the ranking for each win condition, CSV quoting, number formatting that does
 * not depend on culture, and which games the Elo export leaves out.
 */
using System.Globalization;
using MiteRa.Models;
using MiteRa.Utils;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class CsvExporterTests
{
    private readonly Player _anna = NewPlayer("Anna");
    private readonly Player _bjorn = NewPlayer("Bjorn");
    private readonly Player _cnut = NewPlayer("Cnut");
    private readonly Player _dagny = NewPlayer("Dagny");

    /// <summary>
    /// Drops the first line, which is the header.
    /// </summary>
    private static async Task<string[]> Rows(string path) => (await File.ReadAllLinesAsync(path)).Skip(1).ToArray();

    [Theory]
    [InlineData(WinCondition.Wins, "Anna,Cnut,Dagny,Bjorn")]
    [InlineData(WinCondition.VictoryPoints, "Cnut,Anna,Bjorn,Dagny")]
    [InlineData(WinCondition.MassacrePoints, "Cnut,Bjorn,Anna,Dagny")]
    public async Task StandingsCsv_IsOrderedByTheWinCondition(WinCondition winCondition, string expectedOrder)
    {
        _ = Downloads;
        // Massacre points: Anna beats Bjorn while scoring 10 to his 30, and Cnut draws Dagny 40 to
        // 5, so ranking by massacre points alone gives Cnut, Bjorn, Anna, Dagny.
        var tournament = Started(SwissPairingCriteria.Wins, _anna, _bjorn, _cnut, _dagny);
        tournament.WinCondition = winCondition;
        AddRound(tournament,
            Game(_anna, _bjorn, PairingResult.Player1Win, 10, 30),
            Game(_cnut, _dagny, PairingResult.Draw, 40, 5));

        // The folder in the requested path is not used; as the next assertion shows, the file is
        // written to Downloads.
        var path = await CsvExporter.ExportTournamentStandingsToCsvAsync(tournament, $"/elsewhere/order-{winCondition}.csv");

        Assert.Equal(Downloads, Path.GetDirectoryName(path));
        // The second column holds the player name.
        Assert.Equal(expectedOrder, string.Join(",", (await Rows(path)).Select(r => r.Split(',')[1])));
    }

    [Fact]
    public async Task StandingsCsv_CountsAByeAsAWin()
    {
        _ = Downloads;
        var tournament = Started(SwissPairingCriteria.Wins, _anna, _bjorn, _cnut);
        // The comma and the quotes force CSV quoting: the field is wrapped in quotes and each
        // inner quote is doubled.
        _anna.Name = "Anna, the \"Red\"";
        AddRound(tournament, Game(_anna, _bjorn, PairingResult.Player1Win, 12, 3), Bye(_cnut));

        var rows = await Rows(await CsvExporter.ExportTournamentStandingsToCsvAsync(tournament, "bye.csv"));

        // Anna's 12 to 3 win gives her 13 VP to Bjorn's 7, followed by massacre points for and
        // against; Cnut's bye is written as 10 VP, 3 points and one win, which ranks him above
        // Bjorn.
        Assert.Equal(new[]
        {
            "1,\"Anna, the \"\"Red\"\"\",Vikings,13,12,3,3,1,0,0,1,0",
            "2,Cnut,Vikings,10,0,0,3,1,0,0,1,0",
            "3,Bjorn,Vikings,7,3,12,0,0,0,1,1,0"
        }, rows);
    }

    [Fact]
    public async Task StandingsCsv_WritesFractionalVictoryPointsWithAPointInAnyCulture()
    {
        _ = Downloads;
        var tournament = Started(SwissPairingCriteria.Wins, _anna, _bjorn);
        AddRound(tournament, Game(_anna, _bjorn, PairingResult.Player1Win, 10, 10));
        var culture = CultureInfo.CurrentCulture;
        // A German culture would write 10,5 and split the column; the export must still write
        // 10.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var rows = await Rows(await CsvExporter.ExportTournamentStandingsToCsvAsync(tournament, "culture.csv"));

            Assert.Equal("1,Anna,Vikings,10.5,10,10,3,1,0,0,1,0", rows[0]);
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leak the culture into other tests.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task EloCsv_PutsTheWinnerFirstAndLeavesOutByesAndPendingGames()
    {
        _ = Downloads;
        var tournament = Started(SwissPairingCriteria.Wins, _anna, _bjorn, _cnut, _dagny, NewPlayer("Eirik"));
        var round1 = AddRound(tournament,
            Game(_anna, _bjorn, PairingResult.Player1Win, 9, 2),
            Game(_cnut, _dagny, PairingResult.Player2Win, 1, 8),
            Bye(tournament.RegisteredPlayers[4]));
        // Tables are swapped so that Cnut against Dagny is on table 1; the expected output lists
        // it first, so rows follow table number within a round.
        round1.Pairings[0].TableNumber = 2;
        round1.Pairings[1].TableNumber = 1;
        // The second pairing has no result, so it is pending and must not appear.
        var round2 = new Round(2, tournament.Id) { Pairings = { Game(_anna, _cnut, PairingResult.Draw, 5, 5), new Pairing(_bjorn, _dagny, 2, Guid.Empty) } };
        tournament.Rounds.Add(round2);

        var rows = await Rows(await CsvExporter.ExportTournamentEloDataToCsvAsync(tournament, "elo.csv"));

        // The winner comes first even when it is player 2 (Dagny); a draw keeps the stored order;
        // Eirik's bye produces no row.
        Assert.Equal(new[]
        {
            "Dagny,Cnut,Win,2026-05-01",
            "Anna,Bjorn,Win,2026-05-01",
            "Anna,Cnut,Draw,2026-05-01"
        }, rows);
    }
}
