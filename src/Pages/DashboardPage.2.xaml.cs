/*
 * Shows summary counts on a dashboard and offers buttons that move to other pages. When the page
 * is built, it reads JSON files from a Data folder beside the executable. It counts players, clubs
 * and tournament files, splits the tournaments into in-progress and completed, and writes each
 * count into a text block. Once the page is loaded into a window, the player count shown is copied
 * to the main window's status bar. Each button handler swaps the main window's content area and
 * header for another page.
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
            // Counts are filled in while the page is being built, before it belongs to any window,
            // so the status bar update is deferred to Loaded, when Window.GetWindow can find the
            // host.
            LoadDashboardData();

            Loaded += (_, _) => UpdateStatusBar();
        }

        private void LoadDashboardData()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // Count players
                string playersFile = Path.Combine(baseDir, "Data", "players.json");
                int playerCount = 0;
                if (File.Exists(playersFile))
                {
                    var json = File.ReadAllText(playersFile);
                    var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A file holding only JSON null deserializes to null, and the fallback turns
                    // that into 0 players.
                    playerCount = JsonSerializer.Deserialize<List<Player>>(json, opts)?.Count ?? 0;
                }
                TotalPlayersText.Text = playerCount.ToString();

                // Count clubs
                string clubsFile = Path.Combine(baseDir, "Data", "clubs.json");
                int clubCount = 0;
                if (File.Exists(clubsFile))
                {
                    // The clubs file is read as a plain array of strings, so no case-insensitive
                    // property options are needed here.
                    clubCount = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(clubsFile))?.Count ?? 0;
                }
                TotalClubsText.Text = clubCount.ToString();

                // Count tournaments by status
                string tournamentsDir = Path.Combine(baseDir, "Data", "Tournaments");
                int activeCount = 0;
                int completedCount = 0;

                if (Directory.Exists(tournamentsDir))
                {
                    foreach (var file in Directory.GetFiles(tournamentsDir, "*.json"))
                    {
                        // Each tournament file has its own try, so one bad file is skipped while
                        // the others are still counted. Tournaments with any other status add to
                        // neither count.
                        try
                        {
                            var json = File.ReadAllText(file);
                            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var tournament = JsonSerializer.Deserialize<Tournament>(json, opts);
                            if (tournament != null)
                            {
                                if (tournament.Status == TournamentStatus.InProgress)
                                    activeCount++;
                                else if (tournament.Status == TournamentStatus.Completed)
                                    completedCount++;
                            }
                        }
                        catch { /* skip malformed files */ }
                    }
                }

                ActiveTournamentsText.Text = activeCount.ToString();
                CompletedTournamentsText.Text = completedCount.ToString();
            }
            catch (Exception)
            {
                // This runs on any failure outside the per-file loop, such as malformed players or
                // clubs JSON. It sets all four counts to 0, even ones already computed correctly.
                TotalPlayersText.Text = "0";
                TotalClubsText.Text = "0";
                ActiveTournamentsText.Text = "0";
                CompletedTournamentsText.Text = "0";
            }
        }

        private void UpdateStatusBar()
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // The count is parsed back from the displayed text, so it matches what the dashboard
            // shows.
            if (mainWindow != null && int.TryParse(TotalPlayersText.Text, out int count))
            {
                mainWindow.PlayerCountStatus = count.ToString();
            }
        }

        private void CreateTournament_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                // A new page instance is created on each click, so the target page is rebuilt each
                // time rather than reused.
                var createPage = new CreateTournamentPage();
                mainWindow.MainContent.Content = createPage;
                mainWindow.ContentHeaderText.Text = "Create Tournament";
            }
        }

        private void ManagePlayers_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var playersPage = new PlayersPage();
                mainWindow.MainContent.Content = playersPage;
                mainWindow.ContentHeaderText.Text = "Players";
            }
        }

        private void ManageClubs_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var clubsPage = new ClubsPage();
                mainWindow.MainContent.Content = clubsPage;
                mainWindow.ContentHeaderText.Text = "Clubs / Groups";
            }
        }
    }
}
