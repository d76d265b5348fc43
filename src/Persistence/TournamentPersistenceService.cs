namespace MiteRa.Persistence
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using MiteRa.Models;
    using MiteRa.Utils;

    /// <summary>
    /// Service for persisting tournaments to the file system.
    /// Each tournament is saved as a separate JSON file in the Data folder.
    /// </summary>
    public class TournamentPersistenceService
    {
        private readonly string _dataFolder;
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// The default on-disk folder used to store tournaments
        /// (Data\Tournaments below the application's base directory).
        /// </summary>
        public static string DefaultDataFolder =>
            Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Data",
                "Tournaments");

        /// <summary>
        /// Initializes a new instance of the TournamentPersistenceService class.
        /// </summary>
        public TournamentPersistenceService()
            : this(DefaultDataFolder)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TournamentPersistenceService class with a custom data folder path.
        /// </summary>
        /// <param name="dataFolder">The folder path where tournament files will be stored.</param>
        public TournamentPersistenceService(string dataFolder)
        {
            this._dataFolder = dataFolder;
            this._jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true
            };

            this.EnsureDataFolderExists();
        }

        /// <summary>
        /// Ensures that the data folder exists, creating it if necessary.
        /// </summary>
        private void EnsureDataFolderExists()
        {
            try
            {
                if (!Directory.Exists(this._dataFolder))
                {
                    Directory.CreateDirectory(this._dataFolder);
                }
            }
            catch (Exception ex)
            {
                throw new IOException($"Failed to create data folder at '{this._dataFolder}'", ex);
            }
        }

        /// <summary>
        /// Generates a filename for a tournament based on its name and date.
        /// Format: {sanitized_name}_{yyyy-MM-dd}.json
        /// </summary>
        /// <param name="tournament">The tournament to generate a filename for.</param>
        /// <returns>A filename string.</returns>
        private string GenerateFileName(Tournament tournament)
        {
            var name = this.SanitizeFileName(tournament.Name);
            var date = tournament.Date.ToString("yyyy-MM-dd");
            return $"{name}_{date}.json";
        }

        /// <summary>
        /// Sanitizes a filename by removing invalid characters.
        /// </summary>
        /// <param name="fileName">The filename to sanitize.</param>
        /// <returns>A sanitized filename.</returns>
        private string SanitizeFileName(string fileName)
        {
            // Only null, empty or whitespace input becomes "Untitled". A name made only of invalid
            // characters splits to nothing and returns an empty string, which gives a file name
            // such as "_2024-05-01.json".
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "Untitled";
            }

            // Remove invalid characters
            var invalidChars = Path.GetInvalidFileNameChars();
            // Split drops each invalid character and RemoveEmptyEntries collapses runs of them, so
            // "A//B" becomes "A_B" rather than "A__B".
            var sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));

            // Replace spaces with underscores
            sanitized = sanitized.Replace(" ", "_");

            // Limit length
            if (sanitized.Length > 50)
            {
                sanitized = sanitized.Substring(0, 50);
            }

            return sanitized;
        }

        /// <summary>
        /// Saves a tournament to a JSON file asynchronously.
        /// The file will be saved with a name based on the tournament name and date.
        /// </summary>
        /// <param name="tournament">The tournament to save.</param>
        /// <returns>The path to the saved file.</returns>
        /// <exception cref="ArgumentNullException">Thrown when tournament is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when serialization fails.</exception>
        /// <exception cref="IOException">Thrown when file operations fail.</exception>
        public async Task<string> SaveTournamentAsync(Tournament tournament)
        {
            // A null tournament is rejected here, before the try block, so it reaches the caller
            // as ArgumentNullException and is not wrapped by the catch blocks below.
            if (tournament == null)
            {
                throw new ArgumentNullException(nameof(tournament));
            }

            try
            {
                this.EnsureDataFolderExists();

                // The file name comes only from name and date. Saving a second tournament with the
                // same sanitized name and date replaces the first file, and the import path relies
                // on this to overwrite.
                var fileName = this.GenerateFileName(tournament);
                var filePath = Path.Combine(this._dataFolder, fileName);

                // Serialize the tournament to JSON
                var json = JsonSerializer.Serialize(tournament, this._jsonOptions);

                // Write to file asynchronously
                await File.WriteAllTextAsync(filePath, json);

                return filePath;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to serialize tournament to JSON", ex);
            }
            catch (IOException ex)
            {
                throw new IOException($"Failed to save tournament to file", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"Unexpected error while saving tournament", ex);
            }
        }

        /// <summary>
        /// Loads a tournament from a JSON file asynchronously.
        /// </summary>
        /// <param name="filePath">The path to the tournament JSON file.</param>
        /// <returns>The loaded tournament object.</returns>
        /// <exception cref="ArgumentNullException">Thrown when filePath is null or empty.</exception>
        /// <exception cref="FileNotFoundException">Thrown when the file doesn't exist.</exception>
        /// <exception cref="InvalidOperationException">Thrown when deserialization fails.</exception>
        /// <exception cref="IOException">Thrown when file operations fail.</exception>
        public async Task<Tournament> LoadTournamentAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"Tournament file not found: {filePath}");
                }

                // Read the JSON file
                var json = await File.ReadAllTextAsync(filePath);

                // Deserialize to tournament object
                var tournament = JsonSerializer.Deserialize<Tournament>(json, this._jsonOptions);

                return tournament!;
            }
            catch (FileNotFoundException)
            {
                throw; // Re-throw FileNotFoundException as-is
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to deserialize tournament from file: {filePath}", ex);
            }
            catch (IOException ex)
            {
                throw new IOException($"Failed to read tournament file: {filePath}", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"Unexpected error while loading tournament from: {filePath}", ex);
            }
        }

        /// <summary>
        /// Attempts to load a tournament by name and date.
        /// This looks for files matching the generated filename pattern.
        /// </summary>
        /// <param name="tournamentName">The tournament name.</param>
        /// <param name="date">The tournament date.</param>
        /// <returns>The loaded tournament, or null if not found.</returns>
        public async Task<Tournament?> LoadTournamentByNameAsync(string tournamentName, DateTime date)
        {
            // Every failure, including a corrupt file, returns null. Callers cannot tell a damaged
            // file from a missing one.
            try
            {
                // This rebuilds the same name pattern as GenerateFileName and must stay in step
                // with it, or saved tournaments will not be found.
                var name = this.SanitizeFileName(tournamentName);
                var dateStr = date.ToString("yyyy-MM-dd");
                var fileName = $"{name}_{dateStr}.json";
                var filePath = Path.Combine(this._dataFolder, fileName);

                if (!File.Exists(filePath))
                {
                    return null;
                }

                return await this.LoadTournamentAsync(filePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a list of all tournament files in the data folder.
        /// </summary>
        /// <returns>A list of file paths (newest first).</returns>
        public List<string> ListTournamentFiles()
        {
            try
            {
                this.EnsureDataFolderExists();

                // Directory.Exists is checked again after EnsureDataFolderExists so that the
                // method returns an empty list if the folder was removed in between.
                if (!Directory.Exists(this._dataFolder))
                {
                    return new List<string>();
                }

                var files = Directory.GetFiles(this._dataFolder, "*.json", SearchOption.TopDirectoryOnly);
                // Files are ordered newest first by last write time, and LoadAllTournamentsAsync
                // returns tournaments in that same order.
                return files.OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
            }
            catch (Exception ex)
            {
                throw new IOException($"Failed to list tournament files in '{this._dataFolder}'", ex);
            }
        }

        /// <summary>
        /// Gets a list of all tournament files with metadata.
        /// </summary>
        /// <returns>A list of tournament file info objects.</returns>
        public List<(string FilePath, DateTime LastModified, string FileName)> ListTournamentFilesWithMetadata()
        {
            try
            {
                var files = this.ListTournamentFiles();
                return files.Select(f => (
                    FilePath: f,
                    LastModified: File.GetLastWriteTime(f),
                    FileName: Path.GetFileName(f)
                )).ToList();
            }
            catch (Exception ex)
            {
                throw new IOException($"Failed to retrieve tournament file metadata", ex);
            }
        }

        /// <summary>
        /// Loads all tournaments from the data folder asynchronously.
        /// </summary>
        /// <returns>A list of all tournaments in the data folder.</returns>
        public async Task<List<Tournament>> LoadAllTournamentsAsync()
        {
            var tournaments = new List<Tournament>();
            var files = this.ListTournamentFiles();

            // Files that fail to load or that hold null are skipped without being reported, so the
            // result may be shorter than the file list.
            foreach (var file in files)
            {
                try
                {
                    var tournament = await this.LoadTournamentAsync(file);
                    if (tournament != null)
                    {
                        tournaments.Add(tournament);
                    }
                }
                catch
                {
                    // Skip files that can't be loaded
                }
            }

            return tournaments;
        }

        /// <summary>
        /// Deletes a tournament file.
        /// </summary>
        /// <param name="filePath">The path to the tournament file to delete.</param>
        /// <returns>True if the file was deleted, false otherwise.</returns>
        public bool DeleteTournament(string filePath)
        {
            try
            {
                // A missing file returns false instead of throwing. Only a failure during the
                // delete itself raises IOException.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new IOException($"Failed to delete tournament file: {filePath}", ex);
            }
        }

        /// <summary>
        /// Checks if a tournament with the given name and date already exists.
        /// </summary>
        /// <param name="tournamentName">The tournament name.</param>
        /// <param name="date">The tournament date.</param>
        /// <returns>True if a tournament file exists for these parameters.</returns>
        public bool TournamentExists(string tournamentName, DateTime date)
        {
            try
            {
                // This uses the same sanitized name and date pattern as saving, so it answers
                // whether a save would overwrite an existing file.
                var name = this.SanitizeFileName(tournamentName);
                var dateStr = date.ToString("yyyy-MM-dd");
                var fileName = $"{name}_{dateStr}.json";
                var filePath = Path.Combine(this._dataFolder, fileName);

                return File.Exists(filePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exports the final standings of a tournament to a CSV file.
        /// The CSV will be saved to the Downloads folder with a filename of TournamentName_Standings_yyyyMMdd_HHmmss.csv
        /// </summary>
        /// <param name="tournament">The tournament to export standings for.</param>
        /// <returns>The path to the exported CSV file.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the tournament is null.</exception>
        /// <exception cref="IOException">Thrown when the file cannot be written.</exception>
        public async Task<string> ExportStandingsToCsvAsync(Tournament tournament)
        {
            if (tournament == null)
            {
                throw new ArgumentNullException(nameof(tournament));
            }

            // Calculate standings
            var standings = this.CalculateStandings(tournament);

            // Get downloads folder path
            var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            
            // CreateDirectory is used so the export does not fail on profiles where the Downloads
            // folder does not exist.
            if (!Directory.Exists(downloadsFolder))
            {
                Directory.CreateDirectory(downloadsFolder);
            }

            // Generate filename
            var sanitizedName = this.SanitizeFileName(tournament.Name);
            // The timestamp suffix gives every export a new file. The date-based export below
            // instead reuses one file name for each tournament.
            var dateStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = $"{sanitizedName}_Standings_{dateStr}.csv";
            var filePath = Path.Combine(downloadsFolder, fileName);

            // Create CSV content
            var csv = new StringBuilder();
            csv.AppendLine("PlayerName,Wins,Losses,Draws,Points");

            // Rows are ordered by points, then by wins. Players equal on both keep dictionary
            // order. Example: 2 wins, 1 draw and 1 loss give 7 points.
            foreach (var standing in standings.OrderByDescending(s => s.Points).ThenByDescending(s => s.Wins))
            {
                var playerNameEscaped = this.EscapeCsvField(standing.PlayerName);
                csv.AppendLine($"{playerNameEscaped},{standing.Wins},{standing.Losses},{standing.Draws},{standing.Points}");
            }

            // Write to file
            await File.WriteAllTextAsync(filePath, csv.ToString());

            return filePath;
        }

        /// <summary>
        /// Exports the final standings of a tournament to a CSV file in the Downloads folder.
        /// Filename format: TournamentName_Standings_TournamentDate.csv
        /// </summary>
        /// <param name="tournament">The tournament to export standings for.</param>
        /// <returns>The path to the exported CSV file.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the tournament is null.</exception>
        /// <exception cref="IOException">Thrown when the file cannot be written.</exception>
        public async Task<string> ExportTournamentStandingsToCsvAsync(Tournament tournament)
        {
            if (tournament == null)
            {
                throw new ArgumentNullException(nameof(tournament));
            }

            // Generate filename with tournament date (YYYY-MM-DD format)
            var sanitizedName = this.SanitizeFileName(tournament.Name);
            var tournamentDateStr = tournament.Date.ToString("yyyy-MM-dd");
            var fileName = $"{sanitizedName}_Standings_{tournamentDateStr}.csv";

            // Use the CsvExporter utility which handles Downloads folder export
            await CsvExporter.ExportTournamentStandingsToCsvAsync(tournament, fileName);

            // Return the full path to the exported file
            var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // This path is built here rather than returned by the exporter, so it must match the
            // folder and file name the exporter writes to.
            return Path.Combine(downloadsFolder, fileName);
        }

        /// <summary>
        /// Calculates the final standings for all players in a tournament.
        /// </summary>
        /// <param name="tournament">The tournament.</param>
        /// <returns>List of player standings.</returns>
        private List<PlayerStanding> CalculateStandings(Tournament tournament)
        {
            // The table is keyed by player ID. Only registered players get a row, so results for
            // players missing from RegisteredPlayers are dropped.
            var standings = new Dictionary<Guid, PlayerStanding>();

            // Initialize standings for all registered players
            foreach (var player in tournament.RegisteredPlayers)
            {
                standings[player.Id] = new PlayerStanding
                {
                    PlayerName = player.Name,
                    Wins = 0,
                    Losses = 0,
                    Draws = 0,
                    Points = 0
                };
            }

            // Calculate results from completed rounds
            foreach (var round in tournament.Rounds)
            {
                foreach (var pairing in round.Pairings)
                {
                    // Skip pairings that don't count toward standings
                    if (!round.CountsTowardStandings(pairing))
                    {
                        continue;
                    }

                    // A bye is checked before the two-player null check, because a bye pairing may
                    // have no Player2. It scores the same as a win: one win and 3 points.
                    if (pairing.IsBye)
                    {
                        // Bye recorded as a win for the player
                        if (pairing.Player1 != null && standings.TryGetValue(pairing.Player1.Id, out var byeWinner))
                        {
                            byeWinner.Wins++;
                            byeWinner.Points += 3;
                        }
                        continue;
                    }

                    if (pairing.Player1 == null || pairing.Player2 == null)
                    {
                        continue;
                    }

                    // Win is 3 points, draw is 1 and loss is 0. Any other result value adds
                    // nothing for either player.
                    switch (pairing.Result)
                    {
                        case PairingResult.Player1Win:
                            if (standings.TryGetValue(pairing.Player1.Id, out var p1Win))
                            {
                                p1Win.Wins++;
                                p1Win.Points += 3;
                            }

                            if (standings.TryGetValue(pairing.Player2.Id, out var p2Loss))
                            {
                                p2Loss.Losses++;
                            }

                            break;

                        case PairingResult.Player2Win:
                            if (standings.TryGetValue(pairing.Player2.Id, out var p2Win))
                            {
                                p2Win.Wins++;
                                p2Win.Points += 3;
                            }

                            if (standings.TryGetValue(pairing.Player1.Id, out var p1Loss))
                            {
                                p1Loss.Losses++;
                            }

                            break;

                        case PairingResult.Draw:
                            if (standings.TryGetValue(pairing.Player1.Id, out var p1Draw))
                            {
                                p1Draw.Draws++;
                                p1Draw.Points += 1;
                            }

                            if (standings.TryGetValue(pairing.Player2.Id, out var p2Draw))
                            {
                                p2Draw.Draws++;
                                p2Draw.Points += 1;
                            }

                            break;
                    }
                }
            }

            return standings.Values.ToList();
        }

        /// <summary>
        /// Represents a player's final standings in a tournament.
        /// </summary>
        private class PlayerStanding
        {
            public string PlayerName { get; set; } = string.Empty;

            public int Wins { get; set; }

            public int Losses { get; set; }

            public int Draws { get; set; }

            public int Points { get; set; }
        }

        /// <summary>
        /// Escapes a field value for CSV format (handles commas, quotes, newlines).
        /// </summary>
        /// <param name="field">The field to escape.</param>
        /// <returns>The escaped field value.</returns>
        private string EscapeCsvField(string field)
        {
            // Null or empty values are returned unchanged, and the row interpolation writes them
            // as an empty field.
            if (string.IsNullOrEmpty(field))
            {
                return field;
            }

            // If field contains comma, newline, or quotes, wrap in quotes and escape internal quotes
            if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
            {
                return $"\"{field.Replace("\"", "\"\"")}\"";
            }

            return field;
        }

        /// <summary>
        /// Gets the data folder path.
        /// </summary>
        public string DataFolderPath => Path.GetFullPath(this._dataFolder);
    }
}
