using System.IO;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// Downscaled previews for the cards, pickers and the PDF page list, kept in memory. An entry is
/// keyed on the full path, the requested width and the file's write time and length, because
/// reference assets are overwritten in place under the same name; a changed file therefore gets a
/// new entry and the old one ages out. The least recently used entries are dropped once the
/// decoded pixels pass the memory budget. Safe to call from any thread; results are frozen.
/// </summary>
public static class ThumbnailCacheService
{
    /// <summary>
    /// Counted as 4 bytes per decoded pixel.
    /// </summary>
    private const long MemoryBudgetBytes = 128L * 1024 * 1024;

    private static readonly object Sync = new();
    private static readonly Dictionary<ThumbnailKey, LinkedListNode<ThumbnailEntry>> Entries = new();
    private static readonly LinkedList<ThumbnailEntry> RecentlyUsed = new();
    private static long _cachedBytes;

    /// <summary>
    /// Returns null for a missing file, a rejected or undecodable image, or a width below 1. An
    /// image narrower than the requested width keeps its own size.
    /// </summary>
    public static BitmapSource? TryLoadThumbnail(string path, int decodePixelWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || decodePixelWidth < 1)
        {
            return null;
        }

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            var key = new ThumbnailKey(info.FullName.ToUpperInvariant(), decodePixelWidth, info.LastWriteTimeUtc.Ticks, info.Length);
            lock (Sync)
            {
                if (Entries.TryGetValue(key, out var node))
                {
                    RecentlyUsed.Remove(node);
                    RecentlyUsed.AddFirst(node);
                    return node.Value.Image;
                }
            }

            // Decoding runs outside the lock, so one slow file does not hold up other threads. Two
            // threads asking for the same thumbnail at once may both decode it; the later one
            // keeps its own result.
            if (!ImageSafetyPolicy.TryInspectFile(info.FullName, out var inspectReason))
            {
                AppLogService.Info($"Thumbnail skipped by image safety policy. File={info.Name}; Reason={inspectReason}");
                return null;
            }

            BitmapSource? image;
            using (var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (!ImageSafetyPolicy.TryDecodeStream(stream, decodePixelWidth, out image, out var message) || image is null)
                {
                    AppLogService.Info($"Thumbnail could not be loaded. File={info.Name}; Reason={message}");
                    return null;
                }
            }

            Add(key, image);
            return image;
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取缩略图失败。File=" + Path.GetFileName(path), ex);
            return null;
        }
    }

    private static void Add(ThumbnailKey key, BitmapSource image)
    {
        var bytes = (long)image.PixelWidth * image.PixelHeight * 4;
        lock (Sync)
        {
            if (Entries.TryGetValue(key, out var existing))
            {
                RecentlyUsed.Remove(existing);
                Entries.Remove(key);
                _cachedBytes -= existing.Value.Bytes;
            }

            var node = RecentlyUsed.AddFirst(new ThumbnailEntry(key, image, bytes));
            Entries[key] = node;
            _cachedBytes += bytes;

            // The newest entry always stays, even when it alone is over the budget.
            while (_cachedBytes > MemoryBudgetBytes && RecentlyUsed.Last is { } oldest && oldest != node)
            {
                RecentlyUsed.RemoveLast();
                Entries.Remove(oldest.Value.Key);
                _cachedBytes -= oldest.Value.Bytes;
            }
        }
    }

    private readonly record struct ThumbnailKey(string NormalizedPath, int DecodePixelWidth, long LastWriteTicks, long Length);

    private sealed record ThumbnailEntry(ThumbnailKey Key, BitmapSource Image, long Bytes);
}
