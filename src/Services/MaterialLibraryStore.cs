/*
 * Keeps an image library on disk in which each subfolder of a configurable root is a folder and
 * each supported image file inside it is an item, with full paths used as IDs. Pin state and
 * display order live in a JSON file at the root, keyed by folder path. Each operation reads that
 * file whole through LoadMetadata and writes it whole through SaveMetadata. Load rebuilds the
 * visible state by scanning directories and merging in that metadata. Mutating methods first
 * resolve IDs back to paths that must lie under the root. Deletes move targets into a separate
 * trash folder under a unique name after safety checks, and imports copy files or encode bitmaps
 * to PNG once the image safety policy accepts them.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using System.Windows;
using PhotoAny.Models;

namespace PhotoAny.Services;

public sealed class MaterialLibraryStore
{
    private const string AppFolderName = "PhotoAny";
    private const string LibraryFolderName = "material_library";
    private const string LibraryFileName = "material_library.json";
    private const string TrashFolderName = "material_library_trash";
    /// <summary>
    /// Decides whether an extension is kept by BuildUniqueFilePath, which falls back to ".png", and
    /// by RenameItem, which keeps the current extension. Listing and import gating use
    /// ImageFileService.IsSupportedImageFile instead of this list.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];
    /// <summary>
    /// Null when the constructor got a blank root, in which case RootFolder re-reads the settings
    /// on every access.
    /// </summary>
    private readonly string? _rootFolderOverride;
    private readonly string? _trashFolderOverride;
    private static readonly JsonSerializerOptions MetadataJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Without an override this calls GetConfiguredRootFolder, and so reads the settings, on each
    /// access. A changed setting therefore applies to later calls, and methods that compare many
    /// paths read it once into a local, as GetExistingImagePaths does.
    /// </summary>
    public string RootFolder => _rootFolderOverride ?? GetConfiguredRootFolder();

    public string ImagesFolder => RootFolder;

    /// <summary>
    /// Sits directly in the root. Load enumerates only directories, so this file never shows up as
    /// a folder.
    /// </summary>
    public string LibraryFilePath => Path.Combine(RootFolder, LibraryFileName);

    /// <summary>
    /// By default the trash is a sibling of the default root under the app folder. Load and
    /// EnsureSafeMoveTarget still exclude it in case a configured root contains it.
    /// </summary>
    public string TrashFolderPath => _trashFolderOverride ?? GetDefaultTrashFolder();

    /// <summary>
    /// Cleared once in the constructor if the root cannot be created, and never set back. Load,
    /// AddImageFile and AddBitmap check it and return empty or null. The other methods do not check
    /// it.
    /// </summary>
    private bool _isStorageAvailable = true;

    /// <summary>
    /// Holds a message key and is set only by DeleteFolder and DeleteItem. Each of them clears it
    /// first, so a success leaves it empty.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;

    public MaterialLibraryStore(string? storageRoot = null, string? trashRoot = null)
    {
        // Blank or whitespace arguments count as no override. Given paths are made absolute here,
        // against the current directory if relative.
        _rootFolderOverride = string.IsNullOrWhiteSpace(storageRoot)
            ? null
            : Path.GetFullPath(storageRoot);
        _trashFolderOverride = string.IsNullOrWhiteSpace(trashRoot)
            ? null
            : Path.GetFullPath(trashRoot);

        // A failure here disables storage for the whole lifetime of this instance, with no retry.
        if (!TryInitializeStorage())
        {
            AppLogService.Error("初始化素材库目录失败，素材库写入将在本次运行中禁用。");
            _isStorageAvailable = false;
        }
    }

    /// <summary>
    /// Resolves to LocalApplicationData/PhotoAny/material_library. When that special folder
    /// resolves to an empty string, it uses a Data folder under the application's base directory
    /// instead.
    /// </summary>
    public static string GetDefaultRootFolder()
    {
        var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(appDataBase))
        {
            return Path.Combine(appDataBase, AppFolderName, LibraryFolderName);
        }

        return Path.Combine(AppContext.BaseDirectory, "Data", LibraryFolderName);
    }

    public static string GetDefaultTrashFolder()
    {
        var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(appDataBase))
        {
            return Path.Combine(appDataBase, AppFolderName, TrashFolderName);
        }

        return Path.Combine(AppContext.BaseDirectory, "Data", TrashFolderName);
    }

    /// <summary>
    /// Returns an empty state rather than throwing, both when storage is disabled and when any step
    /// fails. Each call rescans every folder and every image in it.
    /// </summary>
    public MaterialLibraryState Load()
    {
        if (!_isStorageAvailable)
        {
            return new MaterialLibraryState();
        }

        try
        {
            Directory.CreateDirectory(RootFolder);
            var folderMetadata = LoadMetadata();
            // Matches case-insensitively and skips entries with a blank FolderId. Because IDs are
            // full paths, an entry only applies while its folder still sits at that exact path.
            var folderMetadataMap = folderMetadata.Folders
                .Where(item => !string.IsNullOrWhiteSpace(item.FolderId))
                .ToDictionary(item => item.FolderId, StringComparer.OrdinalIgnoreCase);

            // Only immediate subdirectories of the root are listed, and the trash folder and
            // anything under it are excluded. Sorting puts pinned folders first, then orders by
            // DisplayOrder with unordered folders last, then by name. Example: A pinned with order
            // 3, B unpinned with order 0 and C unpinned with no order sort as A, B, C.
            var folders = Directory.EnumerateDirectories(RootFolder)
                .Where(path => !IsPathUnderRoot(path, TrashFolderPath)
                    && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(TrashFolderPath), StringComparison.OrdinalIgnoreCase))
                .Select(path => BuildFolder(new DirectoryInfo(path), folderMetadataMap.GetValueOrDefault(path)))
                .OrderByDescending(folder => folder.IsPinned)
                .ThenBy(folder => folder.DisplayOrder ?? int.MaxValue)
                .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // UpdatedAt is the newest folder LastWriteTime, or the current time when there are no
            // folders.
            return new MaterialLibraryState
            {
                Folders = folders,
                UpdatedAt = folders.Count == 0
                    ? DateTime.Now
                    : folders.Max(folder => folder.UpdatedAt)
            };
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取素材库目录失败。", ex);
            return new MaterialLibraryState();
        }
    }

    /// <summary>
    /// Runs a full Load and then sorts by name alone, ignoring pin and order.
    /// ResolveTargetFolderPath takes the first entry of this list as the default import target.
    /// </summary>
    public IReadOnlyList<MaterialLibraryFolderOption> ListFolderOptions()
    {
        var state = Load();
        return state.Folders
            .OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(folder => new MaterialLibraryFolderOption
            {
                Id = folder.Id,
                Name = folder.Name,
                IsSystemImportedFolder = false
            })
            .ToList();
    }

    /// <summary>
    /// Creates the folder directly under the root. A blank name gets the default name. A taken name
    /// gets a numeric suffix: with "Trips" present, the new folder is "Trips 2". There is no try
    /// block here, so IO exceptions reach the caller. The result has no metadata, so it starts
    /// unpinned and unordered.
    /// </summary>
    public MaterialLibraryFolder? CreateFolder(string name)
    {
        var safeName = SanitizeDirectoryName(string.IsNullOrWhiteSpace(name)
            ? BuildDefaultFolderName()
            : name.Trim());

        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = BuildDefaultFolderName();
        }

        Directory.CreateDirectory(RootFolder);
        var targetPath = BuildUniqueDirectoryPath(safeName);
        Directory.CreateDirectory(targetPath);
        return BuildFolder(new DirectoryInfo(targetPath), null);
    }

    /// <summary>
    /// Returns the new full path, or null on any rejection or failure. The folder stays under its
    /// current parent, which can be a nested folder, since resolution accepts any depth under the
    /// root.
    /// </summary>
    public string? RenameFolder(string folderId, string name)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var folderPath = TryResolveFolderPath(folderId);
        if (folderPath is null || !Directory.Exists(folderPath))
        {
            return null;
        }

        var safeName = SanitizeDirectoryName(name.Trim());
        if (string.IsNullOrWhiteSpace(safeName))
        {
            return null;
        }

        var parentPath = Directory.GetParent(folderPath)?.FullName;
        if (string.IsNullOrWhiteSpace(parentPath))
        {
            return null;
        }

        var targetPath = Path.Combine(parentPath, safeName);
        // The comparison ignores case, so a rename that only changes letter case returns the old
        // path without moving anything.
        if (string.Equals(folderPath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return folderPath;
        }

        // An existing target is never merged or overwritten. The call returns null instead.
        if (Directory.Exists(targetPath))
        {
            return null;
        }

        try
        {
            // The directory is moved before the metadata is touched. If SaveMetadata then fails,
            // its false result is ignored, and the renamed path is still returned.
            Directory.Move(folderPath, targetPath);
            // Pin and order are keyed by the folder's path, so they follow it to the new name.
            var metadata = LoadMetadata();
            var entry = metadata.Folders.FirstOrDefault(item => string.Equals(item.FolderId, folderPath, StringComparison.OrdinalIgnoreCase));
            if (entry is not null)
            {
                entry.FolderId = targetPath;
                SaveMetadata(metadata);
            }

            return targetPath;
        }
        catch (Exception ex)
        {
            AppLogService.Error("重命名素材库目录失败。", ex);
            return null;
        }
    }

    /// <summary>
    /// On failure LastError ends up as one of three keys: DeleteOutsideRoot when the ID does not
    /// resolve, DeleteUnsafeLink when EnsureSafeMoveTarget rejects the target, and DeleteFailed for
    /// any other exception.
    /// </summary>
    public bool DeleteFolder(string folderId)
    {
        LastError = string.Empty;
        var folderPath = TryResolveFolderPath(folderId);
        if (folderPath is null || !Directory.Exists(folderPath))
        {
            LastError = "MaterialLibrary.DeleteOutsideRoot";
            return false;
        }

        try
        {
            // Validation runs before the trash folder is created, so a rejected delete leaves the
            // disk untouched.
            EnsureSafeMoveTarget(folderPath, isDirectory: true);
            Directory.CreateDirectory(TrashFolderPath);
            Directory.Move(folderPath, BuildTrashPath(folderPath));
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex is InvalidDataException
                ? "MaterialLibrary.DeleteUnsafeLink"
                : "MaterialLibrary.DeleteFailed";
            AppLogService.Error("素材库目录移入本地回收区失败。", ex);
            return false;
        }
    }

    /// <summary>
    /// Rewrites DisplayOrder for every listed folder as 0..n-1 in the new sequence. Pinning moves
    /// the folder to index 0. Unpinning inserts it right after the remaining pinned folders.
    /// Example: with [P1, P2, X, Y] where P1 and P2 are pinned, unpinning P2 gives others [P1, X,
    /// Y], pinnedCount 1, and the result [P1, P2, X, Y].
    /// </summary>
    public bool ToggleFolderPinned(string folderId)
    {
        var folderPath = TryResolveFolderPath(folderId);
        if (folderPath is null)
        {
            return false;
        }

        var state = Load();
        // Load lists only top-level folders, so a nested folder that TryResolveFolderPath accepts
        // is not found here and the method returns false.
        var folder = state.Folders.FirstOrDefault(item => string.Equals(item.Id, folderPath, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            return false;
        }

        // A fresh read separate from the one inside Load. This copy is the one modified and saved.
        var metadata = LoadMetadata();
        var entry = GetOrCreateFolderMetadata(metadata, folderPath);
        entry.IsPinned = !folder.IsPinned;
        var orderedFolderIds = state.Folders
            .Select(item => item.Id)
            .Where(id => !string.Equals(id, folderPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (entry.IsPinned)
        {
            orderedFolderIds.Insert(0, folderPath);
        }
        else
        {
            var pinnedCount = state.Folders.Count(item => item.IsPinned && !string.Equals(item.Id, folderPath, StringComparison.OrdinalIgnoreCase));
            // Math.Min keeps the index within range of the list.
            orderedFolderIds.Insert(Math.Min(pinnedCount, orderedFolderIds.Count), folderPath);
        }

        ApplyFolderDisplayOrder(metadata, orderedFolderIds);

        return SaveMetadata(metadata);
    }

    /// <summary>
    /// Unresolvable IDs are dropped, and for duplicates the first occurrence wins. Orders come from
    /// positions in this filtered list. Folders not named keep their old DisplayOrder, which can
    /// tie with new ones. An empty result returns false without writing.
    /// </summary>
    public bool SaveFolderSortOrder(IReadOnlyList<string> orderedFolderIds)
    {
        var folderPaths = orderedFolderIds
            .Select(TryResolveFolderPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (folderPaths.Count == 0)
        {
            return false;
        }

        var metadata = LoadMetadata();
        ApplyFolderDisplayOrder(metadata, folderPaths);
        return SaveMetadata(metadata);
    }

    public MaterialLibraryItem? AddImageFile(string filePath, string? folderId)
    {
        if (!_isStorageAvailable || !ImageFileService.IsSupportedImageFile(filePath))
        {
            return null;
        }

        // A rejected file is only logged, and only when the policy gives a reason, and the method
        // returns null.
        if (!ImageSafetyPolicy.TryInspectFile(filePath, out var safetyReason))
        {
            if (!string.IsNullOrWhiteSpace(safetyReason))
            {
                AppLogService.Info("Material library import rejected by image safety policy. " +
                    $"File={Path.GetFileName(filePath)}; Reason={safetyReason}");
            }

            return null;
        }

        // A null or blank folderId means the first folder by name. If no folder exists, nothing is
        // created and null is returned.
        var targetFolderPath = ResolveTargetFolderPath(folderId);
        if (targetFolderPath is null)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(targetFolderPath);

            var extension = Path.GetExtension(filePath);
            var baseName = Path.GetFileNameWithoutExtension(filePath);
            // The copy keeps the source base name, sanitized. An extension outside
            // SupportedImageExtensions becomes ".png" in the target name only, without converting
            // the content.
            var targetFilePath = BuildUniqueFilePath(targetFolderPath, baseName, extension);
            // Passing false means a file that appears between the uniqueness check and the copy
            // makes the copy throw. The catch below logs that and returns null.
            File.Copy(filePath, targetFilePath, false);

            return BuildItem(new FileInfo(targetFilePath));
        }
        catch (Exception ex)
        {
            AppLogService.Error("复制图片到素材库目录失败。", ex);
            return null;
        }
    }

    /// <summary>
    /// Imports each path on its own and counts the successes. Failed files are skipped without
    /// rollback, so the count can be lower than the input count.
    /// </summary>
    public int AddImageFiles(IEnumerable<string> filePaths, string? folderId)
    {
        var addedCount = 0;
        foreach (var filePath in filePaths)
        {
            if (AddImageFile(filePath, folderId) is not null)
            {
                addedCount++;
            }
        }

        return addedCount;
    }

    public MaterialLibraryItem? AddBitmap(BitmapSource source, string? folderId, string? preferredName = null)
    {
        if (!_isStorageAvailable)
        {
            return null;
        }

        // The policy is checked here and again inside SaveBitmapAsPng.
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var safetyReason))
        {
            if (!string.IsNullOrWhiteSpace(safetyReason))
            {
                AppLogService.Info("Material library bitmap rejected by image safety policy. " +
                    $"Reason={safetyReason}");
            }

            return null;
        }

        var targetFolderPath = ResolveTargetFolderPath(folderId);
        if (targetFolderPath is null)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(targetFolderPath);
            // With no preferredName the file is "material.png", "material 2.png" and so on. The
            // extension is always PNG, matching the encoder.
            var targetPath = BuildUniqueFilePath(targetFolderPath, preferredName, ".png");
            SaveBitmapAsPng(source, targetPath);
            return BuildItem(new FileInfo(targetPath));
        }
        catch (Exception ex)
        {
            AppLogService.Error("写入素材库图片失败。", ex);
            return null;
        }
    }

    /// <summary>
    /// Same flow as DeleteFolder but for one file. The item must resolve to an existing file
    /// somewhere under the resolved folder.
    /// </summary>
    public bool DeleteItem(string folderId, string itemId)
    {
        LastError = string.Empty;
        var filePath = TryResolveItemPath(folderId, itemId);
        if (filePath is null || !File.Exists(filePath))
        {
            LastError = "MaterialLibrary.DeleteOutsideRoot";
            return false;
        }

        try
        {
            EnsureSafeMoveTarget(filePath, isDirectory: false);
            Directory.CreateDirectory(TrashFolderPath);
            File.Move(filePath, BuildTrashPath(filePath));
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex is InvalidDataException
                ? "MaterialLibrary.DeleteUnsafeLink"
                : "MaterialLibrary.DeleteFailed";
            AppLogService.Error("素材库图片移入本地回收区失败。", ex);
            return false;
        }
    }

    public bool RenameItem(string folderId, string itemId, string name)
    {
        var filePath = TryResolveItemPath(folderId, itemId);
        // Returns true for a real rename or a no-op, and false for any rejection or failure.
        if (filePath is null || !File.Exists(filePath) || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            var currentExtension = Path.GetExtension(filePath);
            var trimmedName = name.Trim();
            // "photo.jpg" keeps the new extension. A name with no image extension, such as "photo"
            // or "v1.final", keeps the current one.
            var requestedBaseName = Path.GetFileNameWithoutExtension(trimmedName);
            var requestedExtension = SupportedImageExtensions.Contains(Path.GetExtension(trimmedName), StringComparer.OrdinalIgnoreCase)
                ? Path.GetExtension(trimmedName)
                : string.Empty;
            var baseName = string.IsNullOrWhiteSpace(requestedExtension)
                ? trimmedName
                : requestedBaseName;
            var targetExtension = string.IsNullOrWhiteSpace(requestedExtension)
                ? currentExtension
                : requestedExtension;
            // BuildSafeFileName strips the last dot segment again, so "v1.final" on a .jpg item
            // ends up as "v1.jpg". It also truncates to 64 characters and replaces invalid
            // characters.
            var targetFileName = BuildSafeFileName(baseName, targetExtension);
            var targetPath = Path.Combine(directory, targetFileName);
            // Case-insensitive, so a case-only change returns true without moving the file.
            if (string.Equals(filePath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An existing target is never overwritten. The rename fails with false instead.
            if (File.Exists(targetPath))
            {
                return false;
            }

            File.Move(filePath, targetPath);
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.Error("重命名素材库图片失败。", ex);
            return false;
        }
    }

    public bool ToggleItemPinned(string folderId, string itemId)
    {
        return false;
    }

    /// <summary>
    /// Keeps the input order and any duplicates, and silently drops selections that do not resolve
    /// or whose file is gone. The root is read once so every check uses the same value.
    /// </summary>
    public IReadOnlyList<string> GetExistingImagePaths(IEnumerable<(string folderId, string itemId)> selections)
    {
        var rootFolder = RootFolder;
        return selections
            .Select(selection => TryResolveItemPath(selection.folderId, selection.itemId))
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsPathUnderRoot(path, rootFolder))
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Copies pin and order from the given state into the stored metadata for each folder that
    /// still resolves. Folders absent from the state keep their entries, and items are ignored. The
    /// result of SaveMetadata is discarded.
    /// </summary>
    public void Save(MaterialLibraryState state)
    {
        var metadata = LoadMetadata();
        foreach (var folder in state.Folders)
        {
            var folderPath = TryResolveFolderPath(folder.Id);
            if (folderPath is null)
            {
                continue;
            }

            var entry = GetOrCreateFolderMetadata(metadata, folderPath);
            entry.IsPinned = folder.IsPinned;
            entry.DisplayOrder = folder.DisplayOrder;
        }

        SaveMetadata(metadata);
    }

    private bool TryInitializeStorage()
    {
        try
        {
            Directory.CreateDirectory(RootFolder);
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.Error("初始化素材库文件夹失败。", ex);
            return false;
        }
    }

    /// <summary>
    /// Uses the trimmed setting if present, otherwise the default. A setting that Path.GetFullPath
    /// rejects also falls back to the default.
    /// </summary>
    private static string GetConfiguredRootFolder()
    {
        var configuredRoot = GeneralSettingsService.Load().MaterialLibraryRootPath?.Trim();
        var candidate = string.IsNullOrWhiteSpace(configuredRoot)
            ? GetDefaultRootFolder()
            : configuredRoot;

        try
        {
            return Path.GetFullPath(candidate);
        }
        catch
        {
            return Path.GetFullPath(GetDefaultRootFolder());
        }
    }

    /// <summary>
    /// Id is the full directory path. Items are sorted newest creation time first, then by file
    /// name. Null metadata means unpinned with no DisplayOrder.
    /// </summary>
    private MaterialLibraryFolder BuildFolder(DirectoryInfo directory, MaterialLibraryFolderMetadata? metadata)
    {
        var items = EnumerateImageFiles(directory.FullName)
            .Select(path => BuildItem(new FileInfo(path)))
            .OrderByDescending(item => item.ImportedAt)
            .ThenBy(item => item.FileName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new MaterialLibraryFolder
        {
            Id = directory.FullName,
            Name = directory.Name,
            IsSystemImportedFolder = false,
            IsPinned = metadata?.IsPinned ?? false,
            DisplayOrder = metadata?.DisplayOrder,
            CreatedAt = directory.CreationTime,
            UpdatedAt = directory.LastWriteTime,
            Items = items
        };
    }

    /// <summary>
    /// A missing, unreadable or invalid file yields empty metadata. The next save then writes only
    /// what the caller adds to it, replacing the earlier entries.
    /// </summary>
    private MaterialLibraryMetadata LoadMetadata()
    {
        try
        {
            if (!File.Exists(LibraryFilePath))
            {
                return new MaterialLibraryMetadata();
            }

            var json = File.ReadAllText(LibraryFilePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<MaterialLibraryMetadata>(json, MetadataJsonOptions)
                ?? new MaterialLibraryMetadata();
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取素材库元数据失败。", ex);
            return new MaterialLibraryMetadata();
        }
    }

    /// <summary>
    /// Drops entries with blank IDs and keeps the first of any case-insensitive duplicates. Entries
    /// for folders that no longer exist are not pruned.
    /// </summary>
    private bool SaveMetadata(MaterialLibraryMetadata metadata)
    {
        try
        {
            Directory.CreateDirectory(RootFolder);
            metadata.Folders = metadata.Folders
                .Where(item => !string.IsNullOrWhiteSpace(item.FolderId))
                .DistinctBy(item => item.FolderId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var json = JsonSerializer.Serialize(metadata, MetadataJsonOptions);
            File.WriteAllText(LibraryFilePath, json, Encoding.UTF8);
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.Error("保存素材库元数据失败。", ex);
            return false;
        }
    }

    /// <summary>
    /// Adds the new entry to the list in place. The caller must still call SaveMetadata for it to
    /// persist.
    /// </summary>
    private static MaterialLibraryFolderMetadata GetOrCreateFolderMetadata(MaterialLibraryMetadata metadata, string folderId)
    {
        var existing = metadata.Folders.FirstOrDefault(item => string.Equals(item.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        existing = new MaterialLibraryFolderMetadata { FolderId = folderId };
        metadata.Folders.Add(existing);
        return existing;
    }

    /// <summary>
    /// Each ID gets its zero-based position as DisplayOrder, creating entries as needed.
    /// </summary>
    private static void ApplyFolderDisplayOrder(MaterialLibraryMetadata metadata, IReadOnlyList<string> orderedFolderIds)
    {
        for (var index = 0; index < orderedFolderIds.Count; index++)
        {
            var folderPath = orderedFolderIds[index];
            var entry = GetOrCreateFolderMetadata(metadata, folderPath);
            entry.DisplayOrder = index;
        }
    }

    /// <summary>
    /// The item ID is the file's full path. ImportedAt comes from the file's creation time, and pin
    /// is always false.
    /// </summary>
    private static MaterialLibraryItem BuildItem(FileInfo file)
    {
        return new MaterialLibraryItem
        {
            Id = file.FullName,
            FileName = file.Name,
            SourcePath = file.FullName,
            IsPinned = false,
            ImportedAt = file.CreationTime
        };
    }

    /// <summary>
    /// Lists only files directly in the folder that pass both the extension check and the safety
    /// policy. Files the policy rejects are hidden, not removed. ToList runs inside the try so
    /// enumeration errors are caught here and give an empty list.
    /// </summary>
    private static IEnumerable<string> EnumerateImageFiles(string folderPath)
    {
        try
        {
            return Directory.EnumerateFiles(folderPath)
                .Where(ImageFileService.IsSupportedImageFile)
                .Where(path => ImageSafetyPolicy.TryInspectFile(path, out _))
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogService.Error($"读取素材库目录图片失败。Folder={Path.GetFileName(folderPath)}", ex);
            return Array.Empty<string>();
        }
    }

    private string? ResolveTargetFolderPath(string? folderId)
    {
        if (!string.IsNullOrWhiteSpace(folderId))
        {
            return TryResolveFolderPath(folderId);
        }

        return ListFolderOptions().FirstOrDefault()?.Id;
    }

    /// <summary>
    /// An ID is just a path. It is accepted only if it exists as a directory under the root, and
    /// the root itself also passes because IsPathUnderRoot counts equality. A relative ID resolves
    /// against the current directory.
    /// </summary>
    private string? TryResolveFolderPath(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(folderId);
            return Directory.Exists(fullPath) && IsPathUnderRoot(fullPath, RootFolder)
                ? fullPath
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The item must be an existing file under the resolved folder, at any depth.
    /// </summary>
    private string? TryResolveItemPath(string folderId, string itemId)
    {
        var folderPath = TryResolveFolderPath(folderId);
        if (folderPath is null || string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        try
        {
            var filePath = Path.GetFullPath(itemId);
            return File.Exists(filePath) && IsPathUnderRoot(filePath, folderPath)
                ? filePath
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the plain name, then "name 2", "name 3" and upward until free. The check and the later
    /// creation are separate steps.
    /// </summary>
    private string BuildUniqueDirectoryPath(string directoryName)
    {
        var candidate = Path.Combine(RootFolder, directoryName);
        if (!Directory.Exists(candidate))
        {
            return candidate;
        }

        var suffix = 2;
        while (Directory.Exists($"{candidate} {suffix}"))
        {
            suffix++;
        }

        return $"{candidate} {suffix}";
    }

    /// <summary>
    /// Example: with "cat.png" present, preferredName "cat" gives "cat 2.png", and with that also
    /// present, "cat 3.png".
    /// </summary>
    private static string BuildUniqueFilePath(string folderPath, string? preferredName, string extension)
    {
        var safeExtension = SupportedImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)
            ? extension
            : ".png";
        var baseName = string.IsNullOrWhiteSpace(preferredName)
            ? "material"
            : preferredName.Trim();
        var fileName = BuildSafeFileName(baseName, safeExtension);
        var candidate = Path.Combine(folderPath, fileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        // Taken from the already sanitized name, so suffixed candidates share its cleaning and
        // 64-character limit.
        var candidateBaseName = Path.GetFileNameWithoutExtension(fileName);
        var suffix = 2;
        while (File.Exists(Path.Combine(folderPath, $"{candidateBaseName} {suffix}{safeExtension}")))
        {
            suffix++;
        }

        return Path.Combine(folderPath, $"{candidateBaseName} {suffix}{safeExtension}");
    }

    /// <summary>
    /// Throws InvalidDataException, which AddBitmap catches and logs, if the policy rejects the
    /// bitmap. File.Create overwrites any file already at the path.
    /// </summary>
    private static void SaveBitmapAsPng(BitmapSource source, string path)
    {
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out _))
        {
            throw new InvalidDataException(
                "The bitmap exceeds PhotoAny's safe image limits.");
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// A blank base becomes "material". Path.GetFileNameWithoutExtension runs before character
    /// replacement, so a separator keeps only the part after it: "x/y" yields "y". The result is
    /// cut to 64 characters before the extension is appended.
    /// </summary>
    private static string BuildSafeFileName(string baseName, string ext)
    {
        var name = string.IsNullOrWhiteSpace(baseName) ? "material" : baseName.Trim();
        name = Path.GetFileNameWithoutExtension(name);
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "material";
        }

        if (name.Length > 64)
        {
            name = name[..64];
        }

        return name + ext;
    }

    /// <summary>
    /// Only invalid file-name characters are replaced with '_', and the name is trimmed. The length
    /// is not limited.
    /// </summary>
    private static string SanitizeDirectoryName(string name)
    {
        var safe = name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '_');
        }

        return safe.Trim();
    }

    /// <summary>
    /// Uses the same " 2", " 3" suffix scheme as BuildUniqueDirectoryPath, checked against the
    /// current subdirectory names case-insensitively.
    /// </summary>
    private string BuildDefaultFolderName()
    {
        var baseName = "新建目录";
        var existingNames = Directory.Exists(RootFolder)
            ? Directory.EnumerateDirectories(RootFolder)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!existingNames.Contains(baseName))
        {
            return baseName;
        }

        var suffix = 2;
        while (existingNames.Contains($"{baseName} {suffix}"))
        {
            suffix++;
        }

        return $"{baseName} {suffix}";
    }

    /// <summary>
    /// A pure string comparison after normalization, ignoring case. Appending the separator stops a
    /// root ending in "lib" from matching a sibling "lib2". An equal path counts as under the root.
    /// Links are not resolved.
    /// </summary>
    private static bool IsPathUnderRoot(string path, string rootPath)
    {
        try
        {
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when the target is the root itself, lies outside it, is the
    /// trash or inside it, or has a reparse point on itself or on any ancestor up to and including
    /// the root. Both delete methods map this exception to the DeleteUnsafeLink key.
    /// </summary>
    private void EnsureSafeMoveTarget(string targetPath, bool isDirectory)
    {
        var root = Path.GetFullPath(RootFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = Path.GetFullPath(targetPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var trash = Path.GetFullPath(TrashFolderPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.Equals(root, target, StringComparison.OrdinalIgnoreCase)
            || !IsPathUnderRoot(target, root))
        {
            throw new InvalidDataException("The material library root or an outside path cannot be moved.");
        }

        if (string.Equals(target, trash, StringComparison.OrdinalIgnoreCase)
            || IsPathUnderRoot(target, trash))
        {
            throw new InvalidDataException("The material library trash cannot be moved by the library delete action.");
        }

        var cursor = isDirectory ? target : Path.GetDirectoryName(target);
        while (!string.IsNullOrWhiteSpace(cursor) && IsPathUnderRoot(cursor, root))
        {
            if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Reparse points and symbolic links must be handled manually.");
            }

            // Breaks only after the root's own attributes have been checked.
            if (string.Equals(cursor.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            cursor = Path.GetDirectoryName(cursor);
        }

        if (!isDirectory && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Symbolic links must be handled manually.");
        }
    }

    /// <summary>
    /// Names the trash entry as the original name, a UTC timestamp to the millisecond, and a
    /// 32-hex-digit GUID, and regenerates it while the name is taken. Everything lands flat in the
    /// trash folder, and the original location is not recorded.
    /// </summary>
    private string BuildTrashPath(string sourcePath)
    {
        var fileName = Path.GetFileName(sourcePath);
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        string candidate;
        do
        {
            candidate = Path.Combine(
                TrashFolderPath,
                $"{fileName}.{timestamp}.{Guid.NewGuid():N}");
        }
        while (File.Exists(candidate) || Directory.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Serialized with default property names: an object holding a Folders array of entries with
    /// FolderId, IsPinned and DisplayOrder.
    /// </summary>
    private sealed class MaterialLibraryMetadata
    {
        public List<MaterialLibraryFolderMetadata> Folders { get; set; } = [];
    }

    private sealed class MaterialLibraryFolderMetadata
    {
        /// <summary>
        /// The folder's full path. RenameFolder rewrites it on rename. Any other move or change of
        /// root leaves the entry unmatched.
        /// </summary>
        public string FolderId { get; set; } = string.Empty;

        public bool IsPinned { get; set; }

        /// <summary>
        /// Null means no explicit position, which Load sorts after all ordered folders.
        /// </summary>
        public int? DisplayOrder { get; set; }
    }
}
