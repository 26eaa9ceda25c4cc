/*
 * Turns a stored binding name into a device kind, a Windows virtual-key code and a display label,
 * then answers whether a pressed key or mouse side button matches it. Parse delegates all name
 * cleanup to InputSettings, so any alias that class accepts is accepted here too.
 */
using System;
using System.Windows.Input;

namespace PhotoAny.Models;

public readonly struct InputBindingSpec
{
    public InputBindingDevice Device { get; }

    public int VirtualKey { get; }

    public string DisplayName { get; }

    public bool IsKeyboard => Device == InputBindingDevice.Keyboard;

    private InputBindingSpec(InputBindingDevice device, int virtualKey, string displayName)
    {
        Device = device;
        VirtualKey = virtualKey;
        DisplayName = displayName;
    }

    /// <summary>
    /// Mouse side buttons are recognized before the Key enum is tried and keep virtual key 0, so
    /// MatchesKeyboardVirtualKey never matches them. For example, "xbutton1" normalizes to "Mouse4"
    /// and becomes the Mouse4 device.
    /// </summary>
    public static InputBindingSpec Parse(string? value, Key fallback)
    {
        var normalized = InputSettings.NormalizeBindingName(value, fallback.ToString());
        if (string.Equals(normalized, "Mouse4", StringComparison.OrdinalIgnoreCase))
        {
            return new InputBindingSpec(InputBindingDevice.Mouse4, 0, "Mouse4");
        }

        if (string.Equals(normalized, "Mouse5", StringComparison.OrdinalIgnoreCase))
        {
            return new InputBindingSpec(InputBindingDevice.Mouse5, 0, "Mouse5");
        }

        // Names that are not Key members, such as "WheelUp", fall back to the fallback key, so a
        // wheel binding here silently becomes a keyboard binding.
        if (!Enum.TryParse(normalized, true, out Key key))
        {
            key = fallback;
        }

        // The parsed key's ToString may return either of two names that share one value, such as
        // Capital and CapsLock; normalizing again gives one spelling, so the label reads "Caps
        // Lock" either way.
        var normalizedKeyName = InputSettings.NormalizeBindingName(key.ToString(), fallback.ToString());
        return new InputBindingSpec(
            InputBindingDevice.Keyboard,
            KeyInterop.VirtualKeyFromKey(key),
            InputSettings.FormatBindingDisplayName(normalizedKeyName));
    }

    public bool MatchesKeyboardVirtualKey(int virtualKey)
    {
        return Device == InputBindingDevice.Keyboard && VirtualKey == virtualKey;
    }

    public bool MatchesMouseSideButton(int mouseButton)
    {
        // Side buttons are identified by the numbers 4 and 5; any other button number never
        // matches.
        return (Device == InputBindingDevice.Mouse4 && mouseButton == 4)
            || (Device == InputBindingDevice.Mouse5 && mouseButton == 5);
    }
}
