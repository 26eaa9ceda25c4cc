/*
 * Validates input bindings before they are saved: a single prefix key gets a graded verdict, and
 * the action shortcuts are checked as a whole for empty, unparsable, wrongly wheel-bound or
 * duplicated entries. ValidateActionBindingPreview applies one proposed shortcut to a copy of the
 * settings and runs the same whole-set check. A pending edit is thus judged against every other
 * current binding without touching the caller's object. BuildActionBindingList pairs each action
 * key with its settings property, display name and wheel requirement, and the preview switch uses
 * those same keys. Results are immutable objects created only through their static factories.
 */
namespace PhotoAny.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using PhotoAny.Models;

public static class KeyBindingConflictService
{
    /// <summary>
    /// One action as the validator sees it: Key matches the preview switch cases, DisplayName is
    /// already localized for messages, Shortcut is the stored text, and RequiresWheel says whether
    /// the trigger must be a mouse wheel or must not be one.
    /// </summary>
    private sealed record ActionBindingItem(
        string Key,
        string DisplayName,
        string Shortcut,
        bool RequiresWheel);

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a Windows key is blocked before any
    /// other rule applies. Only the empty and Windows-key cases return IsAllowed false.
    /// </summary>
    public static PrefixBindingValidation ValidatePrefixKey(string bindingName)
    {
        var normalized = InputSettings.NormalizeBindingName(bindingName, string.Empty);
        // The display name is computed before the empty check, but only the warning and allowed
        // messages use it.
        var displayName = InputSettings.FormatBindingDisplayName(normalized);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return PrefixBindingValidation.Blocked("按键不能为空。");
        }

        if (IsWindowsKey(normalized))
        {
            return PrefixBindingValidation.Blocked("这个按键属于系统保留键，请换一个。");
        }

        // Caps Lock gets the Recommended severity, which still reports IsAllowed true.
        if (string.Equals(normalized, "CapsLock", StringComparison.OrdinalIgnoreCase))
        {
            return PrefixBindingValidation.Recommended("Caps Lock 可以使用，PhotoAny 会避免它切换大小写状态。");
        }

        // Extra mouse buttons are allowed but flagged as a warning; the comparison ignores case,
        // so "mouse4" also matches.
        if (string.Equals(normalized, "Mouse4", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Mouse5", StringComparison.OrdinalIgnoreCase))
        {
            return PrefixBindingValidation.Warning($"{displayName} 可以使用，但可能影响浏览器前进 / 后退。");
        }

        return PrefixBindingValidation.Allowed($"{displayName} 可以使用。");
    }

    /// <summary>
    /// Validation happens in two passes: per-action checks in list order, returning on the first
    /// failing action, then a duplicate scan across all actions. Because the first pass blocks
    /// every empty shortcut, the duplicate pass only groups non-empty shortcuts.
    /// </summary>
    public static ShortcutBindingValidation ValidateActionBindings(InputSettings settings, AppLanguage language)
    {
        // Message keys are localized with the language passed in.
        string T(string key) => LocalizationService.Get(key, language);

        IReadOnlyList<ActionBindingItem> actions = BuildActionBindingList(settings, T);
        foreach (ActionBindingItem action in actions)
        {
            string shortcut = InputSettings.NormalizeShortcut(action.Shortcut, string.Empty);
            if (string.IsNullOrWhiteSpace(shortcut))
            {
                return ShortcutBindingValidation.Blocked(string.Format(T("Shortcuts.ValidationEmptyFormat"), action.DisplayName));
            }

            // The normalized text is parsed so that its trigger type can be inspected; text that
            // parses without a usable trigger is blocked as invalid.
            var parsed = InputShortcutSpec.Parse(shortcut, string.Empty);
            if (!parsed.HasUsableTrigger())
            {
                return ShortcutBindingValidation.Blocked(string.Format(T("Shortcuts.ValidationInvalidFormat"), action.DisplayName));
            }

            // The wheel rule works both ways: OpacityIncrease bound to a key combination is
            // blocked here, and Create bound to a wheel trigger is blocked by the next check.
            if (action.RequiresWheel && !parsed.IsWheelTrigger)
            {
                return ShortcutBindingValidation.Blocked(string.Format(T("Shortcuts.ValidationWheelRequiredFormat"), action.DisplayName));
            }

            if (!action.RequiresWheel && parsed.IsWheelTrigger)
            {
                return ShortcutBindingValidation.Blocked(string.Format(T("Shortcuts.ValidationWheelNotAllowedFormat"), action.DisplayName));
            }
        }

        // Grouping compares normalized shortcuts case-insensitively, so "ctrl+q" and "Ctrl+Q"
        // collide. Groups come out in order of first appearance and only the first duplicate group
        // is reported. For example, if Create and Screenshot share one shortcut and two later
        // actions share another, the message names only Create and Screenshot.
        var duplicateGroup = actions
            .GroupBy(action => InputSettings.NormalizeShortcut(action.Shortcut, string.Empty), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicateGroup is not null)
        {
            string actionNames = string.Join(T("Shortcuts.ValidationNameSeparator"), duplicateGroup.Select(item => item.DisplayName));
            string shortcut = InputSettings.FormatShortcutDisplayName(duplicateGroup.Key, T);
            return ShortcutBindingValidation.Blocked(string.Format(T("Shortcuts.ValidationDuplicateFormat"), actionNames, shortcut));
        }

        return ShortcutBindingValidation.Allowed(T("Shortcuts.ValidationAllowed"));
    }

    /// <summary>
    /// The proposed value replaces one action's shortcut on a copy, and the full set is then
    /// revalidated, so the result also catches conflicts with all the other actions.
    /// </summary>
    public static ShortcutBindingValidation ValidateActionBindingPreview(
        InputSettings? currentSettings,
        string actionKey,
        string? nextShortcut,
        AppLanguage language)
    {
        InputSettings settings = CloneSettings(currentSettings);
        string normalizedShortcut = InputSettings.NormalizeShortcut(nextShortcut, string.Empty);

        // Keys match those in BuildActionBindingList. An unrecognized key changes nothing, so the
        // current settings are validated as they are.
        switch (actionKey)
        {
            case "Create":
                settings.CreateReferenceShortcut = normalizedShortcut;
                break;
            case "Lock":
                settings.ToggleTraceAssistShortcut = normalizedShortcut;
                break;
            case "HideWorkspace":
                settings.ToggleWorkspaceHiddenShortcut = normalizedShortcut;
                break;
            case "Screenshot":
                settings.CaptureScreenshotShortcut = normalizedShortcut;
                break;
            case "WebImageImport":
                settings.WebImageImportShortcut = normalizedShortcut;
                break;
            case "PreviousWorkspace":
                settings.PreviousWorkspaceShortcut = normalizedShortcut;
                break;
            case "NextWorkspace":
                settings.NextWorkspaceShortcut = normalizedShortcut;
                break;
            case "ToggleShortcutDock":
                settings.ToggleShortcutDockShortcut = normalizedShortcut;
                break;
            case "OpacityIncrease":
                settings.OpacityIncreaseShortcut = normalizedShortcut;
                break;
            case "OpacityDecrease":
                settings.OpacityDecreaseShortcut = normalizedShortcut;
                break;
        }

        return ValidateActionBindings(settings, language);
    }

    /// <summary>
    /// Copies each listed property into a new InputSettings, so the preview assignment leaves the
    /// caller's instance unchanged. Any property not listed here keeps its default value in the
    /// copy.
    /// </summary>
    private static InputSettings CloneSettings(InputSettings? settings)
    {
        InputSettings source = settings!;
        return new InputSettings
        {
            PrefixKey = source.PrefixKey,
            CreateFromClipboardKey = source.CreateFromClipboardKey,
            CopyReferenceImageKey = source.CopyReferenceImageKey,
            ToggleGlobalLockKey = source.ToggleGlobalLockKey,
            ToggleWorkspaceHiddenKey = source.ToggleWorkspaceHiddenKey,
            CaptureScreenshotKey = source.CaptureScreenshotKey,
            SwitchToPreviousWorkspaceKey = source.SwitchToPreviousWorkspaceKey,
            SwitchToNextWorkspaceKey = source.SwitchToNextWorkspaceKey,
            CreateReferenceShortcut = source.CreateReferenceShortcut,
            CaptureScreenshotShortcut = source.CaptureScreenshotShortcut,
            WebImageImportShortcut = source.WebImageImportShortcut,
            ToggleTraceAssistShortcut = source.ToggleTraceAssistShortcut,
            ToggleWorkspaceHiddenShortcut = source.ToggleWorkspaceHiddenShortcut,
            PreviousWorkspaceShortcut = source.PreviousWorkspaceShortcut,
            NextWorkspaceShortcut = source.NextWorkspaceShortcut,
            ToggleShortcutDockShortcut = source.ToggleShortcutDockShortcut,
            OpacityIncreaseShortcut = source.OpacityIncreaseShortcut,
            OpacityDecreaseShortcut = source.OpacityDecreaseShortcut,
            OpacityStep = source.OpacityStep,
            SuppressPrefixKeyInput = source.SuppressPrefixKeyInput
        };
    }

    /// <summary>
    /// This is the fixed list of the ten validated actions, in the order their errors are reported.
    /// Only the two opacity actions require a wheel trigger.
    /// </summary>
    private static IReadOnlyList<ActionBindingItem> BuildActionBindingList(
        InputSettings settings,
        Func<string, string> localize)
    {
        return
        [
            new ActionBindingItem("Create", localize("Shortcuts.CreateReference"), settings.CreateReferenceShortcut, false),
            new ActionBindingItem("Screenshot", localize("Shortcuts.Screenshot"), settings.CaptureScreenshotShortcut, false),
            new ActionBindingItem("WebImageImport", localize("Workspace.WebImageImport"), settings.WebImageImportShortcut, false),
            new ActionBindingItem("Lock", localize("Shortcuts.TraceMode"), settings.ToggleTraceAssistShortcut, false),
            new ActionBindingItem("HideWorkspace", localize("Shortcuts.ToggleWorkspace"), settings.ToggleWorkspaceHiddenShortcut, false),
            new ActionBindingItem("PreviousWorkspace", localize("Shortcuts.PreviousWorkspace"), settings.PreviousWorkspaceShortcut, false),
            new ActionBindingItem("NextWorkspace", localize("Shortcuts.NextWorkspace"), settings.NextWorkspaceShortcut, false),
            new ActionBindingItem("ToggleShortcutDock", localize("Shortcuts.ToggleShortcutDock"), settings.ToggleShortcutDockShortcut, false),
            new ActionBindingItem("OpacityIncrease", localize("Shortcuts.OpacityIncrease"), settings.OpacityIncreaseShortcut, true),
            new ActionBindingItem("OpacityDecrease", localize("Shortcuts.OpacityDecrease"), settings.OpacityDecreaseShortcut, true)
        ];
    }

    /// <summary>
    /// Matches the short and long spellings of the left and right Windows keys, ignoring case.
    /// </summary>
    private static bool IsWindowsKey(string key)
    {
        return string.Equals(key, "LWin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "RWin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "LeftWindows", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "RightWindows", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Verdict for a prefix key. Only Blocked sets IsAllowed false; Warning, Recommended and Allowed
/// all permit the key and differ only in Severity.
/// </summary>
public sealed class PrefixBindingValidation
{
    public bool IsAllowed { get; }

    public PrefixBindingSeverity Severity { get; }

    public string Message { get; }

    private PrefixBindingValidation(bool isAllowed, PrefixBindingSeverity severity, string message)
    {
        IsAllowed = isAllowed;
        Severity = severity;
        Message = message;
    }

    public static PrefixBindingValidation Blocked(string message)
    {
        return new PrefixBindingValidation(false, PrefixBindingSeverity.Blocked, message);
    }

    public static PrefixBindingValidation Warning(string message)
    {
        return new PrefixBindingValidation(true, PrefixBindingSeverity.Warning, message);
    }

    public static PrefixBindingValidation Recommended(string message)
    {
        return new PrefixBindingValidation(true, PrefixBindingSeverity.Recommended, message);
    }

    public static PrefixBindingValidation Allowed(string message)
    {
        return new PrefixBindingValidation(true, PrefixBindingSeverity.Allowed, message);
    }
}

/// <summary>
/// Pass-or-fail verdict for the whole shortcut set with a localized message, and no severity
/// levels.
/// </summary>
public sealed class ShortcutBindingValidation
{
    public bool IsAllowed { get; }

    public string Message { get; }

    private ShortcutBindingValidation(bool isAllowed, string message)
    {
        IsAllowed = isAllowed;
        Message = message;
    }

    public static ShortcutBindingValidation Blocked(string message)
    {
        return new ShortcutBindingValidation(false, message);
    }

    public static ShortcutBindingValidation Allowed(string message)
    {
        return new ShortcutBindingValidation(true, message);
    }
}
