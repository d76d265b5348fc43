/*
 * Hosts the main window, which swaps a freshly built page into MainContent, sets the header text
 * and highlights the matching nav button whenever a nav button or menu item is clicked. Menu
 * handlers either call the nav handlers with the matching button as sender, or highlight
 * BtnTournaments directly. It also zips the Data folder beside the executable into the user's
 * Downloads folder. Restoring extracts a chosen zip, swaps it in as Data and restarts the process.
 * The readme and license text are shown in a UserGuideDialog, and the status bar reports progress
 * throughout.
 */
using MiteRa.Pages;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiteRa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The nav button currently painted with the accent brush, so the next SetActiveNavButton
        /// call can reset it to transparent; it stays null until the first selection.
        /// </summary>
        private Button? _currentNavButton;

        public MainWindow()
        {
            InitializeComponent();
            // The date is written once at construction and is not refreshed afterwards.
            StatusDateText.Text = DateTime.Now.ToString("yyyy-MM-dd");
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Other code can read and set the status bar's player count through this property; the
        /// TextBlock itself holds the value, with no separate backing field.
        /// </summary>
        public string PlayerCountStatus
        {
            get => StatusPlayerCountText.Text;
            set => StatusPlayerCountText.Text = value;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StatusPlayerCountText.Text = "0";
            SetActiveNavButton(BtnHome);
            StatusMessageText.Text = "Ready";
            // Shows the dashboard on startup by reusing the Home handler with BtnHome as sender,
            // so the Home button ends up highlighted.
            NavHome_Click(BtnHome, e);
        }

        /// <summary>
        /// Clears the old highlight and paints the new button with the AccentBlue resource, which
        /// FindResource throws for if it is missing. A null button clears the old highlight but
        /// leaves _currentNavButton pointing at the old button.
        /// </summary>
        private void SetActiveNavButton(Button? button)
        {
            if (_currentNavButton != null)
                _currentNavButton.Background = System.Windows.Media.Brushes.Transparent;

            if (button != null)
            {
                button.Background = (Brush)FindResource("AccentBlue");
                _currentNavButton = button;
            }
        }

        private void NavHome_Click(object sender, RoutedEventArgs e)
        {
            // sender is null here when the handler is raised by something other than a Button;
            // then only the previous highlight is cleared.
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Welcome";
            // Every visit builds a new page instance, so nothing on the page carries over from an
            // earlier visit.
            var page = new Pages.DashboardPage();
            MainContent.Content = page;
        }

        private void NavPlayers_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Players";
            var page = new Pages.PlayersPage();
            MainContent.Content = page;
        }

        private void NavTournaments_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Tournaments";
            var page = new MiteRa.Pages.TournamentsPage();
            MainContent.Content = page;
        }

        private void NavClubs_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Clubs / Groups";
            var page = new Pages.ClubsPage();
            MainContent.Content = page;
        }

        private void CreateTournament_Click(object sender, RoutedEventArgs e)
        {
            // Menu-only commands come from menu items, not nav buttons, so the Tournaments nav
            // button is highlighted explicitly.
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Create Tournament";
            var page = new CreateTournamentPage();
            MainContent.Content = page;
        }

        private void OpenTournament_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Tournaments";
            var page = new TournamentsPage();
            MainContent.Content = page;
        }

        private void TournamentMenu_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Tournaments";
            var page = new TournamentsPage();
            MainContent.Content = page;
        }

        private async void ImportTournament_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Tournaments";
            var page = new TournamentsPage();
            MainContent.Content = page;
            // The page is placed in MainContent before the import is awaited, so the import runs
            // on the page the user is now looking at.
            await page.ImportTournamentFromFileAsync();
        }

        // ==================== BACKUP & RESTORE ====================

        private void BackupResults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusMessageText.Text = "Creating backup...";

                // Backup and restore both use this same Data folder under the application's base
                // directory.
                string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                string downloadsFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");

                if (!Directory.Exists(dataFolder))
                {
                    MessageBox.Show("Data folder not found. Nothing to backup.", "Backup Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusMessageText.Text = "Ready";
                    return;
                }

                // The name carries the time down to the second; a backup taken at 14:05:09 ends in
                // _140509. Two backups in the same second give the same name, CreateFromDirectory
                // then throws because the file exists, and the catch reports it.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                string backupFileName = $"QUAVADOR_Tournament_Backup_{timestamp}.zip";
                string backupFilePath = Path.Combine(downloadsFolder, backupFileName);

                // Entries are stored relative to Data without the folder name itself, which is
                // what lets restore extract straight into a folder that then becomes Data.
                ZipFile.CreateFromDirectory(dataFolder, backupFilePath);

                StatusMessageText.Text = "Backup completed successfully";
                MessageBox.Show($"Backup created successfully!\n\nLocation: {backupFilePath}",
                    "Backup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessageText.Text = "Backup failed";
                MessageBox.Show($"Failed to create backup: {ex.Message}", "Backup Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Confirmation comes before the file picker, so declining touches nothing and only
                // updates the status text.
                var result = MessageBox.Show(
                    "⚠️ WARNING: Restoring a backup will OVERWRITE your current data!\n\n" +
                    "This will replace:\n" +
                    "  • All player data (players.json)\n" +
                    "  • All tournament files\n" +
                    "  • Any other data in the Data folder\n\n" +
                    "Are you sure you want to continue?",
                    "Restore Backup - Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    StatusMessageText.Text = "Restore cancelled";
                    return;
                }

                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Backup File",
                    Filter = "Backup Files (*.zip)|*.zip|All Files (*.*)|*.*",
                    InitialDirectory = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads")
                };

                // ShowDialog returns a nullable bool; cancel or closing the dialog gives something
                // other than true and ends the restore.
                if (openFileDialog.ShowDialog() != true)
                {
                    StatusMessageText.Text = "Restore cancelled";
                    return;
                }

                StatusMessageText.Text = "Restoring backup...";

                string dataFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                // For example, a base directory of C:\App gives C:\App\Data and the staging folder
                // C:\App\Data.restore.
                string restoreFolder = dataFolder + ".restore";

                // The backup is extracted beside Data first, so a damaged or non-zip file fails
                // before the current data is touched. This ExtractToDirectory overload throws if
                // any file it extracts already exists, so a leftover folder is removed first.
                if (Directory.Exists(restoreFolder))
                {
                    Directory.Delete(restoreFolder, true);
                }

                ZipFile.ExtractToDirectory(openFileDialog.FileName, restoreFolder);

                // The current data is deleted only after extraction has succeeded. If the delete
                // or the move throws, Data can be partly gone, which is why the error message asks
                // the user to check the folder.
                if (Directory.Exists(dataFolder))
                {
                    Directory.Delete(dataFolder, true);
                }
                // Directory.Move throws when the destination already exists, so the old Data must
                // be gone before the staging folder is renamed into place.
                Directory.Move(restoreFolder, dataFolder);

                StatusMessageText.Text = "Restore completed successfully";
                MessageBox.Show(
                    "Backup restored successfully!\n\n" +
                    "The application will now restart to load the restored data.",
                    "Restore Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Starts a new instance from the running executable, falling back to the entry
                // assembly's location, then shuts this one down so the restored files are loaded
                // fresh.
                Process.Start(Environment.ProcessPath ?? Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusMessageText.Text = "Restore failed";
                MessageBox.Show($"Failed to restore backup: {ex.Message}\n\nYour original data may have been affected. Please check the Data folder manually.",
                    "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
                if (MessageBox.Show("Exit?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    Application.Current.Shutdown();
        }

        private void PlayersMenu_Click(object sender, RoutedEventArgs e)
        {
            // The nav handlers never read their RoutedEventArgs, so a new empty instance is
            // enough; passing BtnPlayers keeps the highlight in step.
            NavPlayers_Click(BtnPlayers, new RoutedEventArgs());
        }

        private void ClubsMenu_Click(object sender, RoutedEventArgs e)
        {
            NavClubs_Click(BtnClubs, new RoutedEventArgs());
        }

        private void UserGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Readme.txt is read from the base directory. A missing file still opens the
                // dialog, with the expected path in place of the guide; read errors go to the
                // catch.
                string readmePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Readme.txt");

                string readmeText = File.Exists(readmePath)
                    ? File.ReadAllText(readmePath)
                    : "User guide file not found.\n\n" +
                      $"Expected file:\n{readmePath}";

                // Owner keeps the dialog tied to this window, and ShowDialog blocks until it is
                // closed.
                var dialog = new UserGuideDialog(readmeText)
                {
                    Owner = this
                };

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load user guide:\n" + ex.Message,
                    "User Guide Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void AboutQUAVADOR_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "QUAVADOR is a popular 28mm-scale tabletop miniatures game where players command small \"warbands\" (typically 30-50 figures) in historical, mythological, or fantasy settings. Instead of massive armies, it focuses on narrative skirmishes, emphasizing heroic leaders and resource management over strict historical simulations.\n\n" +

                "Key Features of QUAVADOR.\n\n" +

                "Warband Construction: You build your force to a specific points limit (usually 4 to 6 points). A point buys you either 4 elite Hearthguard, 8 Warriors, or 12 Levies, all led by a free heroic Warlord.\n\n" +

                "The Battle Board: The signature mechanic of QUAVADOR is the Battle Board, which acts as a player aid and \"resource engine.\" Each faction/era has a unique board.\n\n" +

                "Dice Allocation: At the start of your turn, you roll custom QUAVADOR dice. You place these dice on your Battle Board to activate your units, boost combat stats, or trigger powerful, faction-specific abilities (like defensive shield walls or devastating berserker charges).",

                "About QUAVADOR",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Candidates are checked in this order: two names next to the executable, then the
                // same two names three directories above it.
                string[] licenseCandidates =
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "LICENSE.txt"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "LICENSE")
                };

                // FirstOrDefault(File.Exists) returns the first candidate that exists, or null
                // when none does; in that case all four checked paths are listed in the dialog.
                string? licensePath = licenseCandidates.FirstOrDefault(File.Exists);

                string licenseText = licensePath != null
                    ? File.ReadAllText(licensePath)
                    : "License file not found.\n\nChecked:\n" +
                      string.Join("\n", licenseCandidates);

                // Uses the three-string constructor overload instead of the text-only one used for
                // the user guide.
                var dialog = new UserGuideDialog(
                        "License",
                        "QUAVADOR Tournament Manager License",
                        licenseText)
                {
                    Owner = this
                };

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load license:\n" + ex.Message,
                    "License Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
