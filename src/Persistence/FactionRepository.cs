/*
 * Reads faction names from a plain text file with one name per line, rereading the file on every
 * GetAll call instead of caching it. Unlike the other repositories it never creates the file or
 * its folder, and a missing file reads as no factions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiteRa.Persistence
{
    /// <summary>
    /// Repository for managing faction list
    /// </summary>
    public class FactionRepository
    {
        private readonly string _dataFilePath;

        public const string DefaultDataFile = "Data/factions.txt";

        public FactionRepository() : this(DefaultDataFile)
        {
        }

        public FactionRepository(string dataFilePath)
        {
            _dataFilePath = Path.IsPathRooted(dataFilePath) 
                ? dataFilePath 
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFilePath);
        }

        /// <summary>
        /// Gets all factions from the text file
        /// </summary>
        public List<string> GetAll()
        {
            if (!File.Exists(_dataFilePath))
            {
                return new List<string>();
            }

            // Each line is trimmed and blank lines are dropped; duplicates and file order are kept
            // as they are.
            return File.ReadAllLines(_dataFilePath)
                       .Select(line => line.Trim())
                       .Where(line => !string.IsNullOrWhiteSpace(line))
                       .ToList();
        }
    }
}
