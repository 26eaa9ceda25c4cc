/*
 * Persists the main window's position and size in pixels as indented JSON in the config folder,
 * writing through AtomicFileService. Load tries the main file, then a ".bak" file beside it, and
 * otherwise returns a default state. Loading and saving both run the state through Normalize,
 * which zeroes every field when the version or size is out of range.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PhotoAny.Services;

internal sealed class MainWindowBoundsState
{
    internal const int CurrentVersion = 1;

    public int Version { get; set; }
    public int LeftPixels { get; set; }
    public int TopPixels { get; set; }
    public int WidthPixels { get; set; }
    public int HeightPixels { get; set; }
}

internal static class MainWindowBoundsStore
{
    private const string FileName = "main_window_bounds.json";

    private static string FilePath => Path.Combine(ApplicationDataPaths.Config, FileName);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    internal static MainWindowBoundsState Load()
    {
        // A missing, unreadable or rejected main file falls through to the backup; the final
        // default has Version 0 and zero size.
        return TryLoad(FilePath) ?? TryLoad(FilePath + ".bak") ?? new MainWindowBoundsState();
    }

    internal static void Save(MainWindowBoundsState state)
    {
        // Normalizes the caller's object in place, so invalid input is saved as an all-zero record
        // that TryLoad later rejects.
        Normalize(state);
        AtomicFileService.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private static MainWindowBoundsState? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<MainWindowBoundsState>(File.ReadAllText(path), JsonOptions);
            if (state is null) return null;
            Normalize(state);
            // A state zeroed by Normalize has Version 0, so it fails here and lets Load try the
            // next source.
            return state.Version == MainWindowBoundsState.CurrentVersion ? state : null;
        }
        catch (Exception ex)
        {
            AppLogService.Error($"Main window bounds read failed. File={Path.GetFileName(path)}", ex);
            return null;
        }
    }

    private static void Normalize(MainWindowBoundsState state)
    {
        // Width and height must each be between 1 and 100000, so a width of 0 or 120000 resets the
        // whole state; Left and Top are not checked, so negative values are kept.
        if (state.Version != MainWindowBoundsState.CurrentVersion ||
            state.WidthPixels <= 0 ||
            state.HeightPixels <= 0 ||
            state.WidthPixels > 100000 ||
            state.HeightPixels > 100000)
        {
            state.Version = 0;
            state.LeftPixels = 0;
            state.TopPixels = 0;
            state.WidthPixels = 0;
            state.HeightPixels = 0;
        }
    }
}
