using System.IO;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// Image files the program accepts, and loading them. Loads run on worker threads (callers wrap
/// them in Task.Run), so the result is always frozen.
/// </summary>
public static class ImageFileService
{
    /// <summary>
    /// The same list as ClipboardImageService and MaterialLibraryStore use.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    /// <summary>
    /// True for an existing file with a supported extension, compared ignoring case. Folders are
    /// never files, even when their name ends in an image extension.
    /// </summary>
    public static bool IsSupportedImageFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var extension = Path.GetExtension(path);
            return SupportedImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)
                && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Loads the whole image (the first frame of a GIF) and closes the file, so the file is never
    /// held open. Returns null for a missing file, for data the safety policy rejects and for any
    /// decode failure; only the file name is logged.
    /// </summary>
    public static BitmapSource? TryLoadBitmapSourceFromFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            if (!ImageSafetyPolicy.TryInspectFile(path, out var inspectReason))
            {
                AppLogService.Info($"Image file rejected by image safety policy. File={Path.GetFileName(path)}; Reason={inspectReason}");
                return null;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!ImageSafetyPolicy.TryDecodeStream(stream, null, out var image, out var message))
            {
                AppLogService.Info($"Image file could not be loaded. File={Path.GetFileName(path)}; Reason={message}");
                return null;
            }

            return image;
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取图片文件失败。File=" + Path.GetFileName(path), ex);
            return null;
        }
    }
}
