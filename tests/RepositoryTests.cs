/*
 * Checks that the player, club and faction repositories keep their files in step with every
 * change. Assertions read through a fresh repository on the same file, which proves the data
 * reached disk and not just memory. The CSV tests pin header skipping, per-line error messages,
 * duplicate names ignoring case, and that concurrent adds and imports lose nothing.
 */
using MiteRa.Models;
using MiteRa.Persistence;
using static MiteRa.Tests.TestSupport;

namespace MiteRa.Tests;

public class PlayerRepositoryTests
{
    private readonly string _file = Path.Combine(TempDir(), "Data", "players.json");

    [Fact]
    public async Task AddUpdateAndDelete_AreWrittenToTheFile()
    {
        var repository = new PlayerRepository(_file);
        var anna = await repository.AddPlayerAsync(NewPlayer("Anna"));
        anna.Name = "Anna Long";
        // Update returns true for a player the repository knows.
        Assert.True(await repository.UpdatePlayerAsync(anna));
        await repository.AddPlayerAsync(NewPlayer("Bjorn"));

        var reread = new PlayerRepository(_file);
        Assert.Equal(new[] { "Anna Long", "Bjorn" }, (await reread.GetAllPlayersAsync()).Select(p => p.Name));
        // The first delete succeeds; the second finds nothing and returns false.
        Assert.True(await reread.DeletePlayerAsync(anna.Id));
        Assert.False(await reread.DeletePlayerAsync(anna.Id));
        // Only Bjorn is left.
        Assert.Single(await new PlayerRepository(_file).GetAllPlayersAsync());
    }

    [Fact]
    public async Task ImportPlayersFromCsv_SkipsTheHeaderAndReportsBadLines()
    {
        var repository = new PlayerRepository(_file);
        await repository.AddPlayerAsync(NewPlayer("Anna"));
        var csv = Path.Combine(TempDir(), "players.csv");
        await File.WriteAllLinesAsync(csv, new[]
        {
            "Name,Contact,Faction",
            "\"Bjorn\",bjorn@example.org,Vikings",
            ",nobody@example.org,Welsh",
            "anna,anna2@example.org,Scots",
            "",
            "Cnut"
        });

        var (added, skipped, errors) = await repository.ImportPlayersFromCsvAsync(csv);

        Assert.Equal((2, 2), (added, skipped));
        Assert.Equal(new[] { "Line 3: Name is required", "Line 4: Player with name 'anna' already exists" }, errors);
        var bjorn = (await new PlayerRepository(_file).GetAllPlayersAsync()).Single(p => p.Name == "Bjorn");
        // The other two columns fill in the contact details and the faction.
        Assert.Equal(("bjorn@example.org", "Vikings"), (bjorn.ContactDetails, bjorn.Faction));
    }

    [Fact]
    public async Task ConcurrentAddsAndImports_AreAllKeptOnFile()
    {
        var repository = new PlayerRepository(_file);
        var csvFiles = Enumerable.Range(0, 10).Select(i =>
        {
            var csv = Path.Combine(TempDir(), "players.csv");
            File.WriteAllLines(csv, Enumerable.Range(0, 20).Select(j => $"Imported {i}-{j}"));
            return csv;
        }).ToList();

        // A hundred single adds race ten imports of 20 header-less lines each on one repository.
        await Task.WhenAll(Enumerable.Range(0, 100).Select(i => Task.Run(() => repository.AddPlayerAsync(NewPlayer($"Added {i}"))))
            .Concat(csvFiles.Select(csv => Task.Run(async () => Assert.Empty((await repository.ImportPlayersFromCsvAsync(csv)).errors)))));

        // 100 adds plus 10 × 20 imported rows make 300 players, none lost to concurrent writes.
        Assert.Equal(300, (await new PlayerRepository(_file).GetAllPlayersAsync()).Count);
    }

    [Fact]
    public async Task ImportPlayersFromCsv_ReportsAMissingFile()
    {
        // A missing file gives a result with one error message, not an exception.
        var (added, _, errors) = await new PlayerRepository(_file).ImportPlayersFromCsvAsync(Path.Combine(TempDir(), "none.csv"));

        Assert.Equal(0, added);
        Assert.StartsWith("Error reading CSV file", Assert.Single(errors));
    }
}

public class ClubRepositoryTests
{
    private readonly string _file = Path.Combine(TempDir(), "clubs.json");

    [Fact]
    public void AddRenameAndDelete_KeepASortedListOnFile()
    {
        var repository = new ClubRepository(_file);
        // Names are trimmed when added.
        repository.Add(" Jarls ");
        repository.Add("Berserkers");
        // Rename finds the club while ignoring case.
        repository.Rename("jarls", "Huscarls");
        // Renaming a club to a different case of its own name is allowed.
        repository.Rename("Berserkers", "BERSERKERS");

        // The list on file is sorted.
        Assert.Equal(new[] { "BERSERKERS", "Huscarls" }, new ClubRepository(_file).GetAll());
        // Delete also matches while ignoring case.
        repository.Delete("huscarls");
        Assert.Equal(new[] { "BERSERKERS" }, new ClubRepository(_file).GetAll());
    }

    [Fact]
    public void Duplicates_AreRefusedIgnoringCase()
    {
        var repository = new ClubRepository(_file);
        repository.Add("Jarls");
        repository.Add("Berserkers");

        Assert.Throws<InvalidOperationException>(() => repository.Add("jarls"));
        // Renaming onto another club's name, in any case, is refused as well.
        Assert.Throws<InvalidOperationException>(() => repository.Rename("Berserkers", "JARLS"));
    }
}

public class FactionRepositoryTests
{
    [Fact]
    public void GetAll_ReadsTrimmedNonBlankLines()
    {
        var file = Path.Combine(TempDir(), "factions.txt");
        File.WriteAllLines(file, new[] { " Vikings ", "", "Normans", "   " });

        // Lines are trimmed, blank ones are dropped, and file order is kept.
        Assert.Equal(new[] { "Vikings", "Normans" }, new FactionRepository(file).GetAll());
    }

    [Fact]
    public void GetAll_OfAMissingFileIsEmpty()
    {
        // A missing file yields an empty list.
        Assert.Empty(new FactionRepository(Path.Combine(TempDir(), "factions.txt")).GetAll());
    }
}
