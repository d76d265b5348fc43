/*
 * Tests the printable pairing sheet: table order on page one, name order with mirrored rows on
 * page two, HTML encoding of every name, and the sanitised file name.
 */
using System.Text.RegularExpressions;
using MiteRa.Models;
using MiteRa.Utils;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class PairingSheetBuilderTests
{
    /// <summary>
    /// Adds the pairings out of table order (2, 1, 4, 3) so the tests prove the sheet sorts them;
    /// the seventh player gets the bye on table 4.
    /// </summary>
    private static Round SampleRound(Tournament tournament, params Player[] p)
    {
        var round = new Round(2, tournament.Id);
        round.AddPairing(new Pairing(p[4], p[1], 2, Guid.Empty));
        round.AddPairing(new Pairing(p[0], p[3], 1, Guid.Empty));
        round.AddPairing(new Pairing(p[6], 4, Guid.Empty));
        round.AddPairing(new Pairing(p[2], p[5], 3, Guid.Empty));
        return round;
    }

    /// <summary>
    /// The text of each table row of one page, cells joined by "|".
    /// </summary>
    private static string[] Rows(string page) =>
        Regex.Matches(page, "<tr><td>(.*?)</td></tr>").Select(m => Regex.Replace(m.Groups[1].Value, "</td><td>", "|")).ToArray();

    [Fact]
    public void BuildHtml_ListsTablesOnPageOneAndPlayersAToZOnPageTwo()
    {
        // The lower-case "anna" checks that the name sort ignores case.
        var players = new[] { "Gorm", "Eirik", "Cnut", "anna", "Frida", "Bjorn", "Dagny" }.Select(n => NewPlayer(n)).ToArray();
        var tournament = Started(SwissPairingCriteria.Wins, players);
        var html = PairingSheetBuilder.BuildHtml(tournament, SampleRound(tournament, players));

        // Splits on the page-two wrapper, which must occur exactly once.
        var pages = html.Split("<div class=\"page\">");
        Assert.Equal(2, pages.Length);
        Assert.Contains("Spring Open", pages[0]);
        Assert.Contains("2026-05-01 • Round 2", pages[0]);
        // Rows by table, for example Gorm (first player) against anna (fourth player) on table 1.
        Assert.Equal(new[] { "1|Gorm|anna", "2|Frida|Eirik", "3|Cnut|Bjorn", "4|Dagny|BYE" }, Rows(pages[0]));
        // Every player is listed once, from A to Z; the bye player gets BYE and is nobody's
        // opponent.
        Assert.Equal(new[]
        {
            "anna|1|Gorm", "Bjorn|3|Cnut", "Cnut|3|Bjorn", "Dagny|4|BYE",
            "Eirik|2|Frida", "Frida|2|Eirik", "Gorm|1|anna"
        }, Rows(pages[1]));
        Assert.DoesNotContain("<script", html);
    }

    [Fact]
    public void BuildHtml_EncodesNames()
    {
        var players = new[] { "A<b>", "Tom & Jerry" }.Select(n => NewPlayer(n)).ToArray();
        var tournament = Started(SwissPairingCriteria.Wins, players);
        tournament.Name = "<Open>";
        var round = new Round(1, tournament.Id) { Pairings = { new Pairing(players[0], players[1], 1, Guid.Empty) } };

        var html = PairingSheetBuilder.BuildHtml(tournament, round);

        Assert.Contains("A&lt;b&gt;", html);
        Assert.Contains("Tom &amp; Jerry", html);
        Assert.Contains("&lt;Open&gt;", html);
        // The raw tag must not survive anywhere in the output.
        Assert.DoesNotContain("<b>", html);
    }

    [Fact]
    public void BuildFileName_SanitisesTheTournamentName()
    {
        var tournament = Started(SwissPairingCriteria.Wins);
        tournament.Name = "North/South Cup";

        // The slash and the spaces become underscores.
        Assert.Equal("North_South_Cup_Round3_Pairings.pdf",
            PairingSheetBuilder.BuildFileName(tournament, new Round(3, tournament.Id)));
    }
}
