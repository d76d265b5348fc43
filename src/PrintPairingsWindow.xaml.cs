/*
 * The constructor only stores the HTML and the suggested file name. The Loaded handler creates the
 * WebView2 environment, restricts its settings and navigates to the HTML string. The
 * NavigationCompleted handler sets _ready and enables the Save PDF and Print buttons only when
 * navigation succeeded. Both click handlers also check _ready themselves.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace MiteRa;

/// <summary>
/// Shows a preview of the pairings sheet rendered by WebView2, with
/// buttons to save it as a PDF file or to print it directly.
/// </summary>
public partial class PrintPairingsWindow : Window
{
    /// <summary>
    /// Kept until Loaded, when it is rendered with NavigateToString.
    /// </summary>
    private readonly string _html;
    private readonly string _suggestedFileName;
    /// <summary>
    /// True only after a successful navigation; it gates the buttons and both click handlers.
    /// </summary>
    private bool _ready;

    public PrintPairingsWindow(string html, string title, string suggestedFileName)
    {
        InitializeComponent();
        _html = html;
        _suggestedFileName = suggestedFileName;
        HeaderText.Text = title;
        Title = title;
        // WebView2 setup is asynchronous, so it runs from Loaded and the window can appear before
        // the preview is ready.
        Loaded += PrintPairingsWindow_Loaded;
    }

    private async void PrintPairingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A per-user folder for WebView2's runtime data.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiteRa",
                "WebView2");
            // A null browser folder selects the installed WebView2 Runtime; if none is installed,
            // CreateAsync throws WebView2RuntimeNotFoundException, which is caught below.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            // CoreWebView2 is null until this completes, so settings and event handlers are
            // attached only afterwards.
            await Preview.EnsureCoreWebView2Async(environment);

            CoreWebView2Settings settings = Preview.CoreWebView2.Settings;
            settings.IsScriptEnabled = false;          // the sheet has no JS; keep the preview locked down
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;

            // Subscribed before navigating so the completion event cannot be missed; a failed
            // navigation leaves both buttons disabled.
            Preview.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                _ready = args.IsSuccess;
                SavePdfButton.IsEnabled = _ready;
                PrintButton.IsEnabled = _ready;
                StatusText.Text = _ready
                    ? "Page 1: pairings by table  •  Page 2: alphabetical player lookup"
                    : "The preview could not be displayed.";
            };
            Preview.NavigateToString(_html);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            StatusText.Text = "Microsoft Edge WebView2 Runtime is not installed.";
            MessageBox.Show(
                "Printing pairings needs the Microsoft Edge WebView2 Runtime, which was not " +
                "found on this computer.\n\nIt is included with Windows 11 and can be installed " +
                "free from Microsoft (search for \"WebView2 Runtime\").",
                "WebView2 Runtime Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusText.Text = "The preview could not be displayed.";
            MessageBox.Show($"Error preparing the pairing sheet:\n\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Pairings as PDF",
            FileName = _suggestedFileName,
            DefaultExt = ".pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            InitialDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Disabled while saving so a second save cannot start during the await; the finally
            // block re-enables it according to _ready.
            SavePdfButton.IsEnabled = false;
            StatusText.Text = "Saving PDF...";

            // Backgrounds are printed so styled fills appear in the PDF, and the browser's header
            // and footer lines are left out.
            CoreWebView2PrintSettings printSettings = Preview.CoreWebView2.Environment.CreatePrintSettings();
            printSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.ShouldPrintHeaderAndFooter = false;

            // A failed write comes back as false rather than an exception, hence the separate
            // message path.
            bool saved = await Preview.CoreWebView2.PrintToPdfAsync(dialog.FileName, printSettings);
            if (!saved)
            {
                StatusText.Text = "Saving the PDF failed.";
                MessageBox.Show("The PDF could not be saved. Check that the file isn't open in another program.",
                    "Save Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                StatusText.Text = $"Saved: {dialog.FileName}";
                if (MessageBox.Show($"Pairings saved as PDF:\n\n{dialog.FileName}\n\nOpen it now?",
                        "PDF Saved", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the PDF in whatever application is associated with it;
                    // without it, Process.Start would try to run the file as a program.
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Saving the PDF failed.";
            MessageBox.Show($"Error saving PDF:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SavePdfButton.IsEnabled = _ready;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        try
        {
            // Opens WebView2's own print preview dialog and returns straight away; the actual
            // printing happens inside that dialog.
            Preview.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening the print dialog:\n\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
