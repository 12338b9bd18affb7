using System.IO;
using System.Windows;
using WELBETOR.UniversalInstaller.Localization;

namespace WELBETOR.UniversalInstaller;

/// <summary>
/// WPF application entry point.
///
/// Guards the startup path so that an unexpected exception always results in
/// a visible, useful message rather than a silent crash.  Everything that
/// happens is also written to a log file at
/// %TEMP%\welbetor-universal-installer\installer.log so problems can be
/// diagnosed even when the window never appears.
///
/// Command-line options (all optional):
///   --catalog &lt;url-or-path&gt;   override the catalog source
///   --lang    &lt;language-code&gt; force a specific language (e.g. de, en)
///   --screenshot &lt;path&gt;      non-interactive UI smoke test (saves a PNG)
///   --screenshot-eula &lt;path&gt; non-interactive smoke test (saves a PNG of the EULA dialog)
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The folder name here is the one actually used on disk; the class summary's path text does
    /// not govern it.
    /// </summary>
    internal static readonly string LogFile = Path.Combine(
        Path.GetTempPath(), "welbetor-universal-installer", "installer.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        Log("Starting WELBETOR Universal Installer.");

        var options = new StartupOptions(e.Args);
        // Language is applied before any localized string or window is created, so the error
        // dialogs below are already in the chosen language.
        L10n.ApplyLanguage(options.Language);
        Log("Language: " + (options.Language ?? "(default de-DE)"));

        // Catch any exception that escapes the normal event handlers.
        DispatcherUnhandledException += (_, args) =>
        {
            Log($"Unhandled UI exception: {args.Exception}");
            MessageBox.Show(L10n.Format("ErrorUnexpected", args.Exception.Message, LogFile),
                L10n.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // instead of terminating.
            args.Handled = true;
        };
        // This handler can only log; by the time it runs the process may be terminating, so no
        // dialog is attempted.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log($"Unhandled app-domain exception: {args.ExceptionObject}");

        try
        {
            base.OnStartup(e);
            Log("Options: catalog=" + (options.CatalogUrl ?? "(default)"));

            var window = new MainWindow(options);
            MainWindow = window;
            window.Show();
            Log("Main window shown.");
        }
        catch (Exception ex)
        {
            Log($"Startup failed: {ex}");
            MessageBox.Show(L10n.Format("ErrorStartup", ex.Message, LogFile),
                L10n.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 distinguishes a failed startup from the smoke-test exit codes 0 and 2.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Appends one timestamped line per call and creates the folder on demand, so it works before
    /// any window exists.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(LogFile);
            if (directory != null)
                Directory.CreateDirectory(directory);
            File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Never let logging break the application.
        }
    }
}

/// <summary>Strongly typed view of the (deliberately tiny) supported command line.</summary>
public sealed class StartupOptions
{
    public string? CatalogUrl { get; }
    public string? Language { get; }
    public string? ScreenshotPath { get; }
    public string? EulaScreenshotPath { get; }

    /// <summary>
    /// A flag given without a following value is ignored rather than consuming nothing; unknown
    /// arguments are skipped, and a repeated flag keeps its last value.
    /// </summary>
    public StartupOptions(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // Flags are matched case-insensitively, but their values are kept exactly as given.
            switch (args[i].ToLowerInvariant())
            {
                case "--catalog" when i + 1 < args.Length:
                    // The pre-increment consumes the value so it is not re-read as a flag on the
                    // next iteration.
                    CatalogUrl = args[++i];
                    break;
                case "--lang" when i + 1 < args.Length:
                    Language = args[++i];
                    break;
                case "--screenshot" when i + 1 < args.Length:
                    ScreenshotPath = args[++i];
                    break;
                case "--screenshot-eula" when i + 1 < args.Length:
                    EulaScreenshotPath = args[++i];
                    break;
            }
        }
    }
}
