/*
 * Turns a shortcut string into a matcher for keyboard, mouse-button and wheel input. Parse
 * normalizes the text, splits it on '+', treats the last token as the trigger and every earlier
 * token as an input that must already be held, and resolves keys to Win32 virtual-key codes
 * through WPF's KeyInterop. The resulting immutable spec is queried once per input event: the
 * Matches methods compare the event against the trigger and check that every held input is in the
 * caller's pressed sets, while the Uses methods report which keys and buttons the shortcut
 * involves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace PhotoAny.Models;

public sealed class InputShortcutSpec
{
    /// <summary>
    /// Virtual keys of the tokens before the trigger; each must be in the caller's pressed set for
    /// any Matches method to succeed.
    /// </summary>
    private readonly HashSet<int> _requiredKeyboardVirtualKeys;
    private readonly HashSet<int> _requiredMouseButtons;
    /// <summary>
    /// Required keys plus the trigger key, used by UsesKeyboardVirtualKey and UsesCapsLock; a wheel
    /// or mouse trigger adds nothing here.
    /// </summary>
    private readonly HashSet<int> _allKeyboardVirtualKeys;
    /// <summary>
    /// Required buttons plus a Mouse4 or Mouse5 trigger; wheel triggers are never added, so
    /// UsesMouseButton does not report them.
    /// </summary>
    private readonly HashSet<int> _allMouseButtons;
    /// <summary>
    /// Resolved once per process so UsesCapsLock compares virtual-key codes rather than WPF Key
    /// values.
    /// </summary>
    private static readonly int CapsLockVirtualKey = KeyInterop.VirtualKeyFromKey(Key.CapsLock);

    /// <summary>
    /// Private, so instances come only from Parse, which sets the trigger fields to agree with
    /// TriggerKind.
    /// </summary>
    private InputShortcutSpec(
        string normalizedShortcut,
        InputShortcutTriggerKind triggerKind,
        int triggerKeyboardVirtualKey,
        int triggerMouseButton,
        int triggerWheelDirection,
        HashSet<int> requiredKeyboardVirtualKeys,
        HashSet<int> requiredMouseButtons,
        HashSet<int> allKeyboardVirtualKeys,
        HashSet<int> allMouseButtons)
    {
        NormalizedShortcut = normalizedShortcut;
        TriggerKind = triggerKind;
        TriggerKeyboardVirtualKey = triggerKeyboardVirtualKey;
        TriggerMouseButton = triggerMouseButton;
        TriggerWheelDirection = triggerWheelDirection;
        _requiredKeyboardVirtualKeys = requiredKeyboardVirtualKeys;
        _requiredMouseButtons = requiredMouseButtons;
        _allKeyboardVirtualKeys = allKeyboardVirtualKeys;
        _allMouseButtons = allMouseButtons;
    }

    public string NormalizedShortcut { get; }

    public InputShortcutTriggerKind TriggerKind { get; }

    public int TriggerKeyboardVirtualKey { get; }

    public int TriggerMouseButton { get; }

    public int TriggerWheelDirection { get; }

    public bool IsWheelTrigger => TriggerKind is InputShortcutTriggerKind.WheelUp or InputShortcutTriggerKind.WheelDown;

    public bool UsesCapsLock => _allKeyboardVirtualKeys.Contains(CapsLockVirtualKey);

    public static InputShortcutSpec Parse(string? value, string fallback)
    {
        var normalized = InputSettings.NormalizeShortcut(value, fallback);
        var parts = normalized.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Text made only of separators yields no tokens, so the fallback is normalized on its own;
        // NormalizedShortcut still keeps the first normalized text, and if the fallback is also
        // empty the trigger token becomes an empty string.
        if (parts.Length == 0)
        {
            parts = InputSettings.NormalizeShortcut(fallback, string.Empty)
                .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // For example, if normalization yields "Mouse5+WheelUp", Mouse5 becomes a required button
        // and WheelUp the trigger with direction 1.
        var triggerToken = parts.Length == 0 ? string.Empty : parts[^1];
        var requiredKeyboard = new HashSet<int>();
        var requiredMouse = new HashSet<int>();
        var allKeyboard = new HashSet<int>();
        var allMouse = new HashSet<int>();

        // A repeated token, or one equal to the trigger, collapses in the hash sets instead of
        // being counted twice.
        for (var index = 0; index < parts.Length - 1; index++)
        {
            AddRequiredToken(parts[index], requiredKeyboard, requiredMouse, allKeyboard, allMouse);
        }

        // These defaults describe a keyboard trigger with no key; they stay unchanged when the
        // trigger token cannot be parsed, which leaves HasUsableTrigger false.
        var triggerKind = InputShortcutTriggerKind.Keyboard;
        var triggerVirtualKey = 0;
        var triggerMouseButton = 0;
        var triggerWheelDirection = 0;

        if (string.Equals(triggerToken, "Mouse4", StringComparison.OrdinalIgnoreCase))
        {
            triggerKind = InputShortcutTriggerKind.Mouse4;
            triggerMouseButton = 4;
            allMouse.Add(4);
        }
        else if (string.Equals(triggerToken, "Mouse5", StringComparison.OrdinalIgnoreCase))
        {
            triggerKind = InputShortcutTriggerKind.Mouse5;
            triggerMouseButton = 5;
            allMouse.Add(5);
        }
        else if (string.Equals(triggerToken, "WheelUp", StringComparison.OrdinalIgnoreCase))
        {
            triggerKind = InputShortcutTriggerKind.WheelUp;
            // Directions are +1 for up and -1 for down; MatchesWheelTrigger compares the caller's
            // value against exactly these numbers.
            triggerWheelDirection = 1;
        }
        else if (string.Equals(triggerToken, "WheelDown", StringComparison.OrdinalIgnoreCase))
        {
            triggerKind = InputShortcutTriggerKind.WheelDown;
            triggerWheelDirection = -1;
        }
        else
        {
            var key = ParseKey(triggerToken, Key.None);
            // An unknown token, or a key with no virtual-key mapping, leaves the trigger key at 0,
            // so the spec has no usable trigger.
            triggerVirtualKey = key == Key.None ? 0 : KeyInterop.VirtualKeyFromKey(key);
            if (triggerVirtualKey != 0)
            {
                allKeyboard.Add(triggerVirtualKey);
            }
        }

        return new InputShortcutSpec(
            normalized,
            triggerKind,
            triggerVirtualKey,
            triggerMouseButton,
            triggerWheelDirection,
            requiredKeyboard,
            requiredMouse,
            allKeyboard,
            allMouse);
    }

    /// <summary>
    /// Pressed keys or buttons beyond the required ones do not block a match; only the trigger and
    /// a superset check count.
    /// </summary>
    public bool MatchesKeyboardTrigger(int virtualKey, IReadOnlySet<int> pressedKeyboardVirtualKeys, IReadOnlySet<int> pressedMouseButtons)
        => TriggerKind == InputShortcutTriggerKind.Keyboard
         && TriggerKeyboardVirtualKey == virtualKey
         && AreRequiredInputsDown(pressedKeyboardVirtualKeys, pressedMouseButtons);

    public bool MatchesMouseTrigger(int mouseButton, IReadOnlySet<int> pressedKeyboardVirtualKeys, IReadOnlySet<int> pressedMouseButtons)
        => ((TriggerKind == InputShortcutTriggerKind.Mouse4 && mouseButton == 4)
         || (TriggerKind == InputShortcutTriggerKind.Mouse5 && mouseButton == 5))
         && AreRequiredInputsDown(pressedKeyboardVirtualKeys, pressedMouseButtons);

    /// <summary>
    /// IsWheelTrigger stops keyboard and mouse specs, whose direction is 0, from matching a caller
    /// that passes 0.
    /// </summary>
    public bool MatchesWheelTrigger(int wheelDirection, IReadOnlySet<int> pressedKeyboardVirtualKeys, IReadOnlySet<int> pressedMouseButtons)
        => TriggerWheelDirection == wheelDirection
         && IsWheelTrigger
         && AreRequiredInputsDown(pressedKeyboardVirtualKeys, pressedMouseButtons);

    public bool UsesKeyboardVirtualKey(int virtualKey) => _allKeyboardVirtualKeys.Contains(virtualKey);

    public bool UsesMouseButton(int mouseButton) => _allMouseButtons.Contains(mouseButton);

    /// <summary>
    /// Enum values not listed here fall through to false.
    /// </summary>
    public bool HasUsableTrigger()
        => TriggerKind switch
        {
            InputShortcutTriggerKind.Keyboard => TriggerKeyboardVirtualKey != 0,
            InputShortcutTriggerKind.Mouse4 => TriggerMouseButton == 4,
            InputShortcutTriggerKind.Mouse5 => TriggerMouseButton == 5,
            InputShortcutTriggerKind.WheelUp => true,
            InputShortcutTriggerKind.WheelDown => true,
            _ => false,
        };

    /// <summary>
    /// Empty required sets make All return true, so a trigger-only shortcut matches whenever its
    /// trigger fires.
    /// </summary>
    private bool AreRequiredInputsDown(IReadOnlySet<int> pressedKeyboardVirtualKeys, IReadOnlySet<int> pressedMouseButtons)
        => _requiredKeyboardVirtualKeys.All(pressedKeyboardVirtualKeys.Contains)
         && _requiredMouseButtons.All(pressedMouseButtons.Contains);

    private static void AddRequiredToken(
        string token,
        HashSet<int> requiredKeyboard,
        HashSet<int> requiredMouse,
        HashSet<int> allKeyboard,
        HashSet<int> allMouse)
    {
        // Mouse4 and Mouse5 are compared case-insensitively, so "mouse4" also counts as a held
        // button.
        if (string.Equals(token, "Mouse4", StringComparison.OrdinalIgnoreCase))
        {
            requiredMouse.Add(4);
            allMouse.Add(4);
            return;
        }

        if (string.Equals(token, "Mouse5", StringComparison.OrdinalIgnoreCase))
        {
            requiredMouse.Add(5);
            allMouse.Add(5);
            return;
        }

        // A wheel cannot be held down, so a wheel name in a modifier position is dropped.
        if (InputSettings.IsWheelName(token))
        {
            return;
        }

        var key = ParseKey(token, Key.None);
        // Unrecognized tokens are skipped rather than failing the parse, so the shortcut then
        // matches with fewer requirements.
        if (key == Key.None)
        {
            return;
        }

        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
        {
            return;
        }

        requiredKeyboard.Add(virtualKey);
        allKeyboard.Add(virtualKey);
    }

    private static Key ParseKey(string token, Key fallback)
    {
        // Any parse failure returns the caller's fallback, which Parse always passes as Key.None.
        if (!Enum.TryParse(InputSettings.NormalizeBindingName(token, fallback.ToString()), ignoreCase: true, out Key key))
        {
            return fallback;
        }

        return key;
    }
}
