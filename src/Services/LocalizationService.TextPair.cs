/*
 * Private record holding required Zh and En texts plus optional Ja and Ko texts.
 */
using System.Windows;

namespace PhotoAny.Services;

public static partial class LocalizationService
{
    private sealed record TextPair(string Zh, string En, string? Ja = null, string? Ko = null);
}
