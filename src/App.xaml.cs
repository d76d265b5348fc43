/*
 * Installs two process-wide handlers at startup, each showing an exception's message and stack
 * trace in a message box.
 */
using System;
using System.Windows;

namespace MiteRa;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Global exception handler for unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject need not be an Exception, so the cast can yield null and the message
            // then shows empty text.
            var ex = args.ExceptionObject as Exception;
            MessageBox.Show($"Unhandled exception: {ex?.Message}\n\n{ex?.StackTrace}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // UI thread exception handler
        DispatcherUnhandledException += (s, args) =>
        {
            MessageBox.Show($"UI exception: {args.Exception.Message}\n\n{args.Exception.StackTrace}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after a UI-thread exception; the
            // AppDomain handler above only reports and cannot prevent termination.
            args.Handled = true;
        };
    }
}
