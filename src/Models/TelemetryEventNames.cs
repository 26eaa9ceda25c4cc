/*
 * Telemetry event names as internal const strings. Each value is the field name in lower
 * snake_case, for example AppStarted becomes "app_started". Being const, the strings are inlined
 * into every call site at compile time. Most names read as a subject followed by a past-tense
 * verb.
 */
namespace PhotoAny.Models;

internal static class TelemetryEventNames
{
    /// <summary>
    /// App lifecycle events, in the order the names suggest: started, ready, exited.
    /// </summary>
    internal const string AppStarted = "app_started";
    internal const string AppReady = "app_ready";
    internal const string AppExited = "app_exited";
    internal const string MainWindowOpened = "main_window_opened";
    internal const string MainWindowHidden = "main_window_hidden";
    /// <summary>
    /// Paywall, trial and purchase events sit beside the activation events.
    /// </summary>
    internal const string PaywallShown = "paywall_shown";
    internal const string TrialStarted = "trial_started";
    /// <summary>
    /// Activation and the device deactivation group below each pair a started event with one
    /// success event and one failure event.
    /// </summary>
    internal const string ActivationStarted = "activation_started";
    internal const string ActivationSucceeded = "activation_succeeded";
    internal const string ActivationFailed = "activation_failed";
    internal const string PurchaseClicked = "purchase_clicked";
    internal const string DeviceDeactivationStarted = "device_deactivation_started";
    internal const string DeviceDeactivationSucceeded = "device_deactivation_succeeded";
    internal const string DeviceDeactivationFailed = "device_deactivation_failed";
    /// <summary>
    /// Workspace events, then image import, which has separate start and completion events.
    /// </summary>
    internal const string WorkspaceCreated = "workspace_created";
    internal const string WorkspaceSwitched = "workspace_switched";
    internal const string ImageImportStarted = "image_import_started";
    internal const string ImageImportCompleted = "image_import_completed";
    internal const string FloatingImageCreated = "floating_image_created";
    internal const string FloatingImageVisibilityChanged = "floating_image_visibility_changed";
    internal const string MousePassthroughChanged = "mouse_passthrough_changed";
    /// <summary>
    /// Floating dock visibility events, plus one event for any dock action used.
    /// </summary>
    internal const string FloatingDockShown = "floating_dock_shown";
    internal const string FloatingDockHidden = "floating_dock_hidden";
    internal const string FloatingDockActionUsed = "floating_dock_action_used";
    internal const string MaterialLibraryOpened = "material_library_opened";
    internal const string WebImportOpened = "web_import_opened";
    internal const string WebImportCompleted = "web_import_completed";
    internal const string SettingsChanged = "settings_changed";
    /// <summary>
    /// Update events run from starting a check to a found update to a download click.
    /// </summary>
    internal const string UpdateCheckStarted = "update_check_started";
    internal const string UpdateAvailable = "update_available";
    internal const string UpdateDownloadClicked = "update_download_clicked";
}
