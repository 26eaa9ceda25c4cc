/*
 * Entry point and lifetime of the WPF app. Main hooks global exception logging, logs only
 * categories of the arguments, and runs the app. StartApplication enforces a single primary
 * instance: a secondary instance forwards its arguments and exits. The primary starts telemetry,
 * the main window, an argument server and a browser extension bridge, then waits for
 * access-controlled startup before opening images or hiding to the tray. Arguments forwarded later
 * go through HandleExternalArgs, which applies nearly the same decision order. OnExit records the
 * exit and disposes both services.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PhotoAny.Services;

namespace PhotoAny;

public partial class App : Application
{
    /// <summary>
    /// Captured once by the static initializer and never reassigned.
    /// </summary>
    internal static DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Settings are reloaded on every read, not cached; any load failure falls back to English, so
    /// the error dialogs below still get text when settings are unreadable.
    /// </summary>
    private static Models.AppLanguage StartupLanguage
    {
        get
        {
            try
            {
                return LanguageSettingsService.Load().Language;
            }
            catch
            {
                return Models.AppLanguage.English;
            }
        }
    }
    /// <summary>
    /// Used only by the startup-failure and runtime-error dialogs; each call reloads the language
    /// through StartupLanguage.
    /// </summary>
    private static string L(string key) => LocalizationService.Get(key, StartupLanguage);

    private SingleInstanceService? _singleInstanceService;
    private BrowserExtensionBridgeService? _browserExtensionBridge;
    /// <summary>
    /// 0 until the first fatal dispatcher exception, then 1 for the rest of the process, so that
    /// only one cleanup, dialog and shutdown sequence runs.
    /// </summary>
    private int _fatalDispatcherExceptionStarted;

    [STAThread]
    private static void Main(string[] args)
    {
        // Hooked before the App object exists, so failures in construction or InitializeComponent
        // are logged too.
        RegisterGlobalExceptionLogging();
        AppLogService.Info($"Process starting. {FormatStartupArgsForLog(args)}");
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static string FormatStartupArgsForLog(string[] args)
    {
        // A null array counts as empty. For example ["--Startup", "a.png"] logs "ArgsCount=2;
        // Args=[flag:startup, image:png]", so raw paths and URLs never reach the log.
        var kinds = (args ?? Array.Empty<string>()).Select(ClassifyStartupArg).ToArray();
        return kinds.Length == 0 ? "ArgsCount=0" : $"ArgsCount={kinds.Length}; Args=[{string.Join(", ", kinds)}]";
    }

    private static string ClassifyStartupArg(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg)) return "empty";
        // Flags match case-insensitively; any unlisted flag is logged as flag:other.
        if (arg.StartsWith("--", StringComparison.OrdinalIgnoreCase))
        {
            return arg.ToLowerInvariant() switch
            {
                "--startup" => "flag:startup",
                "--local-test" => "flag:local-test",
                "--activate" => "flag:activate",
                "--safe-mode" => "flag:safe-mode",
                "--request-update-exit" => "flag:update-exit",
                _ => "flag:other"
            };
        }

        // Checked before the extension test, so a protocol link ending in .png is still classified
        // as a protocol import.
        if (arg.StartsWith("photoany://", StringComparison.OrdinalIgnoreCase))
            return "protocol:browser-image-import";
        // The catch keeps any exception from path parsing out of startup logging.
        try
        {
            var extension = Path.GetExtension(arg).ToLowerInvariant();
            return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp"
                ? "image:" + extension.TrimStart('.')
                : "path-or-arg";
        }
        catch
        {
            return "path-or-arg";
        }
    }

    private static void RegisterGlobalExceptionLogging()
    {
        // ExceptionObject need not be an Exception; the as-cast then passes null.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLogService.Error("Unhandled AppDomain exception.", args.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLogService.Error("Unobserved task exception.", args.Exception);
            // Marking it observed keeps the runtime from escalating the unobserved exception.
            args.SetObserved();
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            AppLogService.Info($"OnStartup entered. {FormatStartupArgsForLog(e.Args)}");
            // Covers exceptions raised later on the UI thread; exceptions thrown synchronously by
            // StartApplication land in the catch below instead.
            DispatcherUnhandledException += HandleDispatcherUnhandledException;
            StartApplication(e);
            AppLogService.Info("OnStartup completed.");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Fatal startup exception.", ex);
            try
            {
                MessageBox.Show(L("App.StartupFailedMessage"),
                    L("App.StartupFailedTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
            }
            // Exit code 1 marks the failure; a failing dialog is swallowed so Shutdown is still
            // reached.
            Shutdown(1);
        }
    }

    private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // Cancellations are treated as harmless and handled without shutting down.
        if (args.Exception is OperationCanceledException)
        {
            AppLogService.Info("A cancelled UI operation was safely ignored.");
            args.Handled = true;
            return;
        }

        AppLogService.Error("Fatal Dispatcher exception.", args.Exception);
        // Exchange returns the previous value, so any later fatal exception, for example one
        // raised while the modal dialog below pumps messages, is only marked handled.
        if (Interlocked.Exchange(ref _fatalDispatcherExceptionStarted, 1) != 0)
        {
            args.Handled = true;
            return;
        }

        // Marked handled so WPF does not tear the process down itself; the finally block ends the
        // app with code 1 whatever the dialog does.
        args.Handled = true;
        try { (MainWindow as MainWindow)?.PrepareForFatalShutdown(); }
        catch (Exception cleanupException) { AppLogService.Error("Fatal cleanup failed.", cleanupException); }

        try
        {
            var result = MessageBox.Show(
                L("App.RuntimeErrorMessage") + Environment.NewLine + Environment.NewLine +
                "Open the runtime log folder?",
                L("App.RuntimeErrorTitle"), MessageBoxButton.YesNo, MessageBoxImage.Error);
            if (result == MessageBoxResult.Yes) AppLogService.OpenLogDirectory();
        }
        catch (Exception dialogException)
        {
            AppLogService.Error("Fatal error dialog failed.", dialogException);
        }
        finally
        {
            Shutdown(1);
        }
    }

    private void StartApplication(StartupEventArgs e)
    {
        // Enabled before base.OnStartup and before this method creates any window.
        DpiAwarenessService.EnablePerMonitorV2();
        base.OnStartup(e);
        BrowserImportProtocolService.TryRegisterForCurrentUser();
        var safeMode = HasSafeModeArgument(e.Args);
        if (safeMode) AppLogService.Info("Safe mode requested. Workspace restore and global input hook will be disabled for this run.");
        _singleInstanceService = new SingleInstanceService();
        AppLogService.Info($"Single instance check. IsPrimary={_singleInstanceService.IsPrimaryInstance}.");

        // A secondary instance forwards its arguments and shuts down without loading settings,
        // telemetry or windows.
        if (!_singleInstanceService.IsPrimaryInstance)
        {
            var forwarded = SingleInstanceService.SendArgsToPrimaryInstance(e.Args);
            AppLogService.Info($"Secondary instance exited. ArgsSent={forwarded}.");
            Shutdown();
            return;
        }

        // The update-exit flag reaching this point means no primary was running to close, so this
        // instance just exits.
        if (HasUpdateExitArgument(e.Args))
        {
            AppLogService.Info("Update-exit probe found no running primary instance.");
            Shutdown();
            return;
        }

        var generalSettings = GeneralSettingsService.Load();
        var language = LanguageSettingsService.Load().Language;
        TelemetryService.Initialize(generalSettings.EnableAnonymousUsageStatistics, language);
        // startup_source is "auto_start" when the startup flag is present, "normal" with no
        // arguments, and "unknown" otherwise.
        TelemetryService.Track(Models.TelemetryEventNames.AppStarted, "startup_source", HasStartupArgument(e.Args) ? "auto_start" : e.Args.Length == 0 ? "normal" : "unknown");
        var mainWindow = new MainWindow(safeMode);
        MainWindow = mainWindow;
        // Arguments sent by later instances arrive here and go to HandleExternalArgs.
        _singleInstanceService.StartServer(Dispatcher, args => HandleExternalArgs(args, mainWindow));
        // The import callback runs on the UI thread; Unwrap lets the bridge await the import
        // itself instead of only its scheduling.
        _browserExtensionBridge = new BrowserExtensionBridgeService(
            path => Dispatcher.InvokeAsync(() => mainWindow.ImportDroppedReferenceImagesAsync(new[] { path }, focusApplication: true)).Task.Unwrap(),
            () => mainWindow.CanAcceptAuthorizedCommands,
            () => Dispatcher.BeginInvoke(() =>
            {
                mainWindow.ShowControlPanel();
                mainWindow.ShowAccessGateIfNeeded();
            }));
        _browserExtensionBridge.TryStart();
        mainWindow.ShowControlPanel();
        // Opening images or hiding to the tray waits until access control lets startup continue.
        mainWindow.BeginAccessControlledStartup(() => ContinueAuthorizedStartup(e.Args, mainWindow));
    }

    /// <summary>
    /// Order: safe mode only shows the panel; any opened image or the startup flag hides to the
    /// tray; otherwise the panel is shown. Being async void, exceptions after the await surface on
    /// the dispatcher.
    /// </summary>
    private static async void ContinueAuthorizedStartup(string[] args, MainWindow mainWindow)
    {
        if (HasSafeModeArgument(args)) { mainWindow.ShowControlPanel(); return; }
        if (await TryOpenImageFromArgsAsync(args, mainWindow)) { mainWindow.HideToTray(); return; }
        if (HasStartupArgument(args)) { mainWindow.HideToTray(); return; }
        mainWindow.ShowControlPanel();
    }

    private static async void HandleExternalArgs(string[] args, MainWindow mainWindow)
    {
        // Checked before authorization so an updater can close the app even while access is not
        // granted.
        if (HasUpdateExitArgument(args))
        {
            mainWindow.RequestExitForUpdate();
            return;
        }

        // Without authorization nothing is imported; the panel and access gate are shown instead.
        if (!mainWindow.CanAcceptAuthorizedCommands)
        {
            mainWindow.ShowControlPanel();
            mainWindow.ShowAccessGateIfNeeded();
            return;
        }

        if (await TryOpenImageFromArgsAsync(args, mainWindow))
        {
            mainWindow.HideToTray();
            return;
        }

        if (HasStartupArgument(args)) { mainWindow.HideToTray(); return; }
        mainWindow.ShowControlPanel();
    }

    private static bool HasStartupArgument(string[] args) =>
        args.Any(arg => string.Equals(arg, MainWindowRules.StartupArgument, StringComparison.OrdinalIgnoreCase));

    private static bool HasLocalTestArgument(string[] args) =>
        args.Any(arg => string.Equals(arg, "--local-test", StringComparison.OrdinalIgnoreCase));

    private static bool HasSafeModeArgument(string[] args) =>
        args.Any(arg => string.Equals(arg, "--safe-mode", StringComparison.OrdinalIgnoreCase));

    private static bool HasUpdateExitArgument(string[] args) =>
        args.Any(arg => string.Equals(arg, "--request-update-exit", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each argument is tried first as a local image file, loaded off the UI thread, then as a
    /// browser import link that is downloaded to a temporary file and imported. Returns true if at
    /// least one reference was created.
    /// </summary>
    private static async Task<bool> TryOpenImageFromArgsAsync(string[] args, MainWindow mainWindow)
    {
        if (args.Length == 0)
        {
            return false;
        }

        var openedAny = false;
        foreach (var arg in args)
        {
            var source = await Task.Run(() => ImageFileService.TryLoadBitmapSourceFromFile(arg));
            if (source is not null)
            {
                // The |= keeps the result true once any argument succeeded.
                openedAny |= await mainWindow.CreateReferenceFromBitmapAsync(source, focusApplication: false, CancellationToken.None);
                continue;
            }

            if (BrowserImportProtocolService.TryParse(arg, out var importRequest) && importRequest is not null)
            {
                var tempPath = await BrowserImportProtocolService.DownloadToTemporaryFileAsync(importRequest, CancellationToken.None);
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempPath)
                        && await mainWindow.ImportDroppedReferenceImagesAsync(new[] { tempPath }, focusApplication: true) > 0)
                    {
                        openedAny = true;
                        AppLogService.Info("Browser image import completed. Host=" + importRequest.ImageUri.Host);
                    }
                }
                finally
                {
                    // Runs even when the import throws, so the downloaded temporary file does not
                    // linger.
                    BrowserImportProtocolService.TryDelete(tempPath);
                }
            }
        }

        return openedAny;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The exit is tracked and logged before the bridge and instance server are disposed.
        TelemetryService.TrackAppExit();
        AppLogService.Info($"Process exiting. Code={e.ApplicationExitCode}.");
        _browserExtensionBridge?.Dispose();
        _singleInstanceService?.Dispose();
        base.OnExit(e);
    }
}
