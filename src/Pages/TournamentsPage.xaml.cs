/*
 * Lists the tournaments stored as JSON files under Data/Tournaments beside the executable, newest
 * first, and offers per-row actions on the Tournament held in the clicked button's Tag: open,
 * delete, CSV exports of standings and ELO data, and whole-tournament export. Import goes through
 * TournamentTransferService, asks the user how to settle a clash with an existing tournament, then
 * re-reads the folder. Open and delete locate a tournament's file by rebuilding its name from
 * SanitizeFileName of the tournament name plus its date, so they only reach files named by that
 * pattern. LoadTournaments rebuilds _tournaments and rebinds the grid after construction, import,
 * delete and refresh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using MiteRa.Models;
using MiteRa.Persistence;
using MiteRa.Utils;

namespace MiteRa.Pages
{
    public partial class TournamentsPage : UserControl
    {
        /// <summary>
        /// Grid's item source; LoadTournaments replaces it with a newly sorted list each time
        /// rather than editing it in place.
        /// </summary>
        private List<Tournament> _tournaments;

        public TournamentsPage()
        {
            InitializeComponent();
            _tournaments = new List<Tournament>();
            LoadTournaments();
        }

        private void LoadTournaments()
        {
            try
            {
                // Empties the old list before refilling; without this a reload would show every
                // tournament twice.
                _tournaments.Clear();

                string tournamentsPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Data",
                    "Tournaments"
                );

                // A missing folder is not an error: the list stays empty and the empty-state panel
                // is shown.
                if (Directory.Exists(tournamentsPath))
                {
                    string[] files = Directory.GetFiles(tournamentsPath, "*.json");

                    foreach (string file in files)
                    {
                        // Per-file try, so one unreadable or malformed file is skipped without
                        // stopping the rest from loading.
                        try
                        {
                            string json = File.ReadAllText(file);
                            // Case-insensitive matching lets JSON property names differ in letter
                            // case from Tournament's properties.
                            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                            Tournament tournament = JsonSerializer.Deserialize<Tournament>(json, opts);
                            // Deserialize yields null for a file whose content is the JSON literal
                            // null; such files are skipped.
                            if (tournament != null) _tournaments.Add(tournament);
                        }
                        catch (Exception)
                        {
                            // skip corrupted files
                        }
                    }
                }

                // Newest date first; tournaments sharing a date keep the order the files were
                // enumerated in, because LINQ ordering is stable.
                _tournaments = _tournaments.OrderByDescending(t => t.Date).ToList();

                // Setting null first makes the grid drop its previous items before it binds the
                // new list.
                TournamentsDataGrid.ItemsSource = null;
                TournamentsDataGrid.ItemsSource = _tournaments;

                // Exactly one of the grid and the EmptyState placeholder is visible, chosen by
                // whether anything loaded.
                if (_tournaments.Count == 0)
                {
                    TournamentsDataGrid.Visibility = Visibility.Collapsed;
                    EmptyState.Visibility = Visibility.Visible;
                }
                else
                {
                    TournamentsDataGrid.Visibility = Visibility.Visible;
                    EmptyState.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the per-file loop reach here, such as failing to list the
                // directory.
                MessageBox.Show(
                    "Error loading tournaments:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void CreateTournament_Click(object sender, RoutedEventArgs e)
        {
            // Navigation swaps MainWindow's content area; if the page is hosted in any other
            // window the cast gives null and the click does nothing.
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                var createPage = new CreateTournamentPage();
                mainWindow.MainContent.Content = createPage;
                mainWindow.ContentHeaderText.Text = "Create Tournament";
            }
        }

        private void OpenTournament_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose sender is not a Button, or whose Tag is not a Tournament, are ignored
            // without a message.
            if (sender is Button button)
            {
                var tournament = button.Tag as Tournament;
                if (tournament != null)
                {
                    try
                    {
                        // The path is rebuilt from the sanitized name and date, as at save time, e.g.
                        // "Spring Open" on 2024-03-09 gives "Spring_Open_2024-03-09.json".
                        string filename = $"{SanitizeFileName(tournament.Name)}_{tournament.Date:yyyy-MM-dd}.json";
                        // ActiveTournamentPage receives the tournament already loaded in memory
                        // together with this path, which is not checked for existence here.
                        string tournamentPath = Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "Data",
                            "Tournaments",
                            filename
                        );

                        var mainWindow = Window.GetWindow(this) as MainWindow;
                        if (mainWindow != null)
                        {
                            var activePage = new ActiveTournamentPage(tournament, tournamentPath);
                            mainWindow.MainContent.Content = activePage;
                            mainWindow.ContentHeaderText.Text = tournament.Name;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Error opening tournament:\n\n" + ex.Message,
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                }
            }
        }

        /// <summary>
        /// The handler is async void, so the try block is what keeps an export failure from
        /// escaping to the dispatcher.
        /// </summary>
        private async void ExportTournament_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var tournament = button.Tag as Tournament;
                if (tournament != null)
                {
                    try
                    {
                        // Only spaces are replaced here, not the other characters SanitizeFileName
                        // removes, and the date is the export day rather than the tournament's:
                        // "Spring Open" becomes "Spring_Open_Standings_<today>.csv".
                        string filename = $"{tournament.Name.Replace(" ", "_")}_Standings_{DateTime.Now:yyyy-MM-dd}.csv";
                        // CsvExporter chooses the folder and returns the full path it wrote, which
                        // the message below splits into file and folder.
                        string savePath = await CsvExporter.ExportTournamentStandingsToCsvAsync(tournament, filename);

                        var result = MessageBox.Show(
                            $"Tournament standings exported successfully!\n\n" +
                            $"File: {Path.GetFileName(savePath)}\n" +
                            $"Location: {Path.GetDirectoryName(savePath)}\n\n" +
                            "Would you like to open the Downloads folder?",
                            "Export Successful",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information
                        );

                        if (result == MessageBoxResult.Yes)
                        {
                            // GetDirectoryName returns null for a root path; the user's Downloads
                            // folder is then opened instead.
                            string downloadsPath = Path.GetDirectoryName(savePath)
                                ?? Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Downloads");
                            // Launches Explorer on the folder; the export itself has already
                            // succeeded whatever happens here.
                            Process.Start("explorer.exe", downloadsPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Error exporting tournament:\n\n" + ex.Message,
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Exports the tournament to a .sagatourney file that can be imported on another
        /// installation or kept as a backup.
        /// </summary>
        private async void ExportTournamentFile_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag contract as the other row buttons, written as an early return.
            if (sender is not Button button || button.Tag is not Tournament tournament)
                return;

            try
            {
                // The service supplies the suggested file name, default extension and filter, so
                // the dialog matches the format it writes; the dialog starts in Downloads.
                var dialog = new SaveFileDialog
                {
                    Title = "Export Tournament",
                    FileName = TournamentTransferService.BuildExportFileName(tournament),
                    DefaultExt = TournamentTransferService.FileExtension,
                    Filter = TournamentTransferService.FileDialogFilter,
                    InitialDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads")
                };

                // ShowDialog returns a nullable bool; false or null (cancelled or closed) aborts
                // before anything is written.
                if (dialog.ShowDialog() != true) return;

                var transferService = new TournamentTransferService();
                // Returns the path actually written, which is shown to the user and used to open
                // its folder.
                string savePath = await transferService.ExportTournamentAsync(tournament, dialog.FileName);

                var result = MessageBox.Show(
                    $"Tournament exported successfully!\n\n" +
                    $"Tournament: {tournament.Name}\n" +
                    $"Players: {tournament.PlayerCount}   Rounds: {tournament.Rounds.Count}\n\n" +
                    $"File: {Path.GetFileName(savePath)}\n" +
                    $"Location: {Path.GetDirectoryName(savePath)}\n\n" +
                    "This file contains the whole tournament and can be imported on another " +
                    "system or kept as a backup.\n\nWould you like to open the containing folder?",
                    "Export Successful",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                if (result == MessageBoxResult.Yes)
                {
                    string? folder = Path.GetDirectoryName(savePath);
                    // Explorer is only started when a folder could be derived from the saved path.
                    if (!string.IsNullOrEmpty(folder)) Process.Start("explorer.exe", folder);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error exporting tournament:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private async void ImportTournament_Click(object sender, RoutedEventArgs e)
        {
            // Thin async void wrapper; the work lives in the public method so it can also be
            // started from outside this page.
            await ImportTournamentFromFileAsync();
        }

        /// <summary>
        /// Imports a complete tournament from a .sagatourney / tournament .json file and
        /// registers any unknown players and clubs on this installation.
        /// </summary>
        public async Task ImportTournamentFromFileAsync()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Import Tournament",
                    Filter = TournamentTransferService.FileDialogFilter,
                    InitialDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads")
                };

                // Cancelling the file picker ends the import with no message.
                if (dialog.ShowDialog() != true) return;

                var transferService = new TournamentTransferService();
                // The file is read and parsed first, so the tournament's name and date are known
                // for the conflict check and the summary.
                Tournament imported = await transferService.ReadExportFileAsync(dialog.FileName);

                // Overwrite is the default used when no conflict is reported.
                var resolution = ImportConflictResolution.Overwrite;
                // On a clash the three buttons map to Yes to Overwrite, No to ImportAsCopy, and
                // Cancel to stopping before the service writes anything.
                if (transferService.ConflictsWithExisting(imported))
                {
                    var choice = MessageBox.Show(
                        $"A tournament called '{imported.Name}' dated " +
                        $"{imported.Date:yyyy-MM-dd} already exists on this system.\n\n" +
                        "Yes — Replace the existing tournament (its current results are lost)\n" +
                        "No — Import as a separate copy under a new name\n" +
                        "Cancel — Don't import",
                        "Tournament Already Exists",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning);

                    if (choice == MessageBoxResult.Cancel) return;
                    resolution = choice == MessageBoxResult.Yes
                        ? ImportConflictResolution.Overwrite
                        : ImportConflictResolution.ImportAsCopy;
                }

                // Fresh repository instances are handed to the service for registering unknown
                // players and clubs; the result carries the final name, the counts and flags.
                TournamentImportResult result = await transferService.ImportTournamentAsync(
                    imported, resolution, new PlayerRepository(), new ClubRepository());

                // The list is reloaded before the summary appears, so the imported tournament is
                // already visible behind the message box.
                LoadTournaments();

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Tournament imported successfully!");
                sb.AppendLine();
                // The name comes from the result because an imported copy may have been renamed;
                // the player, round and status lines come from the parsed file.
                sb.AppendLine($"Tournament: {result.TournamentName}");
                sb.AppendLine($"Players: {imported.PlayerCount}   Rounds: {imported.Rounds.Count}");
                sb.AppendLine($"Status: {imported.Status}");
                sb.AppendLine();
                // Each flag adds its own explanatory line to the summary.
                if (result.WasRenamed) sb.AppendLine($"Imported as a copy — renamed to '{result.TournamentName}'.");
                if (result.Overwrote) sb.AppendLine("The existing tournament of the same name and date was replaced.");
                sb.AppendLine($"Players added to the player list: {result.PlayersAdded}");
                sb.AppendLine($"Players already registered here: {result.PlayersAlreadyKnown}");
                sb.AppendLine($"Clubs added: {result.ClubsAdded}");

                MessageBox.Show(sb.ToString(), "Import Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error importing tournament:\n\n" + ex.Message,
                    "Import Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Same flow as the standings export, but written by the ELO exporter and named with
        /// "_ELO_".
        /// </summary>
        private async void ExportEloData_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var tournament = button.Tag as Tournament;
                if (tournament != null)
                {
                    try
                    {
                        // Spaces become underscores and today's date is appended, as in the
                        // standings export name.
                        string filename = $"{tournament.Name.Replace(" ", "_")}_ELO_{DateTime.Now:yyyy-MM-dd}.csv";
                        string savePath = await CsvExporter.ExportTournamentEloDataToCsvAsync(tournament, filename);

                        var result = MessageBox.Show(
                            $"Tournament ELO data exported successfully!\n\n" +
                            $"File: {Path.GetFileName(savePath)}\n" +
                            $"Location: {Path.GetDirectoryName(savePath)}\n\n" +
                            "Would you like to open the Downloads folder?",
                            "Export Successful",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information
                        );

                        if (result == MessageBoxResult.Yes)
                        {
                            string downloadsPath = Path.GetDirectoryName(savePath)
                                ?? Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Downloads");
                            Process.Start("explorer.exe", downloadsPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Error exporting ELO data:\n\n" + ex.Message,
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the tournament's JSON file after confirmation, then reloads the list.
        /// </summary>
        private void DeleteTournament_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var tournament = button.Tag as Tournament;
                if (tournament != null)
                {
                    MessageBoxResult result = MessageBox.Show(
                        $"Are you sure you want to delete '{tournament.Name}'?\n\n" +
                        $"This action cannot be undone.",
                        "Confirm Delete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                    );

                    // Only Yes deletes; No or closing the box leaves the file untouched.
                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // Same path rule as OpenTournament_Click; a file stored under any
                            // other name is reported as not found instead of being deleted.
                            string sanitizedName = SanitizeFileName(tournament.Name);
                            string filename = $"{sanitizedName}_{tournament.Date:yyyy-MM-dd}.json";
                            string tournamentPath = Path.Combine(
                                AppDomain.CurrentDomain.BaseDirectory,
                                "Data",
                                "Tournaments",
                                filename
                            );

                            // The existence check turns a missing file into a message that shows
                            // the path that was looked for.
                            if (File.Exists(tournamentPath))
                            {
                                File.Delete(tournamentPath);

                                MessageBox.Show(
                                    $"Tournament '{tournament.Name}' deleted.",
                                    "Success",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information
                                );

                                // The list is reloaded only after an actual deletion.
                                LoadTournaments();
                            }
                            else
                            {
                                MessageBox.Show(
                                    $"Tournament file not found:\n{tournamentPath}",
                                    "Error",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(
                                "Error deleting tournament:\n\n" + ex.Message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the name part of a tournament file. Null or whitespace gives "Untitled".
        /// Splitting on invalid file-name characters with empty pieces dropped, then joining with
        /// "_", merges runs of invalid characters into one underscore and removes leading or
        /// trailing ones. Spaces then become underscores. For example "A/B: C" splits into "A",
        /// "B", " C", joins to "A_B_ C", and ends as "A_B__C". A name made only of invalid
        /// characters yields an empty string.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "Untitled";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            string sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            sanitized = sanitized.Replace(" ", "_");

            // Caps the result at 50 characters, so two long names sharing their first 50 sanitized
            // characters and the same date map to one file name.
            if (sanitized.Length > 50)
                sanitized = sanitized.Substring(0, 50);

            return sanitized;
        }

        /// <summary>
        /// Re-reads the folder, picking up files added or removed outside the page.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTournaments();
        }
    }
}
