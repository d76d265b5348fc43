/*
 * Keeps the player list in memory and mirrors it to a JSON file, which is rewritten in full after
 * each add, update, delete or CSV import. The constructor blocks on InitializeAsync, which creates
 * the data folder and then either loads the file or writes an empty one. Changes hold _lock only
 * while touching _players. They then call SavePlayersAsync, which snapshots the list under _lock
 * and writes the snapshot while holding _saveLock, so no disk I/O happens inside _lock. Reads run
 * their lookup on the thread pool under _lock and return a new list, a flag or a count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MiteRa.Models;

namespace MiteRa.Persistence
{
    /// <summary>
    /// Repository class for managing Player entities with JSON file-based persistence
    /// </summary>
    public class PlayerRepository
    {
        private readonly string _dataFilePath;
        /// <summary>
        /// Path.GetDirectoryName returns null for a root path, and in that case the relative folder
        /// name Data is used.
        /// </summary>
        private readonly string _dataFolder;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Guards _players; file I/O runs outside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serializes saves, so each write takes its copy of the list after the previous write has
        /// finished and the newest copy is written last.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// LoadPlayersAsync swaps this for a new list; every other access goes through _lock.
        /// </summary>
        private List<Player> _players;

        /// <summary>
        /// Default data file name
        /// </summary>
        public const string DefaultDataFile = "Data/players.json";

        /// <summary>
        /// Constructor with default data file (Data/players.json)
        /// </summary>
        public PlayerRepository() : this(DefaultDataFile)
        {
        }

        /// <summary>
        /// Constructor with custom data file path
        /// </summary>
        /// <param name="dataFilePath">Path to the JSON data file</param>
        public PlayerRepository(string dataFilePath)
        {
            _dataFilePath = Path.IsPathRooted(dataFilePath) 
                ? dataFilePath 
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFilePath);

            _dataFolder = Path.GetDirectoryName(_dataFilePath) ?? "Data";

            // Property names are matched regardless of case when reading, so JSON with differently
            // cased names still loads.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true
            };

            _players = new List<Player>();
            // Waits synchronously for initialization; GetResult rethrows the
            // InvalidOperationException from InitializeAsync as it is, not wrapped in an
            // AggregateException.
            InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Full path of the JSON data file
        /// </summary>
        public string DataFilePath => Path.GetFullPath(_dataFilePath);

        /// <summary>
        /// Initializes the repository and loads existing data from the JSON file
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                if (!Directory.Exists(_dataFolder))
                {
                    Directory.CreateDirectory(_dataFolder);
                }

                if (File.Exists(_dataFilePath))
                {
                    // ConfigureAwait(false) lets these continuations resume on a pool thread
                    // instead of the caller's synchronization context, which the constructor's
                    // blocking wait is occupying.
                    await LoadPlayersAsync().ConfigureAwait(false);
                }
                else
                {
                    await SavePlayersAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including the already wrapped load or save errors, leaves the
                // constructor as this exception carrying the file path.
                throw new InvalidOperationException($"Failed to initialize PlayerRepository at '{_dataFilePath}'", ex);
            }
        }

        /// <summary>
        /// Loads player data from the JSON file
        /// </summary>
        private async Task LoadPlayersAsync()
        {
            try
            {
                var json = await File.ReadAllTextAsync(_dataFilePath).ConfigureAwait(false);
                // A file holding only the JSON literal null yields an empty list below.
                var players = JsonSerializer.Deserialize<List<Player>>(json, _jsonOptions);
                
                // Deserialization finishes before the lock, so the lock is held only for the swap;
                // copies callers already took of the old list are left as they were.
                lock (_lock)
                {
                    _players = players ?? new List<Player>();
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to deserialize players from '{_dataFilePath}'", ex);
            }
            catch (IOException ex)
            {
                // Rewrapped so the message carries the path; the original exception stays as the
                // inner exception.
                throw new IOException($"Failed to read players file at '{_dataFilePath}'", ex);
            }
        }

        /// <summary>
        /// Saves player data to the JSON file
        /// </summary>
        private async Task SavePlayersAsync()
        {
            // Waiting before taking the copy means overlapping saves run one at a time, each
            // serializing the list as it stood when its turn came.
            await _saveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                List<Player> playersCopy;
                lock (_lock)
                {
                    // The copy lets serialization and the write run without _lock, so other
                    // readers and writers of _players are not held up by disk I/O.
                    playersCopy = new List<Player>(_players);
                }
                
                var json = JsonSerializer.Serialize(playersCopy, _jsonOptions);
                await File.WriteAllTextAsync(_dataFilePath, json).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Failed to serialize players to JSON", ex);
            }
            catch (IOException ex)
            {
                throw new IOException($"Failed to write players file at '{_dataFilePath}'", ex);
            }
            finally
            {
                // Released in finally, so a failed write does not block every later save.
                _saveLock.Release();
            }
        }

        #region CRUD Operations

        /// <summary>
        /// Creates a new player
        /// </summary>
        public async Task<Player> AddPlayerAsync(Player player)
        {
            if (player == null)
                throw new ArgumentNullException(nameof(player));

            try
            {
                lock (_lock)
                {
                    // A clashing Id is replaced with a new Guid until it is unique, so the
                    // caller's object can come back with a different Id than it went in with.
                    while (_players.Any(p => p.Id == player.Id))
                    {
                        player.Id = Guid.NewGuid();
                    }

                    _players.Add(player);
                }

                // Completes only after the file write has finished.
                await SavePlayersAsync();
                return player;
            }
            catch (Exception ex)
            {
                // Every failure, including I/O errors from saving, is rethrown as
                // InvalidOperationException with the original as the inner exception.
                throw new InvalidOperationException("Failed to add player", ex);
            }
        }

        /// <summary>
        /// Updates an existing player
        /// </summary>
        public async Task<bool> UpdatePlayerAsync(Player player)
        {
            if (player == null)
                throw new ArgumentNullException(nameof(player));

            try
            {
                bool updated = false;
                lock (_lock)
                {
                    var existingPlayer = _players.FirstOrDefault(p => p.Id == player.Id);
                    
                    if (existingPlayer != null)
                    {
                        // Only these four properties are copied onto the stored object; the
                        // incoming instance itself is not put into the list.
                        existingPlayer.Name = player.Name;
                        existingPlayer.ContactDetails = player.ContactDetails;
                        existingPlayer.Faction = player.Faction;
                        existingPlayer.DateRegistered = player.DateRegistered;
                        updated = true;
                    }
                }

                // When no player has the given Id, nothing is saved and false is returned.
                if (updated)
                {
                    await SavePlayersAsync();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to update player with ID {player.Id}", ex);
            }
        }

        /// <summary>
        /// Deletes a player by ID
        /// </summary>
        public async Task<bool> DeletePlayerAsync(Guid playerId)
        {
            try
            {
                bool deleted = false;
                lock (_lock)
                {
                    var player = _players.FirstOrDefault(p => p.Id == playerId);
                    if (player != null)
                    {
                        _players.Remove(player);
                        deleted = true;
                    }
                }

                if (deleted)
                {
                    await SavePlayersAsync();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to delete player with ID {playerId}", ex);
            }
        }

        /// <summary>
        /// Deletes a player by object
        /// </summary>
        public async Task<bool> DeletePlayerAsync(Player player)
        {
            if (player == null)
                throw new ArgumentNullException(nameof(player));

            // Matches by Id only, so a different object with the same Id removes the stored
            // player.
            return await DeletePlayerAsync(player.Id);
        }

        /// <summary>
        /// Gets a player by ID
        /// </summary>
        public async Task<Player?> GetPlayerAsync(Guid playerId)
        {
            // Task.Run moves the short locked lookup onto the thread pool; the first player with a
            // matching Id, or null, is returned.
            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    return _players.FirstOrDefault(p => p.Id == playerId);
                }
            });
        }

        /// <summary>
        /// Gets a player by contact details
        /// </summary>
        public async Task<Player?> GetPlayerByContactDetailsAsync(string contactDetails)
        {
            // Blank input throws ArgumentNullException here, whereas
            // PlayerExistsByContactDetailsAsync returns false for it.
            if (string.IsNullOrWhiteSpace(contactDetails))
                throw new ArgumentNullException(nameof(contactDetails));

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    // Compared ignoring case; when several players share contact details, the
                    // first in list order is returned.
                    return _players.FirstOrDefault(p => p.ContactDetails.Equals(contactDetails, StringComparison.OrdinalIgnoreCase));
                }
            });
        }

        /// <summary>
        /// Gets all players
        /// </summary>
        public async Task<List<Player>> GetAllPlayersAsync()
        {
            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    // A new list is returned, so callers can change it without affecting _players.
                    return new List<Player>(_players);
                }
            });
        }

        /// <summary>
        /// Gets players filtered by faction
        /// </summary>
        public async Task<List<Player>> GetPlayersByFactionAsync(string faction)
        {
            if (string.IsNullOrWhiteSpace(faction))
                throw new ArgumentNullException(nameof(faction));

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    return _players.Where(p => p.Faction.Equals(faction, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            });
        }

        /// <summary>
        /// Searches players by name (partial match, case-insensitive)
        /// </summary>
        public async Task<List<Player>> SearchPlayersByNameAsync(string searchTerm)
        {
            // A null, empty or whitespace term returns every player instead of none.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return await GetAllPlayersAsync();

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    // Substring match ignoring case, e.g. "an" finds both "Ann" and "Brian".
                    return _players.Where(p => p.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            });
        }

        /// <summary>
        /// Checks if a player exists by ID
        /// </summary>
        public async Task<bool> PlayerExistsAsync(Guid playerId)
        {
            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    return _players.Any(p => p.Id == playerId);
                }
            });
        }

        /// <summary>
        /// Checks if a player exists by contact details
        /// </summary>
        public async Task<bool> PlayerExistsByContactDetailsAsync(string contactDetails)
        {
            if (string.IsNullOrWhiteSpace(contactDetails))
                return false;

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    return _players.Any(p => p.ContactDetails.Equals(contactDetails, StringComparison.OrdinalIgnoreCase));
                }
            });
        }

        /// <summary>
        /// Gets the total number of players
        /// </summary>
        public async Task<int> GetPlayerCountAsync()
        {
            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    return _players.Count;
                }
            });
        }

        /// <summary>
        /// Reloads players data from the file
        /// </summary>
        public async Task ReloadAsync()
        {
            // Replaces the in-memory list with the file's current contents; errors surface as
            // LoadPlayersAsync wraps them, not as InitializeAsync does.
            await LoadPlayersAsync();
        }

        /// <summary>
        /// Imports players from CSV file
        /// </summary>
        public async Task<(int added, int skipped, List<string> errors)> ImportPlayersFromCsvAsync(string filePath)
        {
            int addedCount = 0;
            int skippedCount = 0;
            List<string> errors = new List<string>();

            try
            {
                // Any exception from reading, including a missing file, is caught below and
                // reported in errors instead of thrown.
                string[] lines = await File.ReadAllLinesAsync(filePath);
                
                if (lines.Length == 0)
                {
                    errors.Add("CSV file is empty");
                    return (addedCount, skippedCount, errors);
                }

                // Skip header row if it exists
                int startRow = 0;
                // The first line is treated as a header if one of its words is one of these, so
                // "Player Name,Contact Details" is a header and a first player named e.g.
                // "Nameless" is not.
                var headerWords = lines[0].Split(',', ' ').Select(w => w.Trim().Trim('"'));
                if (headerWords.Any(w => w.Equals("Name", StringComparison.OrdinalIgnoreCase) ||
                    w.Equals("Contact", StringComparison.OrdinalIgnoreCase) ||
                    w.Equals("Email", StringComparison.OrdinalIgnoreCase)))
                {
                    startRow = 1;
                }

                for (int i = startRow; i < lines.Length; i++)
                {
                    // Trimmed before splitting, so a line of only spaces is skipped without
                    // counting as an error.
                    string line = lines[i].Trim();
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Fields are split on every comma, then each is trimmed of spaces and
                    // surrounding quotes; for "Ann,,Red" the name is Ann, the contact details are
                    // empty and the faction is Red, and fields past the third are ignored.
                    string[] fields = line.Split(',');
                    if (fields.Length < 1)
                    {
                        errors.Add($"Line {i + 1}: Invalid format (need at least Name)");
                        skippedCount++;
                        continue;
                    }

                    string name = fields[0].Trim().Trim('"');
                    string contactDetails = fields.Length > 1 ? fields[1].Trim().Trim('"') : string.Empty;
                    string faction = fields.Length > 2 ? fields[2].Trim().Trim('"') : string.Empty;

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // Reported line numbers are one-based and include the header, so they
                        // match the line a user sees in the file.
                        errors.Add($"Line {i + 1}: Name is required");
                        skippedCount++;
                        continue;
                    }

                    // The check and the add run under one lock, like every other change to
                    // _players.
                    lock (_lock)
                    {
                        // Check if player already exists by name
                        if (_players.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Duplicates are judged by name ignoring case, against existing
                            // players and rows added earlier in this same import, so a repeated
                            // row is skipped.
                            errors.Add($"Line {i + 1}: Player with name '{name}' already exists");
                            skippedCount++;
                            // Leaving through continue also releases the lock before the next line
                            // is handled.
                            continue;
                        }

                        // Each imported player gets a fresh Id and the current UTC time as its
                        // registration date.
                        var player = new Player
                        {
                            Id = Guid.NewGuid(),
                            Name = name,
                            ContactDetails = contactDetails,
                            Faction = faction,
                            DateRegistered = DateTime.UtcNow
                        };

                        _players.Add(player);
                    }
                    addedCount++;
                }

                // One save covers the whole import after all rows are handled; it runs even when
                // no row was added.
                await SavePlayersAsync();
            }
            catch (Exception ex)
            {
                // The tuple still reports the counts reached so far, and rows already added remain
                // in _players.
                errors.Add($"Error reading CSV file: {ex.Message}");
            }

            return (addedCount, skippedCount, errors);
        }

        #endregion
    }
}
