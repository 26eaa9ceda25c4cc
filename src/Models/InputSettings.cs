/*
 * Holds the user-editable hotkey settings as strings and converts key names between free-form
 * input, one canonical stored form and display text. A single name goes through
 * NormalizeBindingName, which maps known aliases and otherwise parses the WPF Key enum; a shortcut
 * is a '+'-joined list of such names handled token by token. Display formatting normalizes first
 * and only then swaps canonical names for readable or localized labels, so every accepted spelling
 * yields the same text. Both normalizers take a fallback, normalize it too, and return it when the
 * input is blank or nothing in it is recognized.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace PhotoAny.Models;

public sealed class InputSettings
{
    /// <summary>
    /// Every property starts at its initializer below, so this instance carries the built-in
    /// bindings.
    /// </summary>
    public static InputSettings CreateDefault()
    {
        return new InputSettings();
    }

    /// <summary>
    /// The single-key properties hold bare key names; the shortcut properties below hold the prefix
    /// and key joined with '+', in the format NormalizeShortcut produces.
    /// </summary>
    public string PrefixKey { get; set; } = "CapsLock";

    public string CreateFromClipboardKey { get; set; } = "V";

    public string CopyReferenceImageKey { get; set; } = "C";

    public string ToggleGlobalLockKey { get; set; } = "W";

    public string ToggleWorkspaceHiddenKey { get; set; } = "E";

    public string CaptureScreenshotKey { get; set; } = "F";

    public string SwitchToPreviousWorkspaceKey { get; set; } = "Left";

    public string SwitchToNextWorkspaceKey { get; set; } = "Right";

    public string CreateReferenceShortcut { get; set; } = "CapsLock+V";

    public string CaptureScreenshotShortcut { get; set; } = "CapsLock+F";

    public string WebImageImportShortcut { get; set; } = "CapsLock+G";

    public string ToggleTraceAssistShortcut { get; set; } = "CapsLock+W";

    public string ToggleWorkspaceHiddenShortcut { get; set; } = "CapsLock+E";

    public string PreviousWorkspaceShortcut { get; set; } = "CapsLock+Left";

    public string NextWorkspaceShortcut { get; set; } = "CapsLock+Right";

    public string ToggleShortcutDockShortcut { get; set; } = "CapsLock+H";

    public string OpacityIncreaseShortcut { get; set; } = "CapsLock+WheelUp";

    public string OpacityDecreaseShortcut { get; set; } = "CapsLock+WheelDown";

    /// <summary>
    /// Default amount per opacity step; this class neither range-checks nor clamps it.
    /// </summary>
    public double OpacityStep { get; set; } = 0.05d;

    public bool SuppressPrefixKeyInput { get; set; } = true;

    /// <summary>
    /// Checks the exact canonical spelling, ignoring case only, so aliases like "XButton1" must be
    /// normalized before this test.
    /// </summary>
    public static bool IsMouseSideButtonName(string? value)
    {
        return string.Equals(value, "Mouse4", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Mouse5", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Like IsMouseSideButtonName, this matches canonical names only; "ScrollUp" returns false
    /// until normalized.
    /// </summary>
    public static bool IsWheelName(string? value)
    {
        return string.Equals(value, "WheelUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "WheelDown", StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeShortcut(string? value, string fallback)
    {
        // The fallback is normalized even when value is used, so an invalid fallback costs nothing
        // unless it is returned, and then it comes back as empty.
        var normalizedFallback = NormalizeShortcutCore(fallback);
        if (string.IsNullOrWhiteSpace(value))
        {
            return normalizedFallback;
        }

        var normalized = NormalizeShortcutCore(value);
        // A value with no recognizable token, e.g. "foo+bar", yields the normalized fallback
        // rather than an empty string.
        return string.IsNullOrWhiteSpace(normalized) ? normalizedFallback : normalized;
    }

    public static string FormatShortcutDisplayName(string? value)
    {
        return FormatShortcutDisplayName(value, localize: null);
    }

    /// <summary>
    /// Example: "caps+v" normalizes to "CapsLock+V" and formats as "Caps Lock + V"; the separator
    /// gets spaces only in the display text.
    /// </summary>
    public static string FormatShortcutDisplayName(string? value, Func<string, string>? localize)
    {
        // An empty fallback means blank or wholly unknown input returns an empty string instead of
        // some default shortcut.
        var normalized = NormalizeShortcut(value, string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // The Where drops tokens whose label came back blank, e.g. when the localize callback
        // returns an empty string for a key.
        var parts = normalized.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => FormatBindingDisplayName(part, localize))
            .Where(part => !string.IsNullOrWhiteSpace(part));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Same contract as NormalizeShortcut but for one key name, so a "+" in value makes it fail the
    /// enum parse and return the fallback.
    /// </summary>
    public static string NormalizeBindingName(string? value, string fallback)
    {
        var normalizedFallback = NormalizeBindingNameCore(fallback);
        if (string.IsNullOrWhiteSpace(value))
        {
            return normalizedFallback;
        }

        var normalizedValue = NormalizeBindingNameCore(value);
        return string.IsNullOrWhiteSpace(normalizedValue) ? normalizedFallback : normalizedValue;
    }

    public static string FormatBindingDisplayName(string? value)
    {
        return FormatBindingDisplayName(value, localize: null);
    }

    /// <summary>
    /// The switch compares canonical names exactly, which is safe only because normalization has
    /// already fixed the casing; names with no case pass through unchanged, e.g. "F5" stays "F5".
    /// </summary>
    public static string FormatBindingDisplayName(string? value, Func<string, string>? localize)
    {
        var normalized = NormalizeBindingName(value, string.Empty);
        return normalized switch
        {
            "CapsLock" => "Caps Lock",
            "Mouse4" => LocalizedKeyName(localize, "InputKey.Mouse4", "Mouse 4"),
            "Mouse5" => LocalizedKeyName(localize, "InputKey.Mouse5", "Mouse 5"),
            "WheelUp" => LocalizedKeyName(localize, "InputKey.WheelUp", "滚轮上"),
            "WheelDown" => LocalizedKeyName(localize, "InputKey.WheelDown", "滚轮下"),
            "LeftCtrl" => LocalizedKeyName(localize, "InputKey.LeftCtrl", "Left Ctrl"),
            "RightCtrl" => LocalizedKeyName(localize, "InputKey.RightCtrl", "Right Ctrl"),
            "LeftAlt" => LocalizedKeyName(localize, "InputKey.LeftAlt", "Left Alt"),
            "RightAlt" => LocalizedKeyName(localize, "InputKey.RightAlt", "Right Alt"),
            "LeftShift" => LocalizedKeyName(localize, "InputKey.LeftShift", "Left Shift"),
            "RightShift" => LocalizedKeyName(localize, "InputKey.RightShift", "Right Shift"),
            "LWin" => LocalizedKeyName(localize, "InputKey.LeftWin", "Left Win"),
            "RWin" => LocalizedKeyName(localize, "InputKey.RightWin", "Right Win"),
            "Return" => "Enter",
            "Escape" => "Esc",
            "Left" => LocalizedKeyName(localize, "InputKey.LeftArrow", "左方向键"),
            "Right" => LocalizedKeyName(localize, "InputKey.RightArrow", "右方向键"),
            "Up" => LocalizedKeyName(localize, "InputKey.UpArrow", "上方向键"),
            "Down" => LocalizedKeyName(localize, "InputKey.DownArrow", "下方向键"),
            "D0" => "0",
            "D1" => "1",
            "D2" => "2",
            "D3" => "3",
            "D4" => "4",
            "D5" => "5",
            "D6" => "6",
            "D7" => "7",
            "D8" => "8",
            "D9" => "9",
            _ => normalized
        };
    }

    /// <summary>
    /// Only a null from localize selects the built-in label; an empty string returned by localize
    /// is kept as the label.
    /// </summary>
    private static string LocalizedKeyName(Func<string, string>? localize, string key, string fallback)
    {
        return localize?.Invoke(key) ?? fallback;
    }

    /// <summary>
    /// Splits on '+', trims, normalizes each token and drops unknown ones, so "Caps + ? + V"
    /// becomes "CapsLock+V".
    /// </summary>
    private static string NormalizeShortcutCore(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Distinct removes repeated tokens after normalization, so "Caps+CapsLock+V" keeps one
        // "CapsLock"; token order is kept, not sorted, so "V+CapsLock" stays as written.
        var normalizedTokens = value
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => NormalizeBindingNameCore(token))
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return normalizedTokens.Length == 0 ? string.Empty : string.Join("+", normalizedTokens);
    }

    /// <summary>
    /// Returns a canonical name, or an empty string when nothing is recognized; callers treat empty
    /// as a signal to use their fallback.
    /// </summary>
    private static string NormalizeBindingNameCore(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // Spaces, underscores and hyphens are removed only for the alias checks below; the final
        // enum parse uses the trimmed text, so a spaced name such as "Left Ctrl" that matches no
        // alias returns empty.
        var collapsed = trimmed.Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase);

        // "Capital" and "CapsLock" name the same Key value, so every alias is forced to one
        // spelling instead of relying on the enum's ToString.
        if (string.Equals(collapsed, "Capital", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "CapsLock", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "Caps", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "VKCAPITAL", StringComparison.OrdinalIgnoreCase))
        {
            return "CapsLock";
        }

        // XButton1 and XButton2 map to Mouse4 and Mouse5, the names InputBindingSpec and
        // IsMouseSideButtonName test for.
        if (string.Equals(collapsed, "XButton1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "MouseXButton1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "Mouse4", StringComparison.OrdinalIgnoreCase))
        {
            return "Mouse4";
        }

        if (string.Equals(collapsed, "XButton2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "MouseXButton2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "Mouse5", StringComparison.OrdinalIgnoreCase))
        {
            return "Mouse5";
        }

        // Wheel directions are not Key members, so they are handled only here; without these
        // checks they would be dropped as unknown.
        if (string.Equals(collapsed, "WheelUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "MouseWheelUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ScrollUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "滚轮上", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "上滚轮", StringComparison.OrdinalIgnoreCase))
        {
            return "WheelUp";
        }

        if (string.Equals(collapsed, "WheelDown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "MouseWheelDown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ScrollDown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "滚轮下", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "下滚轮", StringComparison.OrdinalIgnoreCase))
        {
            return "WheelDown";
        }

        // Arrow aliases map to the Key member names Left, Right, Up and Down, which the later enum
        // parse and display switch both use.
        if (string.Equals(collapsed, "LeftArrow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ArrowLeft", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "左方向键", StringComparison.OrdinalIgnoreCase))
        {
            return "Left";
        }

        if (string.Equals(collapsed, "RightArrow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ArrowRight", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "右方向键", StringComparison.OrdinalIgnoreCase))
        {
            return "Right";
        }

        if (string.Equals(collapsed, "UpArrow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ArrowUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "上方向键", StringComparison.OrdinalIgnoreCase))
        {
            return "Up";
        }

        if (string.Equals(collapsed, "DownArrow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "ArrowDown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "下方向键", StringComparison.OrdinalIgnoreCase))
        {
            return "Down";
        }

        // The parse ignores case, so "escape" becomes "Escape" and then displays as "Esc".
        if (!Enum.TryParse(trimmed, true, out Key key))
        {
            return string.Empty;
        }

        return NormalizeKeyEnumName(key);
    }

    /// <summary>
    /// Pins CapsLock to one spelling when it comes from the enum path too, because ToString on that
    /// shared value could otherwise return "Capital".
    /// </summary>
    private static string NormalizeKeyEnumName(Key key)
    {
        return key switch
        {
            Key.CapsLock => "CapsLock",
            _ => key.ToString()
        };
    }
}
