/*
 * Enums for access, language, theme, input bindings, licensing, close behavior, PDF capture, page
 * progress and update checks; all but MainPanelCloseBehavior number their members implicitly from
 * 0.
 */
namespace PhotoAny.Models;

internal enum AppAccessKind
{
    Formal,
    TrialActive,
    TrialNotStarted,
    TrialExpired
}

public enum AppLanguage
{
    ChineseSimplified,
    English,
    Japanese,
    Korean
}

public enum AppThemeMode
{
    Light,
    Dark,
    System
}

public enum InputBindingDevice
{
    Keyboard,
    Mouse4,
    Mouse5
}

/// <summary>
/// The first three members match InputBindingDevice in name and value (0 to 2). WheelUp and
/// WheelDown, at 3 and 4, have no counterpart there.
/// </summary>
public enum InputShortcutTriggerKind
{
    Keyboard,
    Mouse4,
    Mouse5,
    WheelUp,
    WheelDown
}

public enum LicenseStatus
{
    NotRequired,
    Active,
    Grace,
    Missing,
    Expired,
    Revoked,
    DeviceLimitExceeded,
    InvalidDevice,
    InvalidSignature,
    ServerUnavailable,
    Failed
}

public enum MainPanelCloseBehavior
{
    HideToTray = 0,
    /// <summary>
    /// DockToSide aliases HideToTray, and both are 0. Enum.ToString gives one name for that value,
    /// and a switch cannot list both as case labels.
    /// </summary>
    DockToSide = HideToTray,
    MinimizeToTaskbar = 1,
    ExitPhotoAny = 2
}

public enum PdfCaptureMode
{
    CurrentScreen,
    ReferencesOnly,
    ExcludeReferences
}

public enum PdfPageStatus
{
    Pending,
    Processing,
    Completed
}

public enum UpdateCheckFailureKind
{
    None,
    ConfigurationMissing,
    NetworkUnavailable,
    Timeout,
    HttpError,
    InvalidJson,
    InvalidManifest,
    SecurityRejected
}

public enum UpdatePolicyStatus
{
    NoUpdate,
    OptionalUpdate,
    RequiredUpdate,
    CheckUnavailable
}
