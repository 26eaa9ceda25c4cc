/*
 * Value-type outcome record. Failed sets Success to false and all flags to false, and carries a
 * diagnostic and an optional native error.
 */
namespace PhotoAny.Models;

public readonly record struct WindowApplyResult(
    bool Success,
    int NativeError = 0,
    bool IsVisible = false,
    bool IsOnVirtualDesktop = false,
    bool OffscreenRecovered = false,
    string Diagnostic = "")
{
    public static WindowApplyResult Failed(string diagnostic, int nativeError = 0) =>
        new(false, nativeError, Diagnostic: diagnostic);
}
