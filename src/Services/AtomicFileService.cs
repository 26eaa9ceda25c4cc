using System.IO;
using System.Text;

namespace PhotoAny.Services;

/// <summary>
/// Writes a text file so that readers see either the old content or the complete new content,
/// never a partial file: the text goes to a temporary file in the same folder, which then replaces
/// the target. Failures are thrown to the caller; the stores decide whether to log or recover.
/// </summary>
public static class AtomicFileService
{
    private static readonly Encoding TextEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// When the target exists, File.Replace moves its old content to backupPath (path + ".bak"
    /// when none is given, which MainWindowBoundsStore reads back). A new target is simply moved
    /// into place, and no backup is made.
    /// </summary>
    public static void WriteAllText(string path, string contents, string? backupPath = null)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The target file has no parent directory.");
        Directory.CreateDirectory(directory);
        var backup = Path.GetFullPath(string.IsNullOrWhiteSpace(backupPath) ? fullPath + ".bak" : backupPath);

        // The temporary file sits beside the target, so the final replace or move stays on one
        // volume. The unique name keeps two writers of the same file from sharing a temp file.
        var temporaryPath = Path.Combine(directory, $"{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = TextEncoding.GetBytes(contents);
                stream.Write(bytes, 0, bytes.Length);
                // Flushed through to the disk before the rename, so a power loss after the
                // replace cannot leave the target empty.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(fullPath))
            {
                File.Replace(temporaryPath, fullPath, backup, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, fullPath, overwrite: true);
            }
        }
        finally
        {
            // After a successful replace or move the temporary file is gone; it is still present
            // only when the write failed.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    private static void TryDeleteTemporaryFile(string temporaryPath)
    {
        try
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("删除临时文件失败。File=" + Path.GetFileName(temporaryPath), ex);
        }
    }
}
