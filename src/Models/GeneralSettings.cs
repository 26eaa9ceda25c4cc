/*
 * Mutable user preferences serialized with System.Text.Json and created through CreateDefault;
 * toggles start on or off as initialized here, and paths and URLs start empty.
 */
using System.Text.Json.Serialization;

namespace PhotoAny.Models;

public sealed class GeneralSettings
{
    /// <summary>
    /// ReferenceVisibilityMigrationVersion defaults to 0, below this value, when it was never
    /// stored.
    /// </summary>
    public const int CurrentReferenceVisibilityMigrationVersion = 1;

    public int ReferenceVisibilityMigrationVersion { get; set; }

    /// <summary>
    /// Not serialized in either direction, so it holds only what code sets after loading and is
    /// false in a freshly read object.
    /// </summary>
    [JsonIgnore]
    public bool ReferenceImagesVisibleWasPresent { get; set; }

    public bool ReferenceImagesVisible { get; set; } = true;

    public bool EnableLayoutSnap { get; set; } = true;

    public AppThemeMode ThemeMode { get; set; } = AppThemeMode.System;

    public bool AllowClipboardNetworkImages { get; set; } = true;

    public double MainPanelWidth { get; set; }

    public double MainPanelHeight { get; set; }

    public static GeneralSettings CreateDefault() => new();

    public bool FirstRunGuideDismissed { get; set; }

    public bool WorkspaceTutorialDismissed { get; set; }

    public bool OnboardingAdjustReferenceCompleted { get; set; }

    public bool OnboardingTraceAssistCompleted { get; set; }

    public bool OnboardingHideWorkspaceCompleted { get; set; }

    public bool ClipboardNetworkImagePermissionAsked { get; set; }

    public bool EnableAnonymousUsageStatistics { get; set; }

    public bool ShowFloatingDock { get; set; } = true;

    public bool ShowShortcutDock { get; set; }

    /// <summary>
    /// Omitted from output while it holds the enum's default value, so only a non-default behavior
    /// is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public MainPanelCloseBehavior MainPanelCloseBehavior { get; set; }

    public bool MainPanelDockTipShown { get; set; }

    public string LastWebImageImportUrl { get; set; } = string.Empty;

    public string MaterialLibraryRootPath { get; set; } = string.Empty;
}
