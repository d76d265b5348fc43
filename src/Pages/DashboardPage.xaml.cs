/*
 * Counts players, clubs, and in-progress and completed tournaments from JSON files in a Data
 * folder next to the executable, and shows the counts in the page's text fields. It also offers
 * buttons that replace the host window's content with other pages. The counts are loaded in the
 * constructor, before the page is in a window. The host window is looked up only on Loaded, to
 * copy the player count into its status property. Navigation handlers do nothing when the page is
 * not hosted by MainWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MiteRa.Models;

namespace MiteRa.Pages
{
    public partial class DashboardPage : UserControl
    {
        public DashboardPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it writes into the named text elements that
            // call creates.
            LoadDashboardData();
            // Deferred to Loaded because Window.GetWindow returns null until the page sits in a
            // window's visual tree.
            Loaded += (_, _) => UpdateStatusBar();
        }

        private void LoadDashboardData()
        {
            try
            {
                // Load players
                string dataDir = AppDomain.CurrentDomain.BaseDirectory;
                string playersPath = Path.Combine(dataDir, "Data", "players.json");
                int playerCount = 0;
                // A missing file leaves the count at 0 instead of raising an error.
                if (File.Exists(playersPath))
                {
                    string json = File.ReadAllText(playersPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var players = JsonSerializer.Deserialize<List<Player>>(json, options);
                    playerCount = players?.Count ?? 0;
                }
                TotalPlayersText.Text = playerCount.ToString();

                // Load clubs
                string clubsPath = Path.Combine(dataDir, "Data", "clubs.json");
                int clubCount = 0;
                if (File.Exists(clubsPath))
                {
                    string json = File.ReadAllText(clubsPath);
                    // Clubs are read as a plain list of strings without the case-insensitive
                    // options; a JSON null gives a null list and so a count of 0.
                    var clubs = JsonSerializer.Deserialize<List<string>>(json);
                    clubCount = clubs?.Count ?? 0;
                }
                TotalClubsText.Text = clubCount.ToString();

                // Count tournaments
                string tournamentsDir = Path.Combine(dataDir, "Data", "Tournaments");
                int activeCount = 0, completedCount = 0;
                if (Directory.Exists(tournamentsDir))
                {
                    var files = Directory.GetFiles(tournamentsDir, "*.json");
                    foreach (var file in files)
                    {
                        // This per-file try skips one unreadable or malformed tournament file
                        // while keeping the counts from the others.
                        try
                        {
                            string json = File.ReadAllText(file);
                            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var t = JsonSerializer.Deserialize<Tournament>(json, options);
                            if (t != null)
                            {
                                // Any status other than InProgress or Completed adds to neither
                                // total.
                                if (t.Status == TournamentStatus.InProgress) activeCount++;
                                else if (t.Status == TournamentStatus.Completed) completedCount++;
                            }
                        }
                        catch { }
                    }
                }
                ActiveTournamentsText.Text = activeCount.ToString();
                CompletedTournamentsText.Text = completedCount.ToString();
            }
            catch (Exception)
            {
                // Reached when players.json or clubs.json is malformed or unreadable. All four
                // fields are reset to 0, including any that were already filled.
                TotalPlayersText.Text = "0";
                TotalClubsText.Text = "0";
                ActiveTournamentsText.Text = "0";
                CompletedTournamentsText.Text = "0";
            }
        }

        private void UpdateStatusBar()
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                // The player count is parsed back from the displayed text rather than recomputed,
                // so it always matches what the dashboard shows.
                if (int.TryParse(TotalPlayersText.Text, out int pc))
                    mainWindow.PlayerCountStatus = pc.ToString();
            }
        }

        private void CreateTournament_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                // A new page is created on every click, so it loads its own data; the dashboard
                // itself is discarded rather than reused.
                var page = new CreateTournamentPage();
                mainWindow.MainContent.Content = page;
                mainWindow.ContentHeaderText.Text = "Create Tournament";
            }
        }

        private void ManagePlayers_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var page = new PlayersPage();
                mainWindow.MainContent.Content = page;
                mainWindow.ContentHeaderText.Text = "Players";
            }
        }

        private void ManageClubs_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var page = new ClubsPage();
                mainWindow.MainContent.Content = page;
                mainWindow.ContentHeaderText.Text = "Clubs / Groups";
            }
        }
    }
}
