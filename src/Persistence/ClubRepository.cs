/*
 * Keeps a case-insensitively sorted list of club names in memory, backed by a file that holds a
 * JSON array, and rewrites the whole file after every change. The constructor resolves the path
 * and creates the folder. It then either loads the existing file or writes the empty list, so the
 * file exists afterward. Add, Delete and Rename change the list under _lock and then call Save,
 * which serializes and writes under the same lock. GetAll hands out a copy, so callers never hold
 * the shared list, and every name comparison ignores case with ordinal rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MiteRa.Persistence
{
    /// <summary>
    /// Repository for managing club list
    /// </summary>
    public class ClubRepository
    {
        private readonly string _dataFilePath;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Guards _clubs and the file writes; file reads happen outside the lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Kept sorted ignoring case by Add and Rename; Load replaces it as a whole instead of
        /// changing it in place.
        /// </summary>
        private List<string> _clubs;

        public const string DefaultDataFile = "Data/clubs.json";

        public ClubRepository() : this(DefaultDataFile)
        {
        }

        public ClubRepository(string dataFilePath)
        {
            // Relative paths are resolved against the application's base directory, not the
            // current working directory, so the default becomes <base>/Data/clubs.json.
            _dataFilePath = Path.IsPathRooted(dataFilePath) 
                ? dataFilePath 
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFilePath);

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            _clubs = new List<string>();

            // Ensure directory exists
            string? directory = Path.GetDirectoryName(_dataFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Load or create default clubs file
            if (File.Exists(_dataFilePath))
            {
                Load();
            }
            else
            {
                // A missing file is created at once holding an empty JSON array, so later loads
                // find a valid file.
                Save();
            }
        }

        private void Load()
        {
            string json = File.ReadAllText(_dataFilePath);
            var clubs = JsonSerializer.Deserialize<List<string>>(json, _jsonOptions);
            lock (_lock)
            {
                // A file whose content is the JSON literal null deserializes to null and yields an
                // empty list here.
                _clubs = clubs ?? new List<string>();
            }
        }

        private void Save()
        {
            lock (_lock)
            {
                // Serialized and written under the lock so serialization does not see a list
                // changing underneath it, and an older list is never written last.
                string json = JsonSerializer.Serialize(_clubs, _jsonOptions);
                File.WriteAllText(_dataFilePath, json);
            }
        }

        /// <summary>
        /// Gets all clubs
        /// </summary>
        public List<string> GetAll()
        {
            lock (_lock)
            {
                // Returns a copy, so the caller can iterate or change it while other threads
                // modify _clubs.
                return new List<string>(_clubs);
            }
        }

        /// <summary>
        /// Adds a new club
        /// </summary>
        public void Add(string clubName)
        {
            // Only names passed to Add and Rename are trimmed; Delete and Rename's oldName are
            // compared as given.
            clubName = clubName.Trim();
            
            lock (_lock)
            {
                // Duplicates are judged ignoring case, so adding "alpha" when "Alpha" exists
                // throws and nothing is saved.
                if (_clubs.Any(c => c.Equals(clubName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Club '{clubName}' already exists.");
                }
                
                _clubs.Add(clubName);
                // Keeps the list ordered ignoring case, e.g. ["beta", "Alpha"] becomes ["Alpha",
                // "beta"].
                _clubs.Sort(StringComparer.OrdinalIgnoreCase);
            }
            // Called after the lock is released; Save takes the lock itself for the
            // serialize-and-write step.
            Save();
        }

        /// <summary>
        /// Deletes a club by name
        /// </summary>
        public void Delete(string clubName)
        {
            lock (_lock)
            {
                // Removes every case-insensitive match; an unknown name changes nothing, but the
                // file is still rewritten.
                _clubs.RemoveAll(c => c.Equals(clubName, StringComparison.OrdinalIgnoreCase));
            }
            Save();
        }

        /// <summary>
        /// Renames a club
        /// </summary>
        public void Rename(string oldName, string newName)
        {
            newName = newName.Trim();
            
            lock (_lock)
            {
                // The second condition lets a club change only its casing: with ["Alpha", "Beta"],
                // Rename("alpha", "ALPHA") passes, while Rename("Alpha", "beta") throws because
                // "Beta" matches and is not the old name.
                if (_clubs.Any(c => c.Equals(newName, StringComparison.OrdinalIgnoreCase) && 
                                    !c.Equals(oldName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Club '{newName}' already exists.");
                }

                int index = _clubs.FindIndex(c => c.Equals(oldName, StringComparison.OrdinalIgnoreCase));
                // When oldName is not found, no entry changes, yet the list is still sorted and
                // saved.
                if (index >= 0)
                {
                    _clubs[index] = newName;
                }
                _clubs.Sort(StringComparer.OrdinalIgnoreCase);
            }
            Save();
        }
    }
}
