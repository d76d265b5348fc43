/*
 * Drives the main window: sidebar buttons and menu items put a newly created page into
 * MainContent, set the header text, and move a single highlight between sidebar buttons through
 * SetActiveNavButton and the shared _currentNavButton field. Menu handlers either name a sidebar
 * button directly or forward to a sidebar handler with that button as sender, so the highlight
 * follows the page shown. For backup, the Data folder beside the executable is zipped into the
 * Downloads folder under the user profile. Restore replaces Data from a chosen zip and restarts
 * the process. Help commands load text files into UserGuideDialog or show a fixed message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using MiteRa.Pages;
using System.Diagnostics;

namespace MiteRa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the one sidebar button that is currently highlighted, so the next selection can
        /// reset its background; it is null until Home is first selected on load.
        /// </summary>
        private Button _currentNavButton;
        /// <summary>
        /// Reads and writes the status bar TextBlock directly with no backing field, so the value
        /// is whatever that control shows, which is "0" once the window has loaded.
        /// </summary>
        public string PlayerCountStatus
        {
            get => StatusPlayerCountText.Text;
            set => StatusPlayerCountText.Text = value;
        }

        public MainWindow()
        {
            InitializeComponent();
            // The date is formatted once at construction and is not refreshed while the window
            // stays open.
            StatusDateText.Text = DateTime.Now.ToString("yyyy-MM-dd");
            // Selecting Home and opening its page wait for the Loaded event instead of running
            // here in the constructor.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// NavHome_Click highlights the same button again, which changes nothing because the
        /// previous and new button are the same object.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StatusPlayerCountText.Text = "0";

            // Set Home as initial selection
            SetActiveNavButton(BtnHome);
            StatusMessageText.Text = "Ready";

            // Automatically open the Home page
            NavHome_Click(BtnHome, e);
        }

        /// <summary>
        /// The previously stored button goes back to a transparent background before the new one
        /// gets the AccentBlue brush. If button is null, for example when a handler's sender is not
        /// a Button, the old highlight is still cleared but the field keeps pointing at it, so no
        /// button looks active until the next non-null call.
        /// </summary>
        private void SetActiveNavButton(Button button)
        {
            // Remove highlight from the previous selection
            if (_currentNavButton != null)
            {
                _currentNavButton.Background = Brushes.Transparent;
            }

            // Apply highlight to the new button
            if (button != null)
            {
                // Use the AccentBlue color defined in MainWindow.xaml
                button.Background = (SolidColorBrush)FindResource("AccentBlue");
                // The button is stored only after its brush is applied; if FindResource throws
                // because AccentBlue is not found, or the cast fails because the resource is not a
                // SolidColorBrush, the field keeps the previous button.
                _currentNavButton = button;
            }
        }

        /// <summary>
        /// Each sidebar handler builds a new page instance on every click, so anything held by the
        /// previous page object is dropped when MainContent is replaced.
        /// </summary>
        private void NavHome_Click(object sender, RoutedEventArgs e)
        {
            // Taking the button from sender lets menu handlers pass a sidebar button to have it
            // highlighted; a sender that is not a Button yields null and only clears the old
            // highlight.
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Welcome";
            var page = new DashboardPage();
            MainContent.Content = page;
        }

        private void NavPlayers_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Players";
            var page = new PlayersPage();
            MainContent.Content = page;
        }

        private void NavTournaments_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Tournaments";
            var page = new TournamentsPage();
            MainContent.Content = page;
        }
        private void NavClubs_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(sender as Button);
            ContentHeaderText.Text = "Clubs / Groups";
            MainContent.Content = new ClubsPage();
        }
        /// <summary>
        /// Highlights BtnTournaments whatever the sender is, so the Tournaments entry stays marked
        /// while the create page is shown.
        /// </summary>
        private void CreateTournament_Click(object sender, RoutedEventArgs e)
        {
            // Ensure the Tournaments button in the sidebar looks active
            SetActiveNavButton(BtnTournaments);

            // Update the header text to match the new task
            ContentHeaderText.Text = "Create Tournament";

            // Instantiate and display the new page in the main content area
            var page = new CreateTournamentPage();
            MainContent.Content = page;
        }

        /// <summary>
        /// Same steps as TournamentMenu_Click below: Tournaments highlighted, header set, and a new
        /// TournamentsPage shown.
        /// </summary>
        private void OpenTournament_Click(object sender, RoutedEventArgs e)
        {
            // Ensure the Tournaments button in the sidebar looks active
            SetActiveNavButton(BtnTournaments);

            // Update the header text
            ContentHeaderText.Text = "Tournaments";

            // Instantiate and display the tournaments page in the main content area
            var page = new TournamentsPage();
            MainContent.Content = page;
        }
        /// <summary>
        /// Fixes the highlight on BtnTournaments instead of using the sender, like
        /// OpenTournament_Click.
        /// </summary>
        private void TournamentMenu_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Tournaments";
            var page = new TournamentsPage();
            MainContent.Content = page;
        }
        /// <summary>
        /// The page is placed in MainContent before the import starts, so the import runs on the
        /// instance the user sees. Because this is an async void handler, an exception from
        /// ImportTournamentFromFileAsync is not caught in this method.
        /// </summary>
        private async void ImportTournament_Click(object sender, RoutedEventArgs e)
        {
            // Make sure we're on the Tournaments page first
            SetActiveNavButton(BtnTournaments);
            ContentHeaderText.Text = "Tournaments";

            var page = new TournamentsPage();
            MainContent.Content = page;

            // Trigger the import directly
            await page.ImportTournamentFromFileAsync();
        }

        /// <summary>
        /// A missing Data folder shows a warning and resets the status to Ready. Every other
        /// failure lands in the catch, which reports the message and sets the status to failed.
        /// </summary>
        private void BackupResults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusMessageText.Text = "Creating backup...";

                // Get the Data folder path
                string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

                // Get Downloads folder
                string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

                // Check if Data folder exists
                if (!Directory.Exists(dataPath))
                {
                    MessageBox.Show("Data folder not found. Nothing to backup.", "Backup Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusMessageText.Text = "Ready";
                    return;
                }

                // Create timestamp for backup file
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                // The timestamp goes down to seconds, so a backup made at 14:05:09 ends in
                // _140509.zip after the date part; two backups in the same second produce the same
                // name, and the second one throws because the zip already exists.
                string backupFileName = $"QUAVADOR_Tournament_Backup_{timestamp}.zip";
                string backupPath = Path.Combine(downloadsPath, backupFileName);

                // Create the backup zip file
                System.IO.Compression.ZipFile.CreateFromDirectory(dataPath, backupPath);

                StatusMessageText.Text = "Backup completed successfully";

                MessageBox.Show(
                    $"Backup created successfully!\n\nLocation: {backupPath}",
                    "Backup Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessageText.Text = "Backup failed";

                MessageBox.Show(
                    $"Failed to create backup: {ex.Message}",
                    "Backup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Asks for confirmation, lets the user choose a zip, extracts it to a staging folder
        /// beside Data, then deletes Data and renames the staging folder to Data before restarting.
        /// Choosing No or cancelling the file dialog only sets the status message and touches no
        /// files.
        /// </summary>
        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Confirm before overwriting!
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

                // Open file dialog to select backup
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Backup File",
                    Filter = "Backup Files (*.zip)|*.zip|All Files (*.*)|*.*",
                    InitialDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads")
                };

                if (dialog.ShowDialog() != true)
                {
                    StatusMessageText.Text = "Restore cancelled";
                    return;
                }

                StatusMessageText.Text = "Restoring backup...";

                // Get paths
                string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                // Appending to the full path puts the staging folder next to Data, so <base>\Data
                // becomes <base>\Data.restore on the same volume, and the later Directory.Move
                // works as a rename.
                string restorePath = dataPath + ".restore";

                // Extract the backup zip beside Data first, so a damaged or non-zip file fails
                // before the current data is touched. ExtractToDirectory must have an empty
                // target, otherwise it throws on files that already exist.
                if (Directory.Exists(restorePath))
                {
                    // A staging folder left by an earlier failed restore is removed here so
                    // extraction starts with an empty target.
                    Directory.Delete(restorePath, true);
                }
                System.IO.Compression.ZipFile.ExtractToDirectory(dialog.FileName, restorePath);

                // Remove the current Data folder and put the extracted one in its place
                if (Directory.Exists(dataPath))
                {
                    // Between this delete and the move below, Data does not exist; if the move
                    // throws, the restored content stays in Data.restore and the catch tells the
                    // user to check the folder manually.
                    Directory.Delete(dataPath, true);
                }
                Directory.Move(restorePath, dataPath);

                StatusMessageText.Text = "Restore completed successfully";

                MessageBox.Show(
                    "Backup restored successfully!\n\n" +
                    "The application will now restart to load the restored data.",
                    "Restore Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Restart the application to load the restored data
                System.Diagnostics.Process.Start(Environment.ProcessPath ?? System.Windows.Application.ResourceAssembly.Location);
                // A new process is started from ProcessPath, or from
                // Application.ResourceAssembly's location when ProcessPath is null, and then this
                // one shuts down, so the restored files are read by a fresh instance.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusMessageText.Text = "Restore failed";

                MessageBox.Show(
                    $"Failed to restore backup: {ex.Message}\n\n" +
                    "Your original data may have been affected. Please check the Data folder manually.",
                    "Restore Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down only when the answer is Yes; any other answer leaves the window open.
            if (MessageBox.Show("Exit?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        // Navigation from Menu items
        private void PlayersMenu_Click(object sender, RoutedEventArgs e)
        {
            // Forwards with the sidebar button as sender so the highlight lands on BtnPlayers; the
            // target handler never reads the new RoutedEventArgs.
            NavPlayers_Click(BtnPlayers, new RoutedEventArgs());
        }

        private void ClubsMenu_Click(object sender, RoutedEventArgs e)
        {
            // Same forwarding as PlayersMenu_Click, with BtnClubs as the button to highlight.
            NavClubs_Click(BtnClubs, new RoutedEventArgs());
        }
        /// <summary>
        /// Reads Readme.txt from the application base directory. When it is absent, the dialog
        /// shows the expected path instead, and read or dialog errors are reported in a message
        /// box.
        /// </summary>
        private void UserGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string guidePath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Readme.txt");

                string guideContent = File.Exists(guidePath)
                    ? File.ReadAllText(guidePath)
                    : $"User guide file not found.\n\nExpected file:\n{guidePath}";

                var dialog = new UserGuideDialog(guideContent)
                {
                    Owner = this
                };

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to load user guide:\n{ex.Message}",
                    "User Guide Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Shows fixed descriptive text in an information box; no file is read.
        /// </summary>
        private void AboutQUAVADOR_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("QUAVADOR is a popular 28mm-scale tabletop miniatures game where players command small \"warbands\" (typically 30-50 figures) in historical, mythological, or fantasy settings. Instead of massive armies, it focuses on narrative skirmishes, emphasizing heroic leaders and resource management over strict historical simulations.\n\nKey Features of QUAVADOR.\n\nWarband Construction: You build your force to a specific points limit (usually 4 to 6 points). A point buys you either 4 elite Hearthguard, 8 Warriors, or 12 Levies, all led by a free heroic Warlord.\n\nThe Battle Board: The signature mechanic of QUAVADOR is the Battle Board, which acts as a player aid and \"resource engine.\" Each faction/era has a unique board.\n\nDice Allocation: At the start of your turn, you roll custom QUAVADOR dice. You place these dice on your Battle Board to activate your units, boost combat stats, or trigger powerful, faction-specific abilities (like defensive shield walls or devastating berserker charges).", "About QUAVADOR"
            , MessageBoxButton.OK, MessageBoxImage.Information);
                      
        }
        /// <summary>
        /// Shows the first license file found in UserGuideDialog, using the three-argument
        /// constructor to set a license title and heading.
        /// </summary>
        private void License_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Order matters: the two names beside the executable are tried first, then the
                // same two names three directories above the base directory. Path.Combine leaves
                // the .. segments in the string, and they are resolved when File.Exists checks the
                // path.
                string[] possibleLicensePaths =
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE"),
                	Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "LICENSE.txt"),
                	Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "LICENSE")
                };

                // FirstOrDefault returns null when none of the paths exist; the fallback text then
                // lists all four checked paths, one per line.
                string? selectedPath = possibleLicensePaths.FirstOrDefault(File.Exists);

                string licenseText = selectedPath != null
                    ? File.ReadAllText(selectedPath)
                    : "License file not found.\n\nChecked:\n" + string.Join("\n", possibleLicensePaths);

                var dialog = new UserGuideDialog(
                    windowTitle: "License",
                    headingText: "QUAVADOR Tournament Manager License",
                    guideContent: licenseText)
                {
                    Owner = this
                };

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to load license:\n{ex.Message}",
                    "License Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

    }
}
