/*
 * Creates one EulaGate and one InstallCoordinator from the startup options, hands both to the view
 * model and binds the window to it. When the window loads, it starts the view model's loading
 * under a 30-second watchdog. In the two screenshot modes it then renders either the EULA dialog
 * or the window itself to a PNG and shuts the application down. The watchdog and the screenshot
 * capture read App's log file and log entries. Both screenshot modes depend on loading having
 * finished first.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WELBETOR.UniversalInstaller.Services;
using WELBETOR.UniversalInstaller.ViewModels;

namespace WELBETOR.UniversalInstaller;

/// <summary>
/// Code-behind for the main window.  It wires the window to its ViewModel and
/// supports the non-interactive <c>--screenshot</c> smoke test, which renders
/// the window to a PNG so the UI can be verified.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly EulaGate _eulaGate;
    private readonly string? _screenshotPath;
    private readonly string? _eulaScreenshotPath;

    public MainWindow(StartupOptions options)
    {
        InitializeComponent();

        // The same gate instance is used by the view model and by the EULA screenshot, so the
        // captured dialog shows the same document.
        _eulaGate = EulaGate.CreateDefault();
        var coordinator = new InstallCoordinator(options);
        _viewModel = new MainViewModel(coordinator, _eulaGate, options.Language);
        _screenshotPath = options.ScreenshotPath;
        _eulaScreenshotPath = options.EulaScreenshotPath;
        DataContext = _viewModel;

        // This is an async void handler, so an exception from LoadAsync surfaces on the dispatcher
        // and reaches App's DispatcherUnhandledException handler.
        Loaded += async (_, _) =>
        {
            // Safety net: this watchdog only triggers if loading hangs badly.
            var watchdog = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            watchdog.Tick += (_, _) =>
            {
                if (_viewModel.IsLoading)
                {
                    // Stopped first so the warning or shutdown happens only once, even though the
                    // timer would otherwise tick every 30 seconds.
                    watchdog.Stop();
                    // Only the --screenshot mode exits here, with code 2. Other runs show a
                    // warning and keep waiting for loading to finish.
                    if (_screenshotPath is not null)
                    {
                        App.Log("UI smoke test timed out (still loading after 30s).");
                        Application.Current.Shutdown(2);
                        return;
                    }

                    var tail = SafeReadLogTail();
                    MessageBox.Show(
                        "Startup is taking longer than expected.\n\nLast log entries:\n" + tail +
                        "\n\nFull log: " + App.LogFile,
                        "WELBETOR Universal Installer",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    watchdog.Stop();
                }
            };
            watchdog.Start();

            try
            {
                // The finally block stops the watchdog even when loading throws, so a warning
                // cannot appear later for a load that already ended.
                await _viewModel.LoadAsync();
            }
            finally
            {
                watchdog.Stop();
            }

            // If both screenshot options are given, only the EULA capture runs.
            if (_eulaScreenshotPath is not null)
            {
                var dialog = new EulaWindow(_eulaGate.Document) { Owner = this };
                // Show rather than ShowDialog is used so this method continues. The 1.2-second
                // delay gives the dialog time to render before capture.
                dialog.Show();
                await System.Threading.Tasks.Task.Delay(1200);
                CaptureVisual(dialog, _eulaScreenshotPath);
                dialog.Close();
                App.Log("UI smoke test: EULA screenshot saved to " + _eulaScreenshotPath);
                Application.Current.Shutdown(0);
            }
            else if (_screenshotPath is not null)
            {
                // Give the window a moment to settle, then capture it.
                await System.Threading.Tasks.Task.Delay(1500);
                CaptureVisual(this, _screenshotPath);

                App.Log("UI smoke test: screenshot saved to " + _screenshotPath);
                Application.Current.Shutdown(0);
            }
        };
    }

    /// <summary>
    /// Renders any <see cref="FrameworkElement"/> to a PNG at its natural
    /// size (shared by the main-window and EULA smoke tests).
    /// </summary>
    private static void CaptureVisual(FrameworkElement element, string path)
    {
        element.UpdateLayout();
        // UpdateLayout makes ActualWidth and ActualHeight current. The values are truncated, for
        // example 799.6 becomes 799, and clamped to at least 1, because RenderTargetBitmap rejects
        // zero sizes.
        var width = Math.Max(1, (int)element.ActualWidth);
        var height = Math.Max(1, (int)element.ActualHeight);

        // At 96 DPI one pixel equals one device-independent unit, so the PNG has the element's
        // logical size whatever the display scaling.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static string SafeReadLogTail()
    {
        try
        {
            if (!File.Exists(App.LogFile))
            {
                return "(no log file yet)";
            }

            // Streams the whole file but keeps only the last 15 lines, adding a line break after
            // each one.
            return string.Concat(File.ReadLines(App.LogFile).TakeLast(15).Select(line => line + Environment.NewLine));
        }
        catch (Exception ex)
        {
            // Returns the error text instead of throwing, because this runs inside the timer tick.
            return "(could not read log: " + ex.Message + ")";
        }
    }
}
