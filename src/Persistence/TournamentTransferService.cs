namespace MiteRa.Persistence
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using MiteRa.Models;

    /// <summary>
    /// A file-based export package holding an entire tournament, with format metadata so
    /// the file can be recognised and validated on import.
    /// </summary>
    public class TournamentExportPackage
    {
        /// <summary>
        /// Gets or sets the export format identifier. Used to recognise QUAVADOR tournament
        /// export files.
        /// </summary>
        [JsonPropertyName("format")]
        public string Format { get; set; } = TournamentTransferService.FormatId;

        /// <summary>
        /// Gets or sets the export format version.
        /// </summary>
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; } = TournamentTransferService.CurrentFormatVersion;

        /// <summary>
        /// Gets or sets the application version that produced the export.
        /// </summary>
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the timestamp of when the export was created.
        /// </summary>
        [JsonPropertyName("exportedAt")]
        public DateTime ExportedAt { get; set; }

        /// <summary>
        /// Gets or sets the exported tournament, including its full current state.
        /// </summary>
        [JsonPropertyName("tournament")]
        public Tournament? Tournament { get; set; }
    }

    /// <summary>
    /// Summary of what an import changed locally.
    /// </summary>
    public class TournamentImportResult
    {
        /// <summary>
        /// Gets or sets the name of the tournament as saved locally.
        /// </summary>
        public string TournamentName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the path of the saved tournament file.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether the import was renamed to avoid a conflict.
        /// </summary>
        public bool WasRenamed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an existing tournament was overwritten.
        /// </summary>
        public bool Overwrote { get; set; }

        /// <summary>
        /// Gets or sets the number of players added to the local player database.
        /// </summary>
        public int PlayersAdded { get; set; }

        /// <summary>
        /// Gets or sets the number of imported players that already existed locally.
        /// </summary>
        public int PlayersAlreadyKnown { get; set; }

        /// <summary>
        /// Gets or sets the number of clubs added to the local club database.
        /// </summary>
        public int ClubsAdded { get; set; }
    }

    /// <summary>
    /// Exports a whole tournament (players, rounds, ratings) to a standardized
    /// <c>.sagatourney</c> file and imports those files against the local data,
    /// which is never replaced.
    /// </summary>
    public class TournamentTransferService
    {
        /// <summary>
        /// Format identifier embedded in every export file.
        /// </summary>
        public const string FormatId = "quavador-tournament-export";

        /// <summary>
        /// The current format version. Bumped when the format changes incompatibly.
        /// </summary>
        public const int CurrentFormatVersion = 1;

        /// <summary>
        /// The dedicated extension for tournament export files.
        /// </summary>
        public const string FileExtension = ".sagatourney";

        /// <summary>
        /// File dialog filter for tournament export/import files.
        /// </summary>
        public const string FileDialogFilter =
            "QUAVADOR Tournament Export (*.sagatourney)|*.sagatourney|JSON Files (*.json)|*.json|All Files (*.*)|*.*";

        private readonly TournamentPersistenceService _persistence;
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="TournamentTransferService"/> class.
        /// </summary>
        public TournamentTransferService()
            : this(new TournamentPersistenceService())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TournamentTransferService"/> class.
        /// </summary>
        /// <param name="persistence">The tournament persistence service (also the storage location for imports).</param>
        public TournamentTransferService(TournamentPersistenceService persistence)
        {
            this._persistence = persistence;
            this._jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true
            };
        }

        /// <summary>
        /// Builds a suggested export file name for a tournament
        /// (<c>&lt;SanitizedName&gt;_&lt;yyyy-MM-dd&gt;.sagatourney</c>).
        /// </summary>
        /// <param name="tournament">The tournament to export.</param>
        /// <returns>The suggested file name including the extension.</returns>
        public static string BuildExportFileName(Tournament tournament)
        {
            // A null tournament still yields a name: "Untitled" with today's date.
            var name = SanitizeFileName(tournament?.Name ?? string.Empty);
            var date = (tournament?.Date ?? DateTime.Now).ToString("yyyy-MM-dd");
            return $"{name}_{date}{FileExtension}";
        }

        /// <summary>
        /// Exports a tournament to a <c>.sagatourney</c> file.
        /// </summary>
        /// <param name="tournament">The tournament to export (saved before export by the caller).</param>
        /// <param name="destinationPath">The path of the file to write.</param>
        /// <returns>The path of the written file.</returns>
        public async Task<string> ExportTournamentAsync(Tournament tournament, string destinationPath)
        {
            if (tournament == null)
            {
                throw new ArgumentNullException(nameof(tournament));
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentNullException(nameof(destinationPath));
            }

            var package = new TournamentExportPackage
            {
                AppVersion = GetAppVersion(),
                ExportedAt = DateTime.Now,
                Tournament = tournament
            };

            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(package, this._jsonOptions);
            await File.WriteAllTextAsync(destinationPath, json);
            return destinationPath;
        }

        /// <summary>
        /// Reads and validates a tournament export file.
        /// </summary>
        /// <param name="filePath">The path of the file to read.</param>
        /// <returns>The tournament contained in the file.</returns>
        public async Task<Tournament> ReadExportFileAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Import file not found: {filePath}");
            }

            var json = await File.ReadAllTextAsync(filePath);
            Tournament? tournament;

            try
            {
                bool isPackage;
                // The document is used only to find the shape of the root and is disposed before
                // the typed deserialize. TryGetProperty is case-sensitive, so only a lowercase
                // "tournament" key marks a package.
                using (var document = JsonDocument.Parse(json))
                {
                    isPackage = document.RootElement.ValueKind == JsonValueKind.Object &&
                                document.RootElement.TryGetProperty("tournament", out _);
                }

                if (isPackage)
                {
                    var package = JsonSerializer.Deserialize<TournamentExportPackage>(json, this._jsonOptions);
                    // Only newer versions are rejected. A missing formatVersion keeps its default
                    // of CurrentFormatVersion, and the format string is never checked.
                    if (package != null && package.FormatVersion > TournamentTransferService.CurrentFormatVersion)
                    {
                        throw new InvalidOperationException(
                            "This file was exported by a newer version of QUAVADOR Tournament Manager " +
                            $"(format version {package.FormatVersion}). Please update before importing it.");
                    }

                    tournament = package?.Tournament;
                }
                else
                {
                    // Plain tournament JSON (the same format the app saves to its data folder)
                    tournament = JsonSerializer.Deserialize<Tournament>(json, this._jsonOptions);
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("The selected file is not a valid QUAVADOR tournament export.", ex);
            }

            // A package with no tournament and a tournament without a name are both rejected in
            // the same way.
            if (tournament == null || string.IsNullOrWhiteSpace(tournament.Name))
            {
                throw new InvalidOperationException("The selected file does not contain a tournament.");
            }

            return tournament;
        }

        /// <summary>
        /// Determines whether a tournament file would collide with an existing local tournament
        /// (same name and date).
        /// </summary>
        /// <param name="tournament">The tournament to check.</param>
        /// <returns>True when a tournament with the same name and date exists locally.</returns>
        public bool ConflictsWithExisting(Tournament tournament)
        {
            return this._persistence.TournamentExists(tournament.Name, tournament.Date);
        }

        /// <summary>
        /// Imports a tournament file into the local data: saves the tournament, then merges
        /// players and clubs into the existing local databases by identity.
        /// </summary>
        /// <param name="tournament">The tournament read from the export file.</param>
        /// <param name="resolution">How to resolve a name/date conflict with an existing tournament.</param>
        /// <param name="playerRepository">The local player repository to merge players into (null to skip).</param>
        /// <param name="clubRepository">The local club repository to merge clubs into (null to skip).</param>
        /// <returns>The import outcome.</returns>
        public async Task<TournamentImportResult> ImportTournamentAsync(
            Tournament tournament,
            ImportConflictResolution resolution,
            PlayerRepository? playerRepository = null,
            ClubRepository? clubRepository = null)
        {
            if (tournament == null)
            {
                throw new ArgumentNullException(nameof(tournament));
            }

            var result = new TournamentImportResult();
            var conflicts = this.ConflictsWithExisting(tournament);

            // A copy gets a new ID as well as a new name, so it does not share identity with the
            // local tournament it collided with.
            if (conflicts && resolution == ImportConflictResolution.ImportAsCopy)
            {
                tournament.Name = this.BuildUniqueName(tournament.Name, tournament.Date);
                tournament.Id = Guid.NewGuid();
                result.WasRenamed = true;
            }
            else if (conflicts)
            {
                // With any resolution other than ImportAsCopy, the save below replaces the local
                // file of the same name and date.
                result.Overwrote = true;
            }

            // The tournament is saved before players and clubs are merged. If a merge throws, the
            // tournament file has already been written.
            result.FilePath = await this._persistence.SaveTournamentAsync(tournament);
            result.TournamentName = tournament.Name;

            if (playerRepository != null)
            {
                var stats = await this.MergePlayersAsync(tournament, playerRepository);
                result.PlayersAdded = stats.Added;
                result.PlayersAlreadyKnown = stats.AlreadyKnown;
            }

            if (clubRepository != null)
            {
                result.ClubsAdded = MergeClubs(tournament, clubRepository);
            }

            return result;
        }

        /// <summary>
        /// Adds imported players that the local database does not already know.
        /// A player is the same identity if its ID or contact details match; otherwise the
        /// name is checked. Existing local data is never overwritten.
        /// </summary>
        private async Task<(int Added, int AlreadyKnown)> MergePlayersAsync(
            Tournament tournament, PlayerRepository playerRepository)
        {
            var added = 0;
            var alreadyKnown = 0;
            var existing = await playerRepository.GetAllPlayersAsync();

            foreach (var player in tournament.RegisteredPlayers)
            {
                if (player == null || string.IsNullOrWhiteSpace(player.Name))
                {
                    continue;
                }

                // Each added clone is appended to the existing list, so a player listed twice in
                // the import is added once and then counted as already known.
                if (existing.Any(local => IsSamePlayer(local, player)))
                {
                    alreadyKnown++;
                    continue;
                }

                // Only these fields are copied into a new Player, and imported data never changes
                // a local record.
                var clone = new Player
                {
                    Id = player.Id,
                    Name = player.Name,
                    ContactDetails = player.ContactDetails,
                    Faction = player.Faction,
                    Club = player.Club,
                    EloRanking = player.EloRanking,
                    DateRegistered = player.DateRegistered
                };

                await playerRepository.AddPlayerAsync(clone);
                existing.Add(clone);
                added++;
            }

            return (added, alreadyKnown);
        }

        private static bool IsSamePlayer(Player local, Player imported)
        {
            // Matching is checked in order: ID first, then contact details. When both players have
            // contact details, they decide the match alone and names are not compared.
            if (local.Id == imported.Id)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(local.ContactDetails) &&
                !string.IsNullOrWhiteSpace(imported.ContactDetails))
            {
                return local.ContactDetails.Trim()
                    .Equals(imported.ContactDetails.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            // The name is compared only when either side lacks contact details, trimmed and
            // ignoring case.
            return local.Name.Trim().Equals(imported.Name.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds imported clubs that the local database does not already list.
        /// </summary>
        private static int MergeClubs(Tournament tournament, ClubRepository clubRepository)
        {
            var added = 0;
            var existing = clubRepository.GetAll();

            // Club names are trimmed and de-duplicated ignoring case, so "Vikings" and " vikings"
            // count as one club.
            var importedClubs = tournament.RegisteredPlayers
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Club))
                .Select(p => p!.Club.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var club in importedClubs)
            {
                if (existing.Any(c => c.Equals(club, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                try
                {
                    clubRepository.Add(club);
                    existing.Add(club);
                    added++;
                }
                catch (InvalidOperationException)
                {
                    // Club already present - nothing to do
                }
            }

            return added;
        }

        /// <summary>
        /// Generates a tournament name that does not collide with an existing local tournament,
        /// by suffixing " (Imported)" / " (Imported 2)" and so on.
        /// </summary>
        private string BuildUniqueName(string baseName, DateTime date)
        {
            var candidate = $"{baseName} (Imported)";
            var counter = 2;

            // The check goes through TournamentExists, which sanitizes names, so candidates are
            // compared the way their files would be named. Example: "Open (Imported)", then "Open
            // (Imported 2)", and so on until a free one is found.
            while (this._persistence.TournamentExists(candidate, date))
            {
                candidate = $"{baseName} (Imported {counter})";
                counter++;
            }

            return candidate;
        }

        private static string GetAppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Only Major.Minor.Build is recorded, and "unknown" is used when the assembly has no
            // version.
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
        }

        /// <summary>
        /// This keeps the same rules as the persistence service so export names match saved file
        /// names.
        /// </summary>
        internal static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "Untitled";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            sanitized = sanitized.Replace(" ", "_");

            if (sanitized.Length > 50)
            {
                sanitized = sanitized.Substring(0, 50);
            }

            return sanitized;
        }
    }
}
