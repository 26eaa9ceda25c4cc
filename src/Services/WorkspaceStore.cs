/*
 * Keeps the application's workspaces on disk and turns them back into WorkspaceState objects. A
 * root folder holds the app state, naming the current workspace, and a workspaces folder holds a
 * shared index plus one folder per workspace with its JSON file and its images. Each public
 * operation validates workspace ids, routes every path through WorkspacePathGuard, writes JSON
 * through atomic writes with a .bak copy, and updates the workspace file first, then the index
 * entry, then the app state. The first call to LoadCurrentOrCreate or ListWorkspaceSummaries runs
 * legacy migrations and index repair once. Problems found on the way are collected as localized
 * warnings that the caller drains with ConsumeStorageWarnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoAny.Models;

namespace PhotoAny.Services;

public sealed class WorkspaceStore
{
    /// <summary>
    /// Layout: RootFolder/app_state.json, WorkspacesFolder/workspace_index.json,
    /// WorkspacesFolder/&lt;id&gt;/workspace.json and WorkspacesFolder/&lt;id&gt;/images, with
    /// replaced-image originals kept in images/.originals.
    /// </summary>
    private const string WorkspacesFolderName = "workspaces";
    private const string AppStateFileName = "app_state.json";
    private const string WorkspaceIndexFileName = "workspace_index.json";
    private const string WorkspaceFileName = "workspace.json";
    private const string ImagesFolderName = "images";
    private const string OriginalImagesFolderName = ".originals";
    /// <summary>
    /// The local trash is WorkspacesFolder/.trash, with deleted workspace folders under
    /// .trash/workspaces and deleted images under .trash/images; those two subfolder names reuse
    /// "workspaces" and "images" on purpose.
    /// </summary>
    private const string TrashFolderName = ".trash";
    private const string DeletedWorkspacesFolderName = "workspaces";
    private const string DeletedImagesFolderName = "images";
    /// <summary>
    /// Each JSON file's backup sits beside it as the same name plus ".bak", for example
    /// workspace.json.bak.
    /// </summary>
    private const string JsonBackupExtension = ".bak";
    /// <summary>
    /// Single-file layout that MigrateLegacyCurrentWorkspaceIfNeeded converts into a workspace
    /// folder on first initialization.
    /// </summary>
    private const string LegacyCurrentWorkspaceFileName = "current_workspace.json";

    /// <summary>
    /// Extensions are compared case-insensitively wherever this list is used, so ".PNG" and ".Jpeg"
    /// also match.
    /// </summary>
    private static readonly string[] SupportedImageExtensions =
    [
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".gif",
        ".tif",
        ".tiff",
        ".webp"
    ];

    /// <summary>
    /// Looks up a localized string in the language that is current at the moment of the call, not
    /// the one current when the store was built.
    /// </summary>
    private static string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    /// <summary>
    /// The same options are used to serialize and to deserialize, so files written here read back
    /// with matching settings.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Messages waiting for the UI; AddStorageWarning keeps each exact text once until
    /// ConsumeStorageWarnings empties the list.
    /// </summary>
    private readonly List<string> _storageWarnings = [];
    private readonly object _storageInitializationLock = new();
    /// <summary>
    /// Volatile so the unlocked first check in EnsureStorageInitialized sees the value set inside
    /// the lock by another thread.
    /// </summary>
    private volatile bool _storageInitialized;

    /// <summary>
    /// A null or whitespace storageRoot falls back to ApplicationDataPaths.Root; the root and
    /// workspaces folders are created at once so later path checks have real folders to resolve
    /// against.
    /// </summary>
    public WorkspaceStore(string? storageRoot = null)
    {
        RootFolder = Path.GetFullPath(string.IsNullOrWhiteSpace(storageRoot) ? ApplicationDataPaths.Root : storageRoot);
        Directory.CreateDirectory(RootFolder);
        WorkspacesFolder = WorkspacePathGuard.ResolveDirectChild(RootFolder, WorkspacesFolderName);
        Directory.CreateDirectory(WorkspacesFolder);
    }

    public string RootFolder { get; }

    public string WorkspacesFolder { get; }

    public string TrashFolderPath => GetTrashFolderPath();

    /// <summary>
    /// Returns a copy and clears the list, so each warning is handed out once; a second call with
    /// nothing new returns an empty list.
    /// </summary>
    public IReadOnlyList<string> ConsumeStorageWarnings()
    {
        var warnings = _storageWarnings.ToList();
        _storageWarnings.Clear();
        return warnings;
    }

    /// <summary>
    /// Picks the workspace to open in three steps: the id stored in the app state, then the most
    /// recently updated workspace from the index, then a brand-new untitled one that is saved and
    /// made current.
    /// </summary>
    public WorkspaceState LoadCurrentOrCreate()
    {
        EnsureStorageInitialized();
        var appState = LoadAppState();

        // An id that no longer loads (missing folder, unreadable JSON, id mismatch) falls through
        // to the index fallback instead of failing.
        if (!string.IsNullOrWhiteSpace(appState.CurrentWorkspaceId))
        {
            var current = LoadWorkspace(appState.CurrentWorkspaceId);
            if (current is not null)
            {
                return current;
            }
        }

        // ListWorkspaceSummaries also drops index entries whose workspace.json is gone, so the
        // fallback only considers entries that still have a main file.
        var fallback = ListWorkspaceSummaries(appState.CurrentWorkspaceId)
            .OrderByDescending(item => item.UpdatedAt)
            .FirstOrDefault();

        if (fallback is not null)
        {
            var restored = LoadWorkspace(fallback.Id);
            if (restored is not null)
            {
                // The fallback becomes the new current workspace, so the next start opens it
                // directly.
                SaveAppState(new AppState
                {
                    CurrentWorkspaceId = restored.Id,
                    UpdatedAt = DateTime.Now
                });
                return restored;
            }
        }

        // Reached on a fresh root or when no indexed workspace can be loaded; SaveCurrent writes
        // the file, the index entry and the app state.
        var workspace = CreateUnnamedWorkspace();
        SaveCurrent(workspace);
        return workspace;
    }

    /// <summary>
    /// Creates only the in-memory state; nothing is written until the caller saves it. Ids use the
    /// "D" format, 36 characters with hyphens.
    /// </summary>
    public WorkspaceState CreateUnnamedWorkspace()
    {
        return new WorkspaceState
        {
            Id = Guid.NewGuid().ToString("D"),
            Name = BuildUniqueUntitledProjectName(),
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            AskBeforeExit = true,
            IsRightDockCollapsed = false,
            References = []
        };
    }

    /// <summary>
    /// Returns true only when a blank name was replaced, which tells LoadWorkspace that the file
    /// needs rewriting.
    /// </summary>
    private bool AssignUntitledProjectNameIfNeeded(WorkspaceState workspace)
    {
        if (!string.IsNullOrWhiteSpace(workspace.Name)) return false;

        workspace.Name = BuildUniqueUntitledProjectName();
        return true;
    }

    /// <summary>
    /// Takes the lowest free number among index names, compared ignoring case in the current
    /// culture. For example, with "(1)" and "(2)" already used, the result ends in "(3)".
    /// </summary>
    private string BuildUniqueUntitledProjectName()
    {
        // Names pass through the storage normalization first, so legacy spellings are counted
        // under the current untitled base name.
        var existingNames = LoadIndex().Items
            .Select(item => NormalizeWorkspaceNameForStorage(item.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        for (var index = 1; index < 10000; index++)
        {
            var candidate = $"未命名工作区 ({index})";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
        }

        // Used only when all 9999 numbered names are taken; the month-day and time stamp keeps it
        // apart from the numbered form.
        return $"未命名工作区 ({DateTime.Now:MMdd-HHmmss})";
    }

    /// <summary>
    /// Saves the workspace and also records it as current in the app state.
    /// </summary>
    public void SaveCurrent(WorkspaceState workspace)
    {
        SaveWorkspace(workspace, makeCurrent: true);
    }

    /// <summary>
    /// Saves the workspace file and index entry but leaves the app state's current workspace
    /// unchanged.
    /// </summary>
    public void SaveWorkspaceState(WorkspaceState workspace)
    {
        SaveWorkspace(workspace, makeCurrent: false);
    }

    /// <summary>
    /// Returns null for an invalid id, for a workspace with neither main file nor .bak, for
    /// unreadable JSON, or for a file whose own id differs from the requested one; the last two add
    /// a warning.
    /// </summary>
    public WorkspaceState? LoadWorkspace(string workspaceId)
    {
        if (!TryValidateWorkspaceId(workspaceId, out var safeWorkspaceId))
        {
            AddUnsafeWorkspaceWarning();
            return null;
        }

        var workspacePath = GetWorkspaceFilePath(safeWorkspaceId);
        // The .bak check lets a workspace whose main file was lost still load from its backup.
        if (!File.Exists(workspacePath) && !File.Exists(GetJsonBackupFilePath(workspacePath)))
        {
            return null;
        }

        if (!TryLoadJsonFileWithBackup<WorkspaceState>(workspacePath, out var workspace) || workspace is null)
        {
            AddStorageWarning(string.Format(L("Workspace.StorageUnreadableFormat"), GetSafeFileName(workspacePath)));
            return null;
        }

        NormalizeWorkspace(workspace);
        // The id stored inside the JSON must name the same folder it was read from, compared
        // ignoring case, so a copied or edited file cannot be loaded under another folder's id.
        if (!TryValidateWorkspaceId(workspace.Id, out var loadedWorkspaceId) || !string.Equals(loadedWorkspaceId, safeWorkspaceId, StringComparison.OrdinalIgnoreCase))
        {
            AddUnsafeWorkspaceWarning();
            AppLogService.Error("Unsafe workspace record rejected. Event=workspace-id-mismatch");
            return null;
        }
        // Stores the normalized form of the id so later path building uses one spelling.
        workspace.Id = loadedWorkspaceId;
        // Runs before any rewrite so paths outside the images folder are isolated before the file
        // is saved again.
        var sanitizedUnsafePath = SanitizeWorkspaceReferencePaths(workspace);
        var updated = AssignUntitledProjectNameIfNeeded(workspace) || sanitizedUnsafePath || RestoreMissingReferencesFromImageFolder(workspace);

        // Loading can repair the record (a name assigned, unsafe paths isolated, or stray images
        // adopted), so the repaired state is written back together with its index entry.
        if (updated)
        {
            WriteWorkspaceFile(workspace);
            UpsertIndexItem(CreateIndexItem(workspace));
        }

        return workspace;
    }

    /// <summary>
    /// The out parameter always carries a localized message for the UI, on success as well as on
    /// failure.
    /// </summary>
    public bool RenameWorkspace(string workspaceId, string name, out string message)
    {
        if (!TryValidateWorkspaceId(workspaceId, out workspaceId))
        {
            message = LocalizationService.Get("Workspace.UnsafeRecord", LocalizationService.CurrentLanguage);
            return false;
        }

        // A null or all-whitespace name is rejected; otherwise surrounding whitespace is trimmed
        // before it is stored.
        var normalizedName = name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            message = L("Dialog.WorkspaceNameRequired");
            return false;
        }

        var workspace = LoadWorkspace(workspaceId);
        if (workspace is null)
        {
            message = L("Workspace.TargetUnavailableRename");
            return false;
        }

        workspace.Name = normalizedName;
        // SaveWorkspace also updates UpdatedAt and the index entry; the current workspace is not
        // changed by a rename.
        SaveWorkspace(workspace, makeCurrent: false);
        message = string.Format(L("Workspace.RenamedFormat"), workspace.Name);
        return true;
    }

    /// <summary>
    /// Deletion moves the workspace folder into the local trash instead of erasing it, then drops
    /// the index entry and clears the app state's current id if it pointed here.
    /// </summary>
    public bool DeleteWorkspace(string workspaceId, out string message)
    {
        if (!TryValidateWorkspaceId(workspaceId, out workspaceId))
        {
            message = LocalizationService.Get("Workspace.UnsafeRecord", LocalizationService.CurrentLanguage);
            AppLogService.Error("Unsafe workspace operation rejected. Event=delete");
            return false;
        }

        var folder = GetWorkspaceFolderPath(workspaceId);
        // When nothing is on disk the call still counts as success and only cleans the stale index
        // entry.
        if (!Directory.Exists(folder) && !File.Exists(GetWorkspaceFilePath(workspaceId)))
        {
            RemoveIndexItem(workspaceId);
            message = L("Workspace.TargetMissingCleaned");
            return true;
        }

        // A failed move returns before the index is touched, so the workspace stays listed and can
        // be retried.
        try
        {
            if (Directory.Exists(folder))
            {
                MoveWorkspaceFolderToTrash(workspaceId, folder);
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("移动工作区到回收区失败：" + workspaceId, ex);
            message = L("Workspace.DeleteFailed");
            return false;
        }

        RemoveIndexItem(workspaceId);

        // Clearing the current id leaves the choice of the next workspace to LoadCurrentOrCreate's
        // fallback on the next load.
        var appState = LoadAppState();
        if (string.Equals(appState.CurrentWorkspaceId, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            appState.CurrentWorkspaceId = string.Empty;
            appState.UpdatedAt = DateTime.Now;
            SaveAppState(appState);
        }

        message = L("Workspace.MovedToTrash");
        return true;
    }

    /// <summary>
    /// The image is checked against the safety policy, encoded as PNG into the workspace's images
    /// folder under a new 32-character id, and wrapped in a default-positioned reference state.
    /// </summary>
    public WorkspaceReferenceState CreateReferenceState(WorkspaceState workspace, BitmapSource source)
    {
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var safetyReason))
        {
            AppLogService.Info("Reference creation rejected by image safety policy. Reason=" + safetyReason);
            throw new InvalidDataException("The image exceeds PhotoAny's safe decode limits.");
        }

        var referenceId = Guid.NewGuid().ToString("N");
        var sourcePath = SaveBitmapToWorkspace(workspace.Id, referenceId, source);
        return CreateReferenceStateCore(referenceId, sourcePath, source);
    }

    /// <summary>
    /// Width is clamped to 240–520, so a 100-pixel image starts 240 wide and an 800-pixel one
    /// starts 520 wide. Left places the window 64 units from the right edge of the work area but
    /// not left of its left edge plus 64; with a work area of 0–1920 and width 520 that is max(64,
    /// 1336) = 1336.
    /// </summary>
    private static WorkspaceReferenceState CreateReferenceStateCore(string referenceId, string sourcePath, BitmapSource source)
    {
        var width = Math.Clamp(source.PixelWidth, 240, 520);
        return new WorkspaceReferenceState
        {
            Id = referenceId,
            SourcePath = sourcePath,
            ContentRevision = 0,
            Width = width,
            Left = Math.Max(SystemParameters.WorkArea.Left + 64, SystemParameters.WorkArea.Right - width - 64),
            Top = SystemParameters.WorkArea.Top + 64,
            Opacity = 1.0,
            RightDockRestoreAvailable = false,
            IsLocked = false,
            IsHidden = false,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Non-GIF files take the PNG re-encoding path. A GIF is copied as-is so the stored file keeps
    /// the source's own bytes, including all frames, which the single-frame PNG encoding would not.
    /// </summary>
    public WorkspaceReferenceState CreateReferenceStateFromFile(WorkspaceState workspace, BitmapSource source, string sourceFilePath)
    {
        if (!string.Equals(Path.GetExtension(sourceFilePath), ".gif", StringComparison.OrdinalIgnoreCase))
        {
            return CreateReferenceState(workspace, source);
        }

        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var safetyReason))
        {
            AppLogService.Info("Reference creation rejected by image safety policy. Reason=" + safetyReason);
            throw new InvalidDataException("The image exceeds PhotoAny's safe decode limits.");
        }

        var referenceId = Guid.NewGuid().ToString("N");
        var imageFolder = GetWorkspaceImageFolderPath(workspace.Id);
        Directory.CreateDirectory(imageFolder);
        var targetPath = WorkspacePathGuard.ResolveDirectChild(imageFolder, referenceId + ".gif");
        // Overwrite is allowed; the target name comes from a fresh id, so it only collides with a
        // file of the same generated name.
        File.Copy(sourceFilePath, targetPath, true);
        return CreateReferenceStateCore(referenceId, targetPath, source);
    }

    /// <summary>
    /// Text is rendered to a bitmap and stored like an image reference, then marked as a text box
    /// with its text and bounds. Without requested bounds the box is 520 by 240, placed 48 units
    /// from the right edge of the work area and 72 below its top.
    /// </summary>
    public WorkspaceReferenceState CreateTextReferenceState(WorkspaceState workspace, string text, Rect? requestedBounds = null)
    {
        var bounds = requestedBounds ?? new Rect(SystemParameters.WorkArea.Right - 568, SystemParameters.WorkArea.Top + 72, 520, 240);
        // Clamped to the same ranges NormalizeWorkspace enforces for text boxes: width 240–1200,
        // height 120–900; a requested width of 100 becomes 240.
        var width = Math.Clamp(bounds.Width, 240, 1200);
        var height = Math.Clamp(bounds.Height, 120, 900);
        var reference = CreateReferenceState(workspace, TextReferenceRenderer.Render(text, width, height));
        reference.IsTextBox = true;
        reference.TextContent = text ?? string.Empty;
        reference.Left = bounds.Left;
        reference.Top = bounds.Top;
        reference.Width = width;
        reference.Height = height;
        return reference;
    }

    /// <summary>
    /// Swaps a reference's image for new content, keeping a snapshot of the first original and
    /// raising ContentRevision so holders of the old image can tell it changed.
    /// </summary>
    public void ReplaceReferenceAsset(WorkspaceState workspace, WorkspaceReferenceState state, BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(source);
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var safetyReason))
        {
            throw new InvalidDataException("Unsafe bitmap source rejected: " + safetyReason);
        }
        // The reference must be listed in this workspace, matched by id ignoring case, so one
        // workspace's asset cannot be replaced through another workspace.
        if (!TryValidateWorkspaceId(workspace.Id, out var normalizedWorkspaceId)
            || !workspace.References.Any(item => string.Equals(item.Id, state.Id, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The target reference does not belong to the current workspace.");
        }

        var result = WriteReplacementAsset(normalizedWorkspaceId, state.Id, state.SourcePath, state.OriginalSourcePath, source);
        state.OriginalSourcePath = result.OriginalSourcePath;
        state.SourcePath = result.SourcePath;
        // A negative revision is treated as 0, so -3 becomes 1 and 4 becomes 5.
        state.ContentRevision = Math.Max(0, state.ContentRevision) + 1;
        state.UpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// Writes the new PNG and returns its path with the original snapshot's path. The snapshot is
    /// made from the current file only when no existing original is recorded, so repeated edits
    /// keep the very first version.
    /// </summary>
    internal ReferenceAssetWriteResult WriteReplacementAsset(string workspaceId, string referenceId, string currentSourcePath, string? originalSourcePath, BitmapSource source)
    {
        if (!TryValidateWorkspaceId(workspaceId, out var normalizedWorkspaceId) || string.IsNullOrWhiteSpace(referenceId))
        {
            throw new InvalidDataException("Unsafe workspace or reference id rejected before asset replacement.");
        }

        var resolvedOriginalPath = originalSourcePath;
        // A recorded original that is missing on disk is treated as absent and rebuilt from the
        // current source file.
        if (string.IsNullOrWhiteSpace(resolvedOriginalPath) || !File.Exists(resolvedOriginalPath))
        {
            resolvedOriginalPath = EnsureOriginalSnapshot(normalizedWorkspaceId, referenceId, currentSourcePath);
        }

        var newSourcePath = SaveBitmapToWorkspace(normalizedWorkspaceId, referenceId, source);
        // A previous asset stored under another name (for example a copied GIF) is moved to trash,
        // so it does not linger unreferenced in the image folder.
        if (!string.IsNullOrWhiteSpace(currentSourcePath)
            && IsSafeWorkspaceImagePath(normalizedWorkspaceId, currentSourcePath)
            && !string.Equals(NormalizePath(currentSourcePath), NormalizePath(newSourcePath), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(NormalizePath(currentSourcePath), NormalizePath(resolvedOriginalPath), StringComparison.OrdinalIgnoreCase))
        {
            DeleteManagedImageFile(currentSourcePath);
        }
        return new ReferenceAssetWriteResult(newSourcePath, resolvedOriginalPath);
    }

    /// <summary>
    /// Moves the reference's files to the local trash rather than deleting them; the original
    /// snapshot is moved too when it is a different file. A null state or an empty source path does
    /// nothing.
    /// </summary>
    public void DeleteReferenceAsset(WorkspaceReferenceState state)
    {
        if (state is null || string.IsNullOrWhiteSpace(state.SourcePath)) return;

        DeleteManagedImageFile(state.SourcePath);
        if (!string.IsNullOrWhiteSpace(state.OriginalSourcePath) && !string.Equals(state.SourcePath, state.OriginalSourcePath, StringComparison.OrdinalIgnoreCase))
        {
            DeleteManagedImageFile(state.OriginalSourcePath);
        }
    }

    public void DeleteReferenceAssets(IEnumerable<WorkspaceReferenceState> states)
    {
        // The sequence is copied first so moving files cannot disturb an enumeration tied to the
        // caller's collection.
        foreach (var state in states.ToList())
        {
            DeleteReferenceAsset(state);
        }
    }

    /// <summary>
    /// Builds the list shown to the user from the index alone, without reading each workspace file,
    /// and repairs the index as it goes.
    /// </summary>
    public IReadOnlyList<WorkspaceSummary> ListWorkspaceSummaries(string? currentWorkspaceId)
    {
        EnsureStorageInitialized();
        var index = LoadIndex();
        var changed = false;
        var summaries = new List<WorkspaceSummary>();

        foreach (var item in index.Items.ToList())
        {
            // Entries with an invalid id are skipped with a warning but stay in the index.
            if (!TryValidateWorkspaceId(item.Id, out var normalizedWorkspaceId))
            {
                AddUnsafeWorkspaceWarning();
                continue;
            }

            var workspacePath = GetWorkspaceFilePath(normalizedWorkspaceId);
            // Only the main workspace.json is checked here; an entry whose main file is gone is
            // removed even if a .bak still exists.
            if (!File.Exists(workspacePath))
            {
                index.Items.Remove(item);
                changed = true;
                continue;
            }

            var previewPath = item.PreviewImagePath;
            // A preview outside this workspace's images folder is blanked in the summary only; the
            // stored index entry keeps its value.
            if (!string.IsNullOrWhiteSpace(previewPath) && !IsSafeWorkspaceImagePath(normalizedWorkspaceId, previewPath))
            {
                previewPath = string.Empty;
                AddUnsafeWorkspaceWarning();
                AppLogService.Error("Unsafe workspace preview path isolated. Event=workspace-preview-path");
            }

            summaries.Add(new WorkspaceSummary
            {
                Id = normalizedWorkspaceId,
                Name = NormalizeLegacyWorkspaceNameForDisplay(item.Name),
                ReferenceCount = item.ReferenceCount,
                HiddenReferenceCount = item.HiddenReferenceCount,
                UpdatedAt = item.UpdatedAt,
                IsCurrent = string.Equals(item.Id, currentWorkspaceId, StringComparison.OrdinalIgnoreCase),
                IsAutoSaved = item.IsAutoSaved,
                IsAssistModeEnabled = item.IsAssistModeEnabled,
                IsWorkspaceHidden = item.IsWorkspaceHidden,
                PreviewImagePath = previewPath,
                DisplayOrder = item.DisplayOrder
            });
        }

        if (changed)
        {
            SaveIndex(index);
        }

        return OrderWorkspaceSummaries(summaries);
    }

    /// <summary>
    /// Assigns DisplayOrder by position in the list after invalid ids are dropped and duplicates
    /// keep their first position; for example [b, a, b] gives b order 0 and a order 1. Ids absent
    /// from the index are ignored and unlisted workspaces keep their old order.
    /// </summary>
    public bool SaveWorkspaceSortOrder(IReadOnlyList<string> orderedWorkspaceIds, out string message)
    {
        var ids = orderedWorkspaceIds
            .Select(id => TryValidateWorkspaceId(id, out var safeId) ? safeId : string.Empty)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A list where every id fails validation is reported as unavailable rather than saved.
        if (ids.Count == 0)
        {
            message = L("Workspace.SortUnavailable");
            return false;
        }

        var index = LoadIndex();
        var changed = false;
        for (var order = 0; order < ids.Count; order++)
        {
            var item = index.Items.FirstOrDefault(entry => string.Equals(entry.Id, ids[order], StringComparison.OrdinalIgnoreCase));
            if (item is not null && item.DisplayOrder != order)
            {
                item.DisplayOrder = order;
                changed = true;
            }
        }

        // The index file is rewritten only if some order actually changed, though success is
        // reported either way.
        if (changed)
        {
            SaveIndex(index);
        }

        message = L("Workspace.SortSaved");
        return true;
    }

    /// <summary>
    /// Goes through the same trash move as DeleteWorkspace and discards the message.
    /// </summary>
    public bool DeleteWorkspaceAssets(string workspaceId)
    {
        return DeleteWorkspace(workspaceId, out _);
    }

    /// <summary>
    /// Runs the one-time startup repair under a double-checked lock. The order matters: legacy
    /// files are migrated first so the index rebuild sees their new folders, and the
    /// current-workspace check runs last against the rebuilt index.
    /// </summary>
    private void EnsureStorageInitialized()
    {
        if (_storageInitialized) return;

        lock (_storageInitializationLock)
        {
            if (_storageInitialized) return;
            Directory.CreateDirectory(RootFolder);
            WorkspacePathGuard.ResolveDirectChild(RootFolder, WorkspacesFolderName);
            Directory.CreateDirectory(WorkspacesFolder);
            MigrateLegacyCurrentWorkspaceIfNeeded();
            MigrateLegacyNWorkspaceIdsIfNeeded();
            RebuildIndexFromWorkspaceFilesIfNeeded();
            EnsureAppStateHasCurrentWorkspace();
            // Set only after every step returns; an exception from one step leaves the flag false
            // so a later call tries again.
            _storageInitialized = true;
        }
    }

    /// <summary>
    /// Converts the old single-file layout into a workspace folder, index entry and current
    /// pointer, then renames the old file to a timestamped .legacy backup. Any exception is logged
    /// and the old file stays in place.
    /// </summary>
    private void MigrateLegacyCurrentWorkspaceIfNeeded()
    {
        var legacyPath = GetLegacyCurrentWorkspaceFilePath();
        if (!File.Exists(legacyPath)) return;

        try
        {
            var json = File.ReadAllText(legacyPath);
            // Reads the file directly, without the .bak fallback used elsewhere, since the legacy
            // layout is handled in one pass.
            var workspace = JsonSerializer.Deserialize<WorkspaceState>(json, _jsonOptions);
            if (workspace is null)
            {
                BackupLegacyWorkspaceFile(legacyPath);
                return;
            }

            NormalizeWorkspace(workspace);
            // Accepts an id in the current format or one the guard can convert from the legacy
            // format; anything else is moved aside without being migrated.
            if (!TryValidateWorkspaceId(workspace.Id, out var migratedWorkspaceId)
                && !WorkspacePathGuard.TryNormalizeLegacyNWorkspaceId(workspace.Id, out migratedWorkspaceId))
            {
                AddUnsafeWorkspaceWarning();
                BackupLegacyWorkspaceFile(legacyPath);
                return;
            }
            workspace.Id = migratedWorkspaceId;
            // Copies the referenced images into the new images folder before the JSON is written,
            // so the saved paths point at managed copies.
            PrepareLegacyCurrentWorkspaceReferences(workspace);

            Directory.CreateDirectory(GetWorkspaceFolderPath(workspace.Id));
            WriteJsonAtomically(GetWorkspaceFilePath(workspace.Id), JsonSerializer.Serialize(workspace, _jsonOptions));
            UpsertIndexItem(CreateIndexItem(workspace));
            SaveAppState(new AppState
            {
                CurrentWorkspaceId = workspace.Id,
                UpdatedAt = DateTime.Now
            });
            // Renaming the legacy file last means a failure earlier in the migration leaves it in
            // place.
            BackupLegacyWorkspaceFile(legacyPath);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Legacy workspace migration failed.", ex);
        }
    }

    private void BackupLegacyWorkspaceFile(string legacyPath)
    {
        try
        {
            // The backup name carries a seconds-precision timestamp; File.Move with overwrite lets
            // a same-second backup replace an earlier one.
            var backupPath = WorkspacePathGuard.ResolveDirectChild(
                WorkspacesFolder,
                $"{Path.GetFileNameWithoutExtension(LegacyCurrentWorkspaceFileName)}.legacy.{DateTime.Now:yyyyMMddHHmmss}.json");
            File.Move(legacyPath, backupPath, true);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Legacy workspace backup failed.", ex);
        }
    }

    /// <summary>
    /// Copies each legacy reference image into the workspace images folder as legacy-NNNN plus its
    /// lowercased extension, numbered from the reference's position; the first reference with
    /// ".PNG" becomes legacy-0001.png.
    /// </summary>
    private void PrepareLegacyCurrentWorkspaceReferences(WorkspaceState workspace)
    {
        var imageFolder = GetWorkspaceImageFolderPath(workspace.Id);
        Directory.CreateDirectory(imageFolder);

        for (var i = 0; i < workspace.References.Count; i++)
        {
            var item = workspace.References[i];
            // Skips empty paths, missing files, files outside the storage root and files already
            // in the trash; skipped references keep their old paths.
            if (string.IsNullOrWhiteSpace(item.SourcePath) ||
                !File.Exists(item.SourcePath) ||
                !WorkspacePathGuard.IsSafeDescendant(RootFolder, item.SourcePath) ||
                IsPathUnderTrashFolder(item.SourcePath))
            {
                continue;
            }

            var extension = Path.GetExtension(item.SourcePath);
            if (!SupportedImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var managedPath = WorkspacePathGuard.ResolveDirectChild(imageFolder, $"legacy-{i + 1:D4}{extension.ToLowerInvariant()}");
            // An existing copy is kept rather than overwritten, which lets a repeated migration
            // reuse earlier copies.
            if (!File.Exists(managedPath))
            {
                File.Copy(item.SourcePath, managedPath, false);
            }

            item.SourcePath = managedPath;
        }
    }

    /// <summary>
    /// Renames workspace folders named with the legacy id format to the current format, checks that
    /// the JSON inside agrees, rewrites its paths, and fixes the app state and index to point at
    /// the new id.
    /// </summary>
    private void MigrateLegacyNWorkspaceIdsIfNeeded()
    {
        foreach (var folder in Directory.EnumerateDirectories(WorkspacesFolder, "*", SearchOption.TopDirectoryOnly))
        {
            var folderName = Path.GetFileName(folder);
            // The trash folder is skipped silently, a folder with a current-format id needs
            // nothing, and any other name that cannot be converted is left untouched with a
            // warning.
            if (string.Equals(folderName, TrashFolderName, StringComparison.OrdinalIgnoreCase)
                || TryValidateWorkspaceId(folderName, out _)
                || !WorkspacePathGuard.TryNormalizeLegacyNWorkspaceId(folderName, out var newWorkspaceId))
            {
                if (!string.Equals(folderName, TrashFolderName, StringComparison.OrdinalIgnoreCase)
                    && !TryValidateWorkspaceId(folderName, out _))
                {
                    AddUnsafeWorkspaceWarning();
                }
                continue;
            }

            try
            {
                var oldFolder = WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, folderName);
                var newFolder = WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, newWorkspaceId);
                // An existing folder for the new id is never overwritten; the legacy folder stays
                // as it is with a warning.
                if (Directory.Exists(newFolder))
                {
                    AddStorageWarning(LocalizationService.Get("Workspace.LegacyMigrationConflict", LocalizationService.CurrentLanguage));
                    continue;
                }

                var oldJsonPath = WorkspacePathGuard.ResolveDirectChild(oldFolder, WorkspaceFileName);
                if (!TryLoadJsonFileWithBackup<WorkspaceState>(oldJsonPath, out var workspace) || workspace is null)
                {
                    AddStorageWarning(LocalizationService.Get("Workspace.LegacyMigrationFailed", LocalizationService.CurrentLanguage));
                    continue;
                }

                var isLegacyId = WorkspacePathGuard.TryNormalizeLegacyNWorkspaceId(workspace.Id, out var jsonLegacyId);
                var isNewId = TryValidateWorkspaceId(workspace.Id, out var jsonNewId);
                // The id inside the JSON, read in either format, must convert to the same new id
                // as the folder name, so a folder cannot be renamed to an id its contents do not
                // claim.
                if (!((isLegacyId && string.Equals(jsonLegacyId, newWorkspaceId, StringComparison.Ordinal))
                    || (isNewId && string.Equals(jsonNewId, newWorkspaceId, StringComparison.Ordinal))))
                {
                    AddUnsafeWorkspaceWarning();
                    AppLogService.Error("Legacy workspace id mismatch rejected. Event=workspace-legacy-id-mismatch");
                    continue;
                }

                NormalizeWorkspace(workspace);
                workspace.Id = newWorkspaceId;
                foreach (var item in workspace.References)
                {
                    // Only image paths inside the old folder are rebased, by keeping their
                    // relative part under the new folder; other paths are left unchanged.
                    if (!string.IsNullOrWhiteSpace(item.SourcePath) && WorkspacePathGuard.IsSafeDescendant(oldFolder, item.SourcePath))
                    {
                        var relativeImagePath = Path.GetRelativePath(oldFolder, Path.GetFullPath(item.SourcePath));
                        item.SourcePath = WorkspacePathGuard.ResolveDescendant(newFolder, Path.Combine(newFolder, relativeImagePath), false);
                    }
                }

                // The migrated JSON is staged inside the old folder first, so the folder move
                // carries it along and workspace.json is replaced only after the move succeeded.
                var migratedJson = JsonSerializer.Serialize(workspace, _jsonOptions);
                var stagingPath = WorkspacePathGuard.ResolveDirectChild(oldFolder, "workspace.migrated.json");
                WriteMigrationStage(stagingPath, migratedJson);
                try
                {
                    Directory.Move(oldFolder, newFolder);
                    var movedJsonPath = WorkspacePathGuard.ResolveDirectChild(newFolder, Path.GetFileName(stagingPath));
                    var finalJsonPath = WorkspacePathGuard.ResolveDirectChild(newFolder, WorkspaceFileName);
                    File.Move(movedJsonPath, finalJsonPath, true);
                }
                catch
                {
                    // On failure the folder is moved back to its old name when it was already
                    // renamed, then the exception reaches the outer catch, which logs it and
                    // continues with the next folder.
                    if (Directory.Exists(newFolder) && !Directory.Exists(oldFolder))
                    {
                        Directory.Move(newFolder, oldFolder);
                    }

                    throw;
                }

                UpdateLegacyWorkspacePointers(folderName, newWorkspaceId, oldFolder, newFolder);
                AppLogService.Info("Legacy workspace id migrated. Event=workspace-id-format");
            }
            catch (Exception ex)
            {
                AddStorageWarning(LocalizationService.Get("Workspace.LegacyMigrationFailed", LocalizationService.CurrentLanguage));
                AppLogService.Error("Legacy workspace id migration failed.", ex);
            }
        }
    }

    /// <summary>
    /// Points the current-workspace id and every index entry for the old id to the new id, and
    /// rebases index preview paths that lay inside the old folder.
    /// </summary>
    private void UpdateLegacyWorkspacePointers(string oldId, string newId, string oldFolder, string newFolder)
    {
        var appStatePath = GetAppStateFilePath();
        // Reads the app state through the backup-aware loader directly, so this step does not
        // depend on LoadAppState's id validation.
        if (TryLoadJsonFileWithBackup<AppState>(appStatePath, out var appState) && appState is not null
            && string.Equals(appState.CurrentWorkspaceId, oldId, StringComparison.OrdinalIgnoreCase))
        {
            appState.CurrentWorkspaceId = newId;
            SaveAppState(appState);
        }

        var index = LoadIndex();
        foreach (var item in index.Items.Where(item => string.Equals(item.Id, oldId, StringComparison.OrdinalIgnoreCase)))
        {
            item.Id = newId;
            if (!string.IsNullOrWhiteSpace(item.PreviewImagePath) && WorkspacePathGuard.IsSafeDescendant(oldFolder, item.PreviewImagePath))
            {
                var relativePath = Path.GetRelativePath(oldFolder, Path.GetFullPath(item.PreviewImagePath));
                item.PreviewImagePath = WorkspacePathGuard.ResolveDescendant(newFolder, Path.Combine(newFolder, relativePath), false);
            }
        }

        SaveIndex(index);
    }

    /// <summary>
    /// Deletes any stale staging file, then creates it fresh with write-through and a final
    /// Flush(true) so the content is on disk before the folder is moved. The text is written as
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static void WriteMigrationStage(string path, string json)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384, FileOptions.WriteThrough);
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        writer.Write(json);
        writer.Flush();
        stream.Flush(true);
    }

    /// <summary>
    /// Adds index entries for workspace folders that have a workspace.json but no entry, which
    /// restores listings after the index was lost or damaged.
    /// </summary>
    private void RebuildIndexFromWorkspaceFilesIfNeeded()
    {
        var index = LoadIndex();
        var knownIds = index.Items.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;

        foreach (var folder in Directory.EnumerateDirectories(WorkspacesFolder, "*", SearchOption.TopDirectoryOnly))
        {
            var workspaceId = Path.GetFileName(folder);
            if (!TryValidateWorkspaceId(workspaceId, out var safeWorkspaceId))
            {
                continue;
            }
            workspaceId = safeWorkspaceId;

            string workspacePath;
            try
            {
                workspacePath = WorkspacePathGuard.ResolveDirectChild(WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, workspaceId), WorkspaceFileName);
            }
            catch (Exception ex)
            {
                AddUnsafeWorkspaceWarning();
                AppLogService.Error("Unsafe workspace directory rejected during index rebuild.", ex);
                continue;
            }
            // Folders already listed or without a main file are left alone; the index is not
            // refreshed for known ids.
            if (!File.Exists(workspacePath) || knownIds.Contains(workspaceId))
            {
                continue;
            }

            // LoadWorkspace may also repair and rewrite the workspace and upsert its index entry;
            // the local index copy is then saved with the new item as well.
            var workspace = LoadWorkspace(workspaceId);
            if (workspace is null) continue;

            index.Items.Add(CreateIndexItem(workspace));
            knownIds.Add(workspace.Id);
            changed = true;
        }

        if (changed)
        {
            SaveIndex(index);
        }
    }

    /// <summary>
    /// Makes sure the app state points at an indexed workspace, falling back to the most recently
    /// updated one; with an empty index it leaves the app state as it is.
    /// </summary>
    private void EnsureAppStateHasCurrentWorkspace()
    {
        var appState = LoadAppState();
        var index = LoadIndex();

        if (!string.IsNullOrWhiteSpace(appState.CurrentWorkspaceId)
            && index.Items.Any(item => string.Equals(item.Id, appState.CurrentWorkspaceId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var fallback = index.Items
            .Where(item => TryValidateWorkspaceId(item.Id, out _))
            .OrderByDescending(item => item.UpdatedAt)
            .FirstOrDefault();

        if (fallback is null) return;

        appState.CurrentWorkspaceId = fallback.Id;
        appState.UpdatedAt = DateTime.Now;
        SaveAppState(appState);
    }

    /// <summary>
    /// Summarizes a workspace for the index, counting only references whose file exists inside this
    /// workspace's images folder, so blocked or missing images are not counted.
    /// </summary>
    private WorkspaceIndexItem CreateIndexItem(WorkspaceState workspace)
    {
        var referenceStates = workspace.References
            .Where(item => !string.IsNullOrWhiteSpace(item.SourcePath)
                && IsSafeWorkspaceImagePath(workspace.Id, item.SourcePath)
                && File.Exists(item.SourcePath))
            .ToList();
        // The preview is the first counted reference's image; an empty string means no preview.
        var previewPath = referenceStates.Select(item => item.SourcePath).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)) ?? string.Empty;

        return new WorkspaceIndexItem
        {
            Id = workspace.Id,
            Name = NormalizeWorkspaceNameForStorage(workspace.Name),
            ReferenceCount = referenceStates.Count,
            HiddenReferenceCount = referenceStates.Count(item => item.IsHidden),
            IsAssistModeEnabled = workspace.IsLocked,
            IsWorkspaceHidden = workspace.IsHidden,
            PreviewImagePath = previewPath,
            DisplayOrder = null,
            IsAutoSaved = true,
            CreatedAt = workspace.CreatedAt,
            UpdatedAt = workspace.UpdatedAt
        };
    }

    /// <summary>
    /// Adds a new entry or overwrites the fields of an existing one matched by id ignoring case,
    /// then saves the whole index file.
    /// </summary>
    private void UpsertIndexItem(WorkspaceIndexItem nextItem)
    {
        if (!TryValidateWorkspaceId(nextItem.Id, out var safeItemId)) { AddUnsafeWorkspaceWarning(); return; }
        nextItem.Id = safeItemId;

        var index = LoadIndex();
        var existing = index.Items.FirstOrDefault(item => string.Equals(item.Id, nextItem.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            index.Items.Add(nextItem);
        }
        else
        {
            CopyIndexItem(nextItem, existing);
        }

        SaveIndex(index);
    }

    /// <summary>
    /// Removes every entry with the id, ignoring case, and writes the index only if something was
    /// removed.
    /// </summary>
    private void RemoveIndexItem(string workspaceId)
    {
        var index = LoadIndex();
        if (index.Items.RemoveAll(item => string.Equals(item.Id, workspaceId, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            SaveIndex(index);
        }
    }

    /// <summary>
    /// A missing or unreadable index yields an empty index instead of an exception; unreadable
    /// files add a warning through the backup loader.
    /// </summary>
    private WorkspaceIndex LoadIndex()
    {
        var indexPath = GetWorkspaceIndexFilePath();
        if (!File.Exists(indexPath)) return new WorkspaceIndex();
        if (!TryLoadJsonFileWithBackup<WorkspaceIndex>(indexPath, out var index) || index is null) return new WorkspaceIndex();

        NormalizeIndex(index);
        return index;
    }

    /// <summary>
    /// Normalizing before writing keeps duplicate ids and blank names out of the stored file.
    /// </summary>
    private void SaveIndex(WorkspaceIndex index)
    {
        NormalizeIndex(index);
        Directory.CreateDirectory(WorkspacesFolder);
        WriteJsonAtomically(GetWorkspaceIndexFilePath(), JsonSerializer.Serialize(index, _jsonOptions));
    }

    /// <summary>
    /// Returns an empty state when the file is missing or unreadable. An invalid current id is
    /// blanked in the returned object, with a warning, but the file is not rewritten here.
    /// </summary>
    private AppState LoadAppState()
    {
        var appStatePath = GetAppStateFilePath();
        if (!File.Exists(appStatePath)) return new AppState();
        if (!TryLoadJsonFileWithBackup<AppState>(appStatePath, out var appState) || appState is null) return new AppState();
        if (string.IsNullOrWhiteSpace(appState.CurrentWorkspaceId)) return appState;
        if (!TryValidateWorkspaceId(appState.CurrentWorkspaceId, out var currentId))
        {
            AddUnsafeWorkspaceWarning();
            appState.CurrentWorkspaceId = string.Empty;
            return appState;
        }
        appState.CurrentWorkspaceId = currentId;
        return appState;
    }

    /// <summary>
    /// Unlike LoadAppState, an invalid current id throws here rather than being written.
    /// SchemaVersion is raised to at least 1 and UpdatedAt is always reset to now, whatever the
    /// caller set.
    /// </summary>
    private void SaveAppState(AppState appState)
    {
        if (!string.IsNullOrWhiteSpace(appState.CurrentWorkspaceId))
        {
            if (!TryValidateWorkspaceId(appState.CurrentWorkspaceId, out var currentId))
            {
                throw new InvalidDataException("Unsafe current workspace id.");
            }
            appState.CurrentWorkspaceId = currentId;
        }
        appState.SchemaVersion = Math.Max(1, appState.SchemaVersion);
        appState.UpdatedAt = DateTime.Now;
        Directory.CreateDirectory(RootFolder);
        WriteJsonAtomically(GetAppStateFilePath(), JsonSerializer.Serialize(appState, _jsonOptions));
    }

    /// <summary>
    /// Normalizes and validates, stamps UpdatedAt, writes workspace.json, refreshes the index
    /// entry, and only when makeCurrent is true records the workspace as current.
    /// </summary>
    private void SaveWorkspace(WorkspaceState workspace, bool makeCurrent)
    {
        NormalizeWorkspace(workspace);
        if (!TryValidateWorkspaceId(workspace.Id, out var safeWorkspaceId))
        {
            AddUnsafeWorkspaceWarning();
            throw new InvalidDataException("Unsafe workspace id rejected before save.");
        }
        workspace.Id = safeWorkspaceId;
        workspace.UpdatedAt = DateTime.Now;
        Directory.CreateDirectory(GetWorkspaceFolderPath(workspace.Id));
        WriteWorkspaceFile(workspace);
        UpsertIndexItem(CreateIndexItem(workspace));

        if (makeCurrent)
        {
            SaveAppState(new AppState
            {
                CurrentWorkspaceId = workspace.Id,
                UpdatedAt = DateTime.Now
            });
        }
    }

    /// <summary>
    /// Encodes the bitmap as &lt;referenceId&gt;.png in the images folder. The PNG is written to a
    /// uniquely named .tmp file and then moved over the target, so a failed encode does not leave a
    /// half-written target.
    /// </summary>
    private string SaveBitmapToWorkspace(string workspaceId, string referenceId, BitmapSource source)
    {
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var safetyReason))
        {
            throw new InvalidDataException("Unsafe bitmap source rejected: " + safetyReason);
        }
        var imageFolder = GetWorkspaceImageFolderPath(workspaceId);
        Directory.CreateDirectory(imageFolder);

        var filePath = WorkspacePathGuard.ResolveDirectChild(imageFolder, referenceId + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        var temporaryPath = WorkspacePathGuard.ResolveDirectChild(imageFolder, $"{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = File.Create(temporaryPath))
            {
                encoder.Save(stream);
            }
            File.Move(temporaryPath, filePath, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and this is a no-op;
            // after a failure it removes the partial file.
            TryDeleteFile(temporaryPath);
        }
        return filePath;
    }

    /// <summary>
    /// Keeps one snapshot per reference in images/.originals. An existing snapshot is returned
    /// unchanged, so only the first call copies the current source.
    /// </summary>
    private string EnsureOriginalSnapshot(string workspaceId, string referenceId, string currentSourcePath)
    {
        if (!TryValidateWorkspaceId(workspaceId, out var safeWorkspaceId))
        {
            throw new InvalidDataException("Unsafe workspace id rejected before original snapshot creation.");
        }
        var workspaceImageFolder = GetWorkspaceImageFolderPath(safeWorkspaceId);
        var originalImageFolder = WorkspacePathGuard.ResolveDirectChild(workspaceImageFolder, OriginalImagesFolderName);
        Directory.CreateDirectory(originalImageFolder);
        var originalPath = WorkspacePathGuard.ResolveDirectChild(originalImageFolder, referenceId + ".png");
        if (File.Exists(originalPath))
        {
            return originalPath;
        }
        // The source to snapshot must exist inside this workspace's images folder; otherwise the
        // replacement is refused with FileNotFoundException before any new image is written.
        if (string.IsNullOrWhiteSpace(currentSourcePath)
            || !WorkspacePathGuard.IsSafeDescendant(workspaceImageFolder, currentSourcePath)
            || !File.Exists(currentSourcePath))
        {
            throw new FileNotFoundException("The current reference asset is unavailable for original snapshot creation.");
        }

        var temporaryPath = WorkspacePathGuard.ResolveDirectChild(originalImageFolder, $"{Path.GetFileName(originalPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.Copy(currentSourcePath, temporaryPath, true);
            File.Move(temporaryPath, originalPath, true);
        }
        finally
        {
            TryDeleteFile(temporaryPath);
        }
        return originalPath;
    }

    /// <summary>
    /// Writes only the workspace JSON, without touching the index or UpdatedAt; LoadWorkspace uses
    /// this after repairs.
    /// </summary>
    private void WriteWorkspaceFile(WorkspaceState workspace)
    {
        NormalizeWorkspace(workspace);
        if (!TryValidateWorkspaceId(workspace.Id, out var safeWorkspaceId))
        {
            AddUnsafeWorkspaceWarning();
            throw new InvalidDataException("Unsafe workspace id rejected before write.");
        }
        workspace.Id = safeWorkspaceId;
        Directory.CreateDirectory(GetWorkspaceFolderPath(workspace.Id));
        WriteJsonAtomically(GetWorkspaceFilePath(workspace.Id), JsonSerializer.Serialize(workspace, _jsonOptions));
    }

    /// <summary>
    /// Adopts image files in the images folder that no reference points at, adding each as a new
    /// reference at the default position. Files are taken oldest first, and files that fail to load
    /// are skipped.
    /// </summary>
    private bool RestoreMissingReferencesFromImageFolder(WorkspaceState workspace)
    {
        if (!Directory.Exists(GetWorkspaceImageFolderPath(workspace.Id))) return false;

        // Paths are compared after full-path normalization and ignoring case, so different
        // spellings of one file count as the same reference.
        var existingPaths = workspace.References
            .Where(item => !string.IsNullOrWhiteSpace(item.SourcePath))
            .Select(item => NormalizePath(item.SourcePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedIds = workspace.References
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var restored = false;

        foreach (var imagePath in EnumerateWorkspaceImageFiles(workspace.Id))
        {
            var normalizedPath = NormalizePath(imagePath);
            if (existingPaths.Contains(normalizedPath))
            {
                continue;
            }

            var image = ImageFileService.TryLoadBitmapSourceFromFile(imagePath);
            if (image is null) continue;

            // The recovered id comes from the file name, so an asset named <id>.png gets its old
            // id back when that id is free.
            var referenceId = BuildRecoveredReferenceId(imagePath, usedIds);
            usedIds.Add(referenceId);
            existingPaths.Add(normalizedPath);

            var width = Math.Clamp(image.PixelWidth, 240, 520);
            workspace.References.Add(new WorkspaceReferenceState
            {
                Id = referenceId,
                SourcePath = imagePath,
                Width = width,
                Left = Math.Max(SystemParameters.WorkArea.Left + 64, SystemParameters.WorkArea.Right - width - 64),
                Top = SystemParameters.WorkArea.Top + 64,
                Opacity = 1.0,
                RightDockRestoreAvailable = false,
                IsLocked = false,
                IsHidden = false,
                CreatedAt = File.GetCreationTime(imagePath),
                UpdatedAt = File.GetLastWriteTime(imagePath)
            });
            restored = true;
        }

        if (restored)
        {
            workspace.UpdatedAt = DateTime.Now;
        }

        return restored;
    }

    /// <summary>
    /// Lists top-level files only, so the .originals subfolder is never adopted as new references.
    /// The result is lazy and reads creation times while it is enumerated.
    /// </summary>
    private IEnumerable<string> EnumerateWorkspaceImageFiles(string workspaceId)
    {
        var imageFolder = GetWorkspaceImageFolderPath(workspaceId);
        if (!Directory.Exists(imageFolder))
        {
            return Enumerable.Empty<string>();
        }

        var safeFolder = WorkspacePathGuard.ResolveDescendant(WorkspacesFolder, imageFolder, false);
        return Directory.EnumerateFiles(safeFolder, "*.*", SearchOption.TopDirectoryOnly)
            .Where(path => WorkspacePathGuard.IsSafeDescendant(imageFolder, path))
            .Where(path => SupportedImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => File.GetCreationTime(path));
    }

    /// <summary>
    /// Uses the file name without extension, or a new id when that is blank, and appends _2, _3 and
    /// so on until free; with "abc" and "abc_2" used the result is "abc_3".
    /// </summary>
    private string BuildRecoveredReferenceId(string imagePath, HashSet<string> existingIds)
    {
        var rawId = Path.GetFileNameWithoutExtension(imagePath);
        if (string.IsNullOrWhiteSpace(rawId))
        {
            rawId = Guid.NewGuid().ToString("N");
        }

        if (!existingIds.Contains(rawId))
        {
            return rawId;
        }

        var suffix = 2;
        while (existingIds.Contains($"{rawId}_{suffix}"))
        {
            suffix++;
        }

        return $"{rawId}_{suffix}";
    }

    /// <summary>
    /// Moves a file to the trash only if it lies under the workspaces folder, is not already in the
    /// trash and exists; errors are logged and swallowed so deleting a reference does not fail on
    /// its file.
    /// </summary>
    private void DeleteManagedImageFile(string path)
    {
        try
        {
            if (!IsPathUnderWorkspacesFolder(path) || IsPathUnderTrashFolder(path) || !File.Exists(path)) return;

            MoveImageFileToTrash(path);
        }
        catch (Exception ex)
        {
            AppLogService.Error("移动参考图缓存到回收区失败：" + GetSafeFileName(path), ex);
        }
    }

    /// <summary>
    /// The passed folder is replaced by a path rebuilt from the validated id, so the move always
    /// targets WorkspacesFolder/&lt;id&gt;.
    /// </summary>
    private void MoveWorkspaceFolderToTrash(string workspaceId, string folder)
    {
        if (!TryValidateWorkspaceId(workspaceId, out workspaceId))
        {
            throw new InvalidDataException("Unsafe workspace id rejected before move.");
        }

        folder = WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, workspaceId);

        var deletedWorkspacesFolder = GetDeletedWorkspacesFolderPath();
        Directory.CreateDirectory(deletedWorkspacesFolder);

        // The trash name is the id plus a millisecond timestamp, with _2, _3 and so on added if
        // that name already exists.
        var targetPath = GetUniqueDirectoryPath(WorkspacePathGuard.ResolveDirectChild(
            deletedWorkspacesFolder,
            $"{workspaceId}_{DateTime.Now:yyyyMMddHHmmssfff}"));
        Directory.Move(folder, targetPath);
        AppLogService.Info("Workspace moved to local trash. WorkspaceId=" + workspaceId + ", Target=" + Path.GetFileName(targetPath));
    }

    /// <summary>
    /// The trash file keeps its stem and extension with a millisecond timestamp between them, for
    /// example a_20240101120000123.png.
    /// </summary>
    private void MoveImageFileToTrash(string path)
    {
        path = WorkspacePathGuard.ResolveDescendant(WorkspacesFolder, path, false);
        if (IsPathUnderTrashFolder(path))
        {
            throw new InvalidDataException("The image is already inside workspace trash.");
        }

        var deletedImagesFolder = GetDeletedImagesFolderPath();
        Directory.CreateDirectory(deletedImagesFolder);

        var extension = Path.GetExtension(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        var targetPath = GetUniqueFilePath(WorkspacePathGuard.ResolveDirectChild(deletedImagesFolder, $"{stem}_{DateTime.Now:yyyyMMddHHmmssfff}{extension}"));
        File.Move(path, targetPath);
        AppLogService.Info("Reference image moved to local trash. Source=" + GetSafeFileName(path) + ", Target=" + GetSafeFileName(targetPath));
    }

    /// <summary>
    /// Returns the path itself when free, otherwise the first free path + "_2", "_3" and so on.
    /// </summary>
    private static string GetUniqueDirectoryPath(string path)
    {
        if (!Directory.Exists(path)) return path;

        var suffix = 2;
        var candidate = path + "_" + suffix;
        while (Directory.Exists(candidate))
        {
            suffix++;
            candidate = path + "_" + suffix;
        }

        return candidate;
    }

    /// <summary>
    /// Like GetUniqueDirectoryPath but puts the number before the extension: "x.png" becomes
    /// "x_2.png", then "x_3.png".
    /// </summary>
    private static string GetUniqueFilePath(string path)
    {
        if (!File.Exists(path)) return path;

        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var suffix = 2;
        var candidate = Path.Combine(folder, $"{stem}_{suffix}{extension}");
        while (File.Exists(candidate))
        {
            suffix++;
            candidate = Path.Combine(folder, $"{stem}_{suffix}{extension}");
        }

        return candidate;
    }

    /// <summary>
    /// Tries the main file, then its .bak. A good backup is returned and also copied back over the
    /// main file; each outcome other than a clean main read adds a distinct warning.
    /// </summary>
    private bool TryLoadJsonFileWithBackup<T>(string path, out T? value)
    {
        if (TryLoadJsonFile(path, out value))
        {
            return true;
        }

        var backupPath = GetJsonBackupFilePath(path);
        if (!File.Exists(backupPath))
        {
            AddStorageWarning(string.Format(L("Workspace.StorageFileUnavailableFormat"), GetSafeFileName(path)));
            return false;
        }

        if (TryLoadJsonFile(backupPath, out value))
        {
            AddStorageWarning(string.Format(L("Workspace.StorageRestoredFormat"), GetSafeFileName(path)));
            AppLogService.Info("JSON main file recovered from backup. File=" + GetSafeFileName(path) + "; Event=workspace-json-backup-recovery");
            TryRestoreJsonMain(path, backupPath);
            return true;
        }

        AddStorageWarning(string.Format(L("Workspace.StorageRecoveryFailedFormat"), GetSafeFileName(path)));
        return false;
    }

    /// <summary>
    /// Adds the message once per exact text but logs it on every call.
    /// </summary>
    private void AddStorageWarning(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        if (!_storageWarnings.Any(item => string.Equals(item, message, StringComparison.Ordinal)))
        {
            _storageWarnings.Add(message);
        }

        AppLogService.Error(message);
    }

    /// <summary>
    /// Logs and warnings carry only the file name, and a placeholder if the path cannot be parsed.
    /// </summary>
    private static string GetSafeFileName(string path)
    {
        try
        {
            return Path.GetFileName(path);
        }
        catch
        {
            return "[workspace-file]";
        }
    }

    /// <summary>
    /// Any read or parse failure becomes false with a log entry; a file holding JSON null also
    /// counts as failure.
    /// </summary>
    private bool TryLoadJsonFile<T>(string path, out T? value)
    {
        value = default;

        try
        {
            if (!File.Exists(path)) return false;

            var json = File.ReadAllText(path);
            value = JsonSerializer.Deserialize<T>(json, _jsonOptions);
            return value is not null;
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取工作区 JSON 失败。File=" + GetSafeFileName(path), ex);
            return false;
        }
    }

    /// <summary>
    /// Every JSON write passes the file's .bak path along to AtomicFileService.
    /// </summary>
    private void WriteJsonAtomically(string path, string json)
    {
        var backupPath = GetJsonBackupFilePath(path);
        AtomicFileService.WriteAllText(path, json, backupPath);
    }

    /// <summary>
    /// Writes the backup's text over the main file, passing a separate .recovery.bak path instead
    /// of the normal .bak, so the backup being read is not the path handed to the write; that
    /// recovery path is removed afterwards. Failures are only logged, since the data was already
    /// loaded.
    /// </summary>
    private void TryRestoreJsonMain(string path, string backupPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(path)
                ?? throw new InvalidDataException("JSON file has no parent directory.");
            var temporaryPath = WorkspacePathGuard.ResolveDirectChild(directory, Path.GetFileName(path) + ".recovery.bak");
            AtomicFileService.WriteAllText(path, File.ReadAllText(backupPath), temporaryPath);
            TryDeleteFile(temporaryPath);
        }
        catch (Exception ex)
        {
            AppLogService.Error("JSON backup recovery write failed. File=" + GetSafeFileName(path), ex);
        }
    }

    /// <summary>
    /// Best-effort cleanup: a file that cannot be deleted is logged, not thrown.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception deleteEx)
        {
            AppLogService.Info("Workspace temporary file cleanup failed. File=" + Path.GetFileName(path) + "; Type=" + deleteEx.GetType().Name);
        }
    }

    private string GetJsonBackupFilePath(string path)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new InvalidDataException("JSON file has no parent directory.");
        return WorkspacePathGuard.ResolveDirectChild(directory, Path.GetFileName(path) + JsonBackupExtension);
    }

    /// <summary>
    /// Used so only files inside the managed workspaces folder are ever moved to the trash.
    /// </summary>
    private bool IsPathUnderWorkspacesFolder(string path)
    {
        return WorkspacePathGuard.IsSafeDescendant(WorkspacesFolder, path);
    }

    private bool IsPathUnderTrashFolder(string path)
    {
        return WorkspacePathGuard.IsSafeDescendant(GetTrashFolderPath(), path);
    }

    private string GetAppStateFilePath()
    {
        return WorkspacePathGuard.ResolveDirectChild(RootFolder, AppStateFileName);
    }

    private string GetWorkspaceIndexFilePath()
    {
        return WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, WorkspaceIndexFileName);
    }

    private string GetLegacyCurrentWorkspaceFilePath()
    {
        return WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, LegacyCurrentWorkspaceFileName);
    }

    private string GetTrashFolderPath()
    {
        return WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, TrashFolderName);
    }

    /// <summary>
    /// Creates the .trash folder but not this subfolder; callers create it before moving into it.
    /// </summary>
    private string GetDeletedWorkspacesFolderPath()
    {
        var folder = GetTrashFolderPath();
        Directory.CreateDirectory(folder);
        return WorkspacePathGuard.ResolveDirectChild(folder, DeletedWorkspacesFolderName);
    }

    private string GetDeletedImagesFolderPath()
    {
        var folder = GetTrashFolderPath();
        Directory.CreateDirectory(folder);
        return WorkspacePathGuard.ResolveDirectChild(folder, DeletedImagesFolderName);
    }

    /// <summary>
    /// Throws InvalidDataException for an invalid id, so every id-based path getter below also
    /// throws on one.
    /// </summary>
    private string GetWorkspaceFolderPath(string workspaceId)
    {
        if (!TryValidateWorkspaceId(workspaceId, out var safeWorkspaceId)) throw new InvalidDataException("Unsafe workspace id.");
        return WorkspacePathGuard.ResolveDirectChild(WorkspacesFolder, safeWorkspaceId);
    }

    private string GetWorkspaceImageFolderPath(string workspaceId)
    {
        return WorkspacePathGuard.ResolveDirectChild(GetWorkspaceFolderPath(workspaceId), ImagesFolderName);
    }

    private string GetWorkspaceFilePath(string workspaceId)
    {
        return WorkspacePathGuard.ResolveDirectChild(GetWorkspaceFolderPath(workspaceId), WorkspaceFileName);
    }

    /// <summary>
    /// Returns an empty string when the path cannot be made absolute, so a bad path does not throw
    /// during comparisons.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            AppLogService.Info("Workspace path normalization failed. Type=" + ex.GetType().Name);
            return string.Empty;
        }
    }

    /// <summary>
    /// Stores the bare untitled base name as empty, so AssignUntitledProjectNameIfNeeded later
    /// replaces it with a numbered name.
    /// </summary>
    private static string NormalizeWorkspaceNameForStorage(string? name)
    {
        var normalized = NormalizeLegacyWorkspaceNameForDisplay(name);
        return string.Equals(normalized, "未命名工作区", StringComparison.Ordinal) ? string.Empty : normalized;
    }

    /// <summary>
    /// Maps the legacy untitled spelling to the current one; a legacy name with a suffix keeps it,
    /// so "未命名项目 (3)" becomes "未命名工作区 (3)" because the slice keeps the space.
    /// </summary>
    private static string NormalizeLegacyWorkspaceNameForDisplay(string? name)
    {
        var normalized = name?.Trim() ?? string.Empty;
        if (string.Equals(normalized, "未命名项目", StringComparison.Ordinal))
        {
            return "未命名工作区";
        }

        const string legacyPrefix = "未命名项目 ";
        if (normalized.StartsWith(legacyPrefix, StringComparison.Ordinal))
        {
            return "未命名工作区" + normalized["未命名项目".Length..];
        }

        return normalized;
    }

    /// <summary>
    /// Fills defaults every save and load relies on: ids, timestamps, a non-null reference list and
    /// a non-negative ContentRevision. Text boxes also get clamped sizes and no rotation or flips.
    /// </summary>
    private static void NormalizeWorkspace(WorkspaceState workspace)
    {
        if (string.IsNullOrWhiteSpace(workspace.Id)) workspace.Id = Guid.NewGuid().ToString("D");
        workspace.Name = NormalizeWorkspaceNameForStorage(workspace.Name);
        if (workspace.CreatedAt == default) workspace.CreatedAt = DateTime.Now;
        if (workspace.UpdatedAt == default) workspace.UpdatedAt = DateTime.Now;
        workspace.References ??= [];

        foreach (var reference in workspace.References)
        {
            if (string.IsNullOrWhiteSpace(reference.Id)) reference.Id = Guid.NewGuid().ToString("N");
            if (reference.CreatedAt == default) reference.CreatedAt = DateTime.Now;
            if (reference.UpdatedAt == default) reference.UpdatedAt = DateTime.Now;
            reference.ContentRevision = Math.Max(0, reference.ContentRevision);

            if (reference.IsTextBox)
            {
                reference.TextContent ??= string.Empty;
                // A missing size falls back to 520 by 240 before clamping, so a stored width of 0
                // becomes 520 and 100 becomes 240.
                reference.Width = Math.Clamp(reference.Width > 0 ? reference.Width : 520, 240, 1200);
                reference.Height = Math.Clamp(reference.Height > 0 ? reference.Height : 240, 120, 900);
                reference.RotationDegrees = 0;
                reference.FlipHorizontal = false;
                reference.FlipVertical = false;
            }

            // Restore positions are only kept while the right dock is collapsed; otherwise they
            // are cleared so a stale restore cannot be applied.
            if (!workspace.IsRightDockCollapsed)
            {
                reference.RightDockRestoreAvailable = false;
                reference.RightDockRestoreLeft = 0;
                reference.RightDockRestoreTop = 0;
                reference.RightDockRestoreWidth = 0;
                reference.RightDockRestoreOpacity = 0;
            }
        }
    }

    /// <summary>
    /// When any workspace has a DisplayOrder, those come first in ascending order and unordered
    /// ones follow as if ordered int.MaxValue; ties and the fully unordered case sort by normalized
    /// name, descending.
    /// </summary>
    private static IReadOnlyList<WorkspaceSummary> OrderWorkspaceSummaries(IEnumerable<WorkspaceSummary> summaries)
    {
        var ordered = summaries.ToList();
        if (ordered.Any(item => item.DisplayOrder.HasValue))
        {
            return ordered
                .OrderBy(item => item.DisplayOrder ?? int.MaxValue)
                .ThenByDescending(item => NormalizeWorkspaceNameForStorage(item.Name), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        return ordered
            .OrderByDescending(item => NormalizeWorkspaceNameForStorage(item.Name), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Raises SchemaVersion to at least 2, drops entries with blank ids and keeps one entry per id
    /// ignoring case, the one with the latest UpdatedAt.
    /// </summary>
    private static void NormalizeIndex(WorkspaceIndex index)
    {
        index.SchemaVersion = Math.Max(2, index.SchemaVersion);
        index.Items ??= [];
        index.Items = index.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.UpdatedAt).First())
            .ToList();

        foreach (var item in index.Items)
        {
            item.Name = NormalizeWorkspaceNameForStorage(item.Name);
            if (item.CreatedAt == default) item.CreatedAt = DateTime.Now;
            if (item.UpdatedAt == default) item.UpdatedAt = DateTime.Now;
        }
    }

    private static bool TryValidateWorkspaceId(string? workspaceId, out string normalizedId)
    {
        return WorkspacePathGuard.TryNormalizeWorkspaceId(workspaceId, out normalizedId);
    }

    /// <summary>
    /// Any exception, such as an invalid id making the folder lookup throw, counts as unsafe.
    /// </summary>
    private bool IsSafeWorkspaceImagePath(string workspaceId, string path)
    {
        try
        {
            return WorkspacePathGuard.IsSafeDescendant(GetWorkspaceImageFolderPath(workspaceId), path);
        }
        catch (Exception ex)
        {
            AppLogService.Info("Workspace image path rejected. Type=" + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Clears an OriginalSourcePath outside the images folder and replaces such a SourcePath with a
    /// placeholder "blocked-reference-N.unavailable" path, N being the position plus one. The
    /// reference stays in the list, but CreateIndexItem will not count it while no file exists
    /// there.
    /// </summary>
    private bool SanitizeWorkspaceReferencePaths(WorkspaceState workspace)
    {
        var changed = false;
        var imageFolder = GetWorkspaceImageFolderPath(workspace.Id);
        for (var index = 0; index < workspace.References.Count; index++)
        {
            var reference = workspace.References[index];
            if (!string.IsNullOrWhiteSpace(reference.OriginalSourcePath) && !WorkspacePathGuard.IsSafeDescendant(imageFolder, reference.OriginalSourcePath))
            {
                reference.OriginalSourcePath = string.Empty;
                changed = true;
            }
            if (!string.IsNullOrWhiteSpace(reference.SourcePath) && !WorkspacePathGuard.IsSafeDescendant(imageFolder, reference.SourcePath))
            {
                reference.SourcePath = WorkspacePathGuard.ResolveDirectChild(imageFolder, $"blocked-reference-{index + 1}.unavailable");
                changed = true;
            }
        }
        if (changed)
        {
            AddUnsafeWorkspaceWarning();
            AppLogService.Error("Unsafe workspace image path isolated. Event=workspace-reference-path");
        }
        return changed;
    }

    private void AddUnsafeWorkspaceWarning()
    {
        AddStorageWarning(LocalizationService.Get("Workspace.UnsafeRecord", LocalizationService.CurrentLanguage));
    }

    private static bool HasIndexItemChanged(WorkspaceIndexItem current, WorkspaceIndexItem next)
    {
        return !string.Equals(current.Name, next.Name, StringComparison.Ordinal)
            || current.ReferenceCount != next.ReferenceCount
            || current.HiddenReferenceCount != next.HiddenReferenceCount
            || current.IsAssistModeEnabled != next.IsAssistModeEnabled
            || current.IsWorkspaceHidden != next.IsWorkspaceHidden
            || !string.Equals(current.PreviewImagePath, next.PreviewImagePath, StringComparison.Ordinal)
            || current.IsAutoSaved != next.IsAutoSaved
            || current.CreatedAt != next.CreatedAt
            || current.UpdatedAt != next.UpdatedAt;
    }

    /// <summary>
    /// Copies every field, except that a null DisplayOrder leaves the target's order in place,
    /// which keeps the user's sort across saves.
    /// </summary>
    private static void CopyIndexItem(WorkspaceIndexItem source, WorkspaceIndexItem target)
    {
        target.Id = source.Id;
        target.Name = source.Name;
        target.ReferenceCount = source.ReferenceCount;
        target.HiddenReferenceCount = source.HiddenReferenceCount;
        target.IsAssistModeEnabled = source.IsAssistModeEnabled;
        target.IsWorkspaceHidden = source.IsWorkspaceHidden;
        target.PreviewImagePath = source.PreviewImagePath;
        if (source.DisplayOrder.HasValue) target.DisplayOrder = source.DisplayOrder;
        target.IsAutoSaved = source.IsAutoSaved;
        target.CreatedAt = source.CreatedAt;
        target.UpdatedAt = source.UpdatedAt;
    }
}

/// <summary>
/// Result of WriteReplacementAsset: the new asset path and the original snapshot path, which
/// ReplaceReferenceAsset copies onto the reference state.
/// </summary>
public sealed record ReferenceAssetWriteResult(string SourcePath, string OriginalSourcePath);
