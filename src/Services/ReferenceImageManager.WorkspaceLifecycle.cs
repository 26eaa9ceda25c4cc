/*
 * Keeps the reference images of one workspace on screen as separate windows and keeps them in step
 * with a saved WorkspaceState. Each live window is paired in _stateByWindow with the same
 * WorkspaceReferenceState object held in CurrentWorkspace.References. Commands such as import,
 * lock, hide, delete and workbench apply first change that state, then push it into the windows
 * through the visibility and lock helpers, then save through WorkspaceStore and raise
 * WorkspaceChanged. A workspace switch saves, closes every window, swaps CurrentWorkspace and
 * queues RestoreCurrentWorkspaceAsync, which decodes files on the thread pool with bounded
 * concurrency and creates windows on the dispatcher, with a restore session discarding results
 * that arrive too late. Layout edits are debounced by a 250 ms timer before saving, and the
 * temporary safe-mode workspace is never written to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Windows;

namespace PhotoAny.Services;

public sealed class ReferenceImageManager
{
    /// <summary>
    /// Debounce interval for layout saves: each RequestAutoSaveForLayoutChange restarts the timer,
    /// so a burst of moves ends in one save 250 ms after the last change.
    /// </summary>
    private const int AutoSaveDelayMilliseconds = 250;

    /// <summary>
    /// Window whose reference context menu is currently open, or null. Only one owner is tracked at
    /// a time: opening a menu on another window closes the previous one first.
    /// </summary>
    private ReferenceImageWindow? _openReferenceContextMenuOwner;
    private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// When true, CurrentWorkspace is the in-memory workspace from CreateSafeModeWorkspace and
    /// SaveCurrentWorkspace only raises WorkspaceChanged without touching the store.
    /// </summary>
    private readonly bool _useTemporarySafeModeWorkspace;
    /// <summary>
    /// Set while all windows are closed in bulk, so layout events fired by windows during closing
    /// do not start an auto-save of a half-emptied workspace.
    /// </summary>
    private bool _isSwitchingWorkspace;
    private bool _hasPendingAutoSave;
    /// <summary>
    /// Set for the length of DeleteReferenceCore so layout events fired while the deleted window
    /// closes neither queue nor flush an auto-save.
    /// </summary>
    private bool _isDeletingReference;
    /// <summary>
    /// Global visibility of all reference images, kept apart from each reference's own IsHidden
    /// flag; its Set result is used as "value changed".
    /// </summary>
    private readonly BooleanStateCoordinator _imagesVisible;
    /// <summary>
    /// Callback that persists the global visibility outside the workspace file, with a version
    /// number; user-driven changes pass version 1.
    /// </summary>
    private readonly Action<bool, int>? _persistImagesVisible;
    private AppThemeMode _themeMode;

    /// <summary>
    /// Native call used only by the diagnostic in RecoverRuntimeWindows to compare the process
    /// session with the active console session.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Looks up a localization key in the current language; used for the workspace status messages
    /// returned through out parameters.
    /// </summary>
    private static string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    /// <summary>
    /// Managed windows in stacking order: MarkAsTopMostTarget moves a window to the end,
    /// FindWindowAtScreenPoint scans from the end, and LastActiveWindow falls back to the last
    /// entry.
    /// </summary>
    private readonly List<ReferenceImageWindow> _windows = new();
    /// <summary>
    /// Live window to state map. The values are the same objects stored in
    /// CurrentWorkspace.References, so changing one changes the saved workspace; SetReferenceLocked
    /// relies on this when it finds the window by ReferenceEquals.
    /// </summary>
    private readonly Dictionary<ReferenceImageWindow, WorkspaceReferenceState> _stateByWindow = new();
    /// <summary>
    /// Opacity each reference had before trace-assist forced 0.55, keyed by reference id.
    /// SyncReferenceStateFromWindow writes this value into the saved state, so the forced opacity
    /// is not saved while an entry exists.
    /// </summary>
    private readonly Dictionary<string, double> _opacityBeforeTraceAssist = new();
    /// <summary>
    /// Ids chosen for batch move or delete, compared case-insensitively. Locked or hidden
    /// references are removed from it or drawn as unselected.
    /// </summary>
    private readonly HashSet<string> _selectedReferenceIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose delete is in progress; DeleteReferenceCore adds the id before doing any work, so a
    /// second delete of the same id during window closing returns early.
    /// </summary>
    private readonly HashSet<string> _deletingReferenceIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly WorkspaceStore _workspaceStore = new(null);
    /// <summary>
    /// Hands out one session per restore; code that touches windows after an await checks IsCurrent
    /// so an older or cancelled restore does not create windows in a newer workspace.
    /// </summary>
    private readonly RestoreGenerationCoordinator _restoreCoordinator = new();
    /// <summary>
    /// One-permit gate that runs file imports one after another, so two overlapping drops do not
    /// interleave their reference additions.
    /// </summary>
    private readonly SemaphoreSlim _importGate = new(1, 1);
    /// <summary>
    /// One-permit gate shared by in-memory imports, workbench apply and workbench save-as-new, so
    /// their asset writes do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _assetWriteGate = new(1, 1);

    /// <summary>
    /// Copied into each window at creation and pushed to existing windows by SetLayoutSnapEnabled.
    /// </summary>
    public bool IsLayoutSnapEnabled { get; private set; } = true;

    /// <summary>
    /// Loads the current workspace, or builds the safe-mode one, and settles the global visibility
    /// flag. No windows are created here; they appear only when RestoreCurrentWorkspaceAsync runs.
    /// </summary>
    public ReferenceImageManager(
        bool useTemporarySafeModeWorkspace = false,
        bool? imagesVisible = null,
        bool imagesVisibleWasPresent = false,
        int visibilityMigrationVersion = 0,
        Action<bool, int>? persistImagesVisible = null,
        AppThemeMode themeMode = AppThemeMode.System)
    {
        _useTemporarySafeModeWorkspace = useTemporarySafeModeWorkspace;
        _themeMode = themeMode;
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(AutoSaveDelayMilliseconds)
        };
        // DispatcherTimer ticks on the dispatcher of the creating thread, so the flushed save runs
        // there alongside the window events.
        _autoSaveTimer.Tick += (_, _) => FlushPendingAutoSave();
        CurrentWorkspace = useTemporarySafeModeWorkspace
            ? CreateSafeModeWorkspace()
            : _workspaceStore.LoadCurrentOrCreate();
        // Legacy migration must run before the summary update: it copies a workspace-level lock
        // onto the references, and UpdateLegacyWorkspaceLockSummary then recomputes IsLocked from
        // them.
        MigrateLegacyWorkspaceLockState(CurrentWorkspace);
        CurrentWorkspace.TraceAssistMousePassthrough = true;
        UpdateLegacyWorkspaceLockSummary();
        // The safe-mode workspace takes a fixed result (visible, version 1, unchanged), so nothing
        // is persisted; otherwise the stored flag, its presence, the stored migration version and
        // the workspace's own IsHidden decide the outcome.
        var migration = useTemporarySafeModeWorkspace
            ? new ReferenceVisibilityMigrationResult(true, 1, false)
            : ReferenceVisibilityMigration.Resolve(
                imagesVisible ?? true,
                imagesVisibleWasPresent,
                visibilityMigrationVersion,
                CurrentWorkspace.IsHidden);
        var visible = migration.Visible;
        _imagesVisible = new BooleanStateCoordinator(visible);
        _persistImagesVisible = persistImagesVisible;
        // The workspace-level IsHidden is always overwritten from the global flag, so the global
        // value wins over whatever the loaded file held.
        CurrentWorkspace.IsHidden = !visible;
        // Persist only when migration changed something, so a normal start does not rewrite the
        // setting.
        if (migration.Changed)
        {
            _persistImagesVisible?.Invoke(visible, migration.Version);
        }
    }

    /// <summary>
    /// Builds an in-memory workspace with a fixed id and no references; because the safe-mode flag
    /// short-circuits SaveCurrentWorkspace, it is never saved.
    /// </summary>
    private static WorkspaceState CreateSafeModeWorkspace()
    {
        return new WorkspaceState
        {
            Id = "safe-mode",
            Name = "Safe Mode",
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            AskBeforeExit = true,
            IsLocked = false,
            IsHidden = false,
            IsRightDockCollapsed = false,
            TraceAssistMousePassthrough = true,
            TraceAssistAutoOpacity = true,
            References = new List<WorkspaceReferenceState>()
        };
    }

    public ReferenceImageWindow? LastActiveWindow { get; private set; }

    public WorkspaceState CurrentWorkspace { get; private set; }

    /// <summary>
    /// True when at least one available reference is locked. IsGlobalLocked needs every available
    /// one locked: with three available references and one locked, trace assist is on but global
    /// lock is off.
    /// </summary>
    public bool IsTraceAssistEnabled => HasLockedReferences;

    public bool IsGlobalLocked => AreAllReferenceImagesLocked;

    public bool ImagesVisible => _imagesVisible.Value;

    public PhotoAny.Models.AppliedState VisibilityAppliedState { get; private set; }

    public PhotoAny.Models.AppliedState ClickThroughAppliedState { get; private set; }

    /// <summary>
    /// Degraded is set whenever a batch or single window apply reported a failure; either
    /// visibility or click-through being degraded counts.
    /// </summary>
    public bool HasRuntimeDegradation =>
        VisibilityAppliedState == PhotoAny.Models.AppliedState.Degraded ||
        ClickThroughAppliedState == PhotoAny.Models.AppliedState.Degraded;

    /// <summary>
    /// Also reports hidden when applying visibility degraded, because windows may not match the
    /// requested state.
    /// </summary>
    public bool IsWorkspaceHidden =>
        !ImagesVisible || VisibilityAppliedState == PhotoAny.Models.AppliedState.Degraded;

    public bool IsAllWorkspacesHidden => IsWorkspaceHidden;

    public bool IsRightDockCollapsed => CurrentWorkspace.IsRightDockCollapsed;

    public bool IsTraceAssistMousePassthroughEnabled => true;

    public bool IsTraceAssistAutoOpacityEnabled => CurrentWorkspace.TraceAssistAutoOpacity;

    public bool IsTraceOpacityEnabled => HasLockedReferences && IsTraceAssistAutoOpacityEnabled;

    /// <summary>
    /// Counts only references whose file exists, calling File.Exists per reference on every read.
    /// </summary>
    public int ReferenceCount => CurrentWorkspace.References.Count(IsReferenceAssetAvailable);

    public int HiddenReferenceCount =>
        CurrentWorkspace.References.Count(item => item.IsHidden && IsReferenceAssetAvailable(item));

    /// <summary>
    /// An empty workspace, or one whose files are all missing, reports false: all-locked needs at
    /// least one available reference.
    /// </summary>
    internal bool AreAllReferenceImagesLocked
    {
        get
        {
            var available = CurrentWorkspace.References.Where(IsReferenceAssetAvailable).ToList();
            return available.Count > 0 && available.All(item => item.IsLocked);
        }
    }

    /// <summary>
    /// Both lock queries ignore references whose source file is missing, like the counts above.
    /// </summary>
    internal bool HasLockedReferences =>
        CurrentWorkspace.References.Any(item => item.IsLocked && IsReferenceAssetAvailable(item));

    internal bool HasUnlockedReferences =>
        CurrentWorkspace.References.Any(item => !item.IsLocked && IsReferenceAssetAvailable(item));

    internal bool AreAllReferenceImagesHidden
    {
        get
        {
            var available = CurrentWorkspace.References.Where(IsReferenceAssetAvailable).ToList();
            return available.Count > 0 && available.All(item => item.IsHidden);
        }
    }

    public DateTime LastSavedAt => CurrentWorkspace.UpdatedAt;

    /// <summary>
    /// Stores the flag for future windows and pushes it to every open window.
    /// </summary>
    public void SetLayoutSnapEnabled(bool enabled)
    {
        IsLayoutSnapEnabled = enabled;
        foreach (var window in _windows)
        {
            window.IsLayoutSnapEnabled = enabled;
        }
    }

    /// <summary>
    /// Stores the theme so windows created later by CreateWindowForState receive it too, then
    /// reapplies it to a copy of the window list.
    /// </summary>
    public void ApplyThemeToWindows(AppThemeMode themeMode)
    {
        _themeMode = themeMode;
        foreach (var window in _windows.ToList())
        {
            window.ApplyThemeToUi(themeMode);
        }
    }

    public string WorkspaceFolderPath => _workspaceStore.WorkspacesFolder;

    public string TrashFolderPath => _workspaceStore.TrashFolderPath;

    /// <summary>
    /// Passes through whatever warnings the store collected since the last call.
    /// </summary>
    public IReadOnlyList<string> ConsumeStorageWarnings()
    {
        return _workspaceStore.ConsumeStorageWarnings();
    }

    public event Action<bool>? GlobalLockChanged;

    public event Action? WorkspaceChanged;

    public event Action<ImageWorkbenchRequest>? ImageWorkbenchRequested;

    public event Action<GifWorkbenchRequest>? GifWorkbenchRequested;

    public event Action<WorkspaceRestoreProgress>? WorkspaceRestoreProgressChanged;

    /// <summary>
    /// Closes the current windows, then decodes every reference file on the thread pool and opens a
    /// window for each decoded image on the dispatcher. It reports progress per reference and
    /// returns per-reference statuses with totals. Cancellation and stale sessions are turned into
    /// a result rather than an exception.
    /// </summary>
    public async Task<WorkspaceRestoreResult> RestoreCurrentWorkspaceAsync(
        CancellationToken cancellationToken = default,
        bool notifyChanged = true)
    {
        // Id and reference list are captured once, so a switch during the restore does not change
        // what is restored; the results array is indexed in parallel with this list.
        var workspaceId = CurrentWorkspace.Id;
        var session = _restoreCoordinator.Begin(workspaceId, cancellationToken);
        var token = session.Token;
        var pendingStates = CurrentWorkspace.References.ToList();
        // Falls back to the calling thread's dispatcher when there is no WPF application object.
        var dispatcher = System.Windows.Application.Current?.Dispatcher
                         ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Each reference task writes only its own slot, so the array needs no lock; slots hold the
        // decoded bitmap and the latest status.
        var decoded = new (BitmapSource? Source, WorkspaceReferenceRestoreStatus Status)[pendingStates.Count];
        // Between 1 and 4 concurrent decodes: 8 processors give 4, 2 give 2, 1 gives 1.
        var maxConcurrency = Math.Max(1, Math.Min(Environment.ProcessorCount, 4));
        var completed = 0;
        var failures = 0;
        var displayed = 0;
        var staleDiscarded = 0;
        var maxObservedConcurrency = 0;

        try
        {
            // Existing windows are closed first at Send priority so the old workspace's windows
            // are gone before new ones are added; the token can cancel this step.
            await dispatcher.InvokeAsync(CloseRuntimeWindowsForWorkspaceSwitch,
                System.Windows.Threading.DispatcherPriority.Send, token);
            // Initial event with zero done, so listeners can show the total before any decode
            // finishes.
            WorkspaceRestoreProgressChanged?.Invoke(new WorkspaceRestoreProgress(
                0, pendingStates.Count, 0, false));

            using var limiter = new RestoreConcurrencyLimiter(maxConcurrency);
            await Task.WhenAll(pendingStates.Select(async (state, index) =>
            {
                // The limiter slot covers only the file check and decode; window creation below
                // runs after the slot is released.
                using (await limiter.EnterAsync(token).ConfigureAwait(false))
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        // A blank path or absent file is recorded as Missing without trying to
                        // decode.
                        if (string.IsNullOrWhiteSpace(state.SourcePath) || !File.Exists(state.SourcePath))
                        {
                            decoded[index] = (null, WorkspaceReferenceRestoreStatus.Missing);
                        }
                        else
                        {
                            // Decoding runs on the thread pool; the helper returns null for files
                            // it cannot read, which becomes DecodeFailed.
                            var image = await Task.Run(() => ImageFileService.TryLoadBitmapSourceFromFile(state.SourcePath),
                                token).ConfigureAwait(false);
                            decoded[index] = image is null
                                ? (null, WorkspaceReferenceRestoreStatus.DecodeFailed)
                                : (image, WorkspaceReferenceRestoreStatus.Decoded);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        decoded[index] = (null, WorkspaceReferenceRestoreStatus.DecodeFailed);
                        AppLogService.Error(
                            "Reference decode failed during workspace restore. " +
                            $"Workspace={workspaceId}, Reference={state.Id}.",
                            ex);
                    }
                }

                // Records the limiter's peak so far with the lock-free maximum helper, since
                // several tasks update it at once.
                UpdateMaximum(ref maxObservedConcurrency, limiter.MaxObserved);
                if (decoded[index].Status == WorkspaceReferenceRestoreStatus.Decoded && decoded[index].Source is not null)
                {
                    // Window creation must run on the dispatcher. It runs at Background priority
                    // so input and rendering stay responsive during large restores.
                    await dispatcher.InvokeAsync(() =>
                    {
                        // If another restore started or the workspace changed meanwhile, the
                        // decoded image is dropped and counted as StaleDiscarded instead of
                        // creating a window.
                        if (!_restoreCoordinator.IsCurrent(session, CurrentWorkspace.Id))
                        {
                            decoded[index] = (null, WorkspaceReferenceRestoreStatus.StaleDiscarded);
                            Interlocked.Increment(ref staleDiscarded);
                            return;
                        }

                        // Windows are created without activation and with reveal deferred, so none
                        // appears before the final pass has applied visibility, lock state and
                        // z-order.
                        var window = CreateWindowForState(
                            decoded[index].Source!,
                            state,
                            false,
                            true);
                        // The Decoded status is replaced by the outcome of ValidateRestoredWindow.
                        decoded[index] = (
                            decoded[index].Source,
                            ValidateRestoredWindow(window, state));
                        if (decoded[index].Status is WorkspaceReferenceRestoreStatus.Visible
                            or WorkspaceReferenceRestoreStatus.OffscreenRecovered)
                        {
                            Interlocked.Increment(ref displayed);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background, token);
                }
                // WindowCreated counts as a failure because ValidateRestoredWindow returns it when
                // a window exists but visibility could not be confirmed. Masked, Visible,
                // OffscreenRecovered and StaleDiscarded are not failures.
                if (decoded[index].Status is WorkspaceReferenceRestoreStatus.WindowCreated
                    or WorkspaceReferenceRestoreStatus.NativeStyleFailed
                    or WorkspaceReferenceRestoreStatus.Missing
                    or WorkspaceReferenceRestoreStatus.DecodeFailed)
                {
                    Interlocked.Increment(ref failures);
                }

                // Completed is incremented atomically; after the ConfigureAwait(false) awaits this
                // event may be raised on a thread-pool thread, not the UI thread.
                var done = Interlocked.Increment(ref completed);
                WorkspaceRestoreProgressChanged?.Invoke(new WorkspaceRestoreProgress(
                    done, pendingStates.Count, failures, false));
            })).ConfigureAwait(false);
            // Reads the limiter's final peak once all tasks have finished.
            maxObservedConcurrency = limiter.MaxObserved;

            // Final pass on the dispatcher, skipped for a stale session: apply visibility and lock
            // state to all windows, reveal the deferred windows, then restore z-order.
            await dispatcher.InvokeAsync(() =>
            {
                if (!_restoreCoordinator.IsCurrent(session, CurrentWorkspace.Id))
                {
                    return;
                }

                ApplyVisibilityStateToAllRuntimeWindows();
                ApplyReferenceLockRuntimeState(false);
                foreach (var window in _windows.ToList())
                {
                    window.RevealAfterInitialLayout();
                }
                RestoreReferenceWindowZOrder();
                // Callers that raise WorkspaceChanged themselves, such as SwitchToWorkspace, pass
                // false to avoid a second refresh.
                if (notifyChanged)
                {
                    WorkspaceChanged?.Invoke();
                }
            }, System.Windows.Threading.DispatcherPriority.Background, token);

            // Builds one result per requested reference in the original order, pairing ids with
            // final statuses.
            var results = pendingStates
                .Select((state, i) => new WorkspaceReferenceRestoreResult(state.Id, decoded[i].Status))
                .ToList();
            // Decoded counts every status except Missing, DecodeFailed and StaleDiscarded, so a
            // reference whose window failed later still counts as decoded.
            AppLogService.Info(
                "Workspace restore summary. " +
                $"Workspace={workspaceId}, Requested={pendingStates.Count}, " +
                $"Decoded={results.Count(item => item.Status is not WorkspaceReferenceRestoreStatus.Missing and not WorkspaceReferenceRestoreStatus.DecodeFailed and not WorkspaceReferenceRestoreStatus.StaleDiscarded)}, " +
                $"WindowCreated={results.Count(item => item.Status is WorkspaceReferenceRestoreStatus.WindowCreated or WorkspaceReferenceRestoreStatus.Visible or WorkspaceReferenceRestoreStatus.Masked or WorkspaceReferenceRestoreStatus.OffscreenRecovered or WorkspaceReferenceRestoreStatus.NativeStyleFailed)}, " +
                $"Visible={displayed}, " +
                $"Masked={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Masked)}, " +
                $"OffscreenRecovered={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.OffscreenRecovered)}, " +
                $"NativeStyleFailed={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.NativeStyleFailed)}, " +
                $"Missing={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Missing)}, " +
                $"DecodeFailed={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.DecodeFailed)}, " +
                $"Cancelled={0}, StaleDiscarded={staleDiscarded}, MaxConcurrency={maxObservedConcurrency}.");
            // Logs a warning summary as an error entry only when some reference failed or was
            // discarded.
            if (failures > 0 || staleDiscarded > 0)
            {
                AppLogService.Error(
                    "Workspace restore completed with warnings. " +
                    $"Workspace={workspaceId}, Requested={pendingStates.Count}, " +
                    $"Displayed={displayed}, " +
                    $"Missing={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Missing)}, " +
                    $"DecodeFailed={results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.DecodeFailed)}, " +
                    $"StaleDiscarded={staleDiscarded}, MaxConcurrency={maxObservedConcurrency}.");
            }

            // Restored and Visible are both the displayed count, which includes
            // offscreen-recovered windows.
            return new WorkspaceRestoreResult
            {
                WorkspaceId = workspaceId,
                Total = pendingStates.Count,
                Restored = displayed,
                Decoded = results.Count(item => item.Status is not WorkspaceReferenceRestoreStatus.Missing
                    and not WorkspaceReferenceRestoreStatus.DecodeFailed and not WorkspaceReferenceRestoreStatus.StaleDiscarded),
                WindowCreated = results.Count(item => item.Status is WorkspaceReferenceRestoreStatus.WindowCreated
                    or WorkspaceReferenceRestoreStatus.Visible
                    or WorkspaceReferenceRestoreStatus.Masked
                    or WorkspaceReferenceRestoreStatus.OffscreenRecovered
                    or WorkspaceReferenceRestoreStatus.NativeStyleFailed),
                Visible = displayed,
                Masked = results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Masked),
                OffscreenRecovered = results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.OffscreenRecovered),
                Missing = results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Missing),
                DecodeFailed = results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.DecodeFailed),
                StaleDiscarded = staleDiscarded,
                NativeStyleFailed = results.Count(item => item.Status == WorkspaceReferenceRestoreStatus.NativeStyleFailed),
                MaxObservedConcurrency = maxObservedConcurrency,
                References = results
            };
        }
        catch (OperationCanceledException)
        {
            // When the cancelled session is still current, partially created windows are closed so
            // no half-restored workspace stays on screen; the close is skipped once the dispatcher
            // is shutting down.
            if (_restoreCoordinator.IsCurrent(session, CurrentWorkspace.Id) && !dispatcher.HasShutdownStarted)
            {
                try
                {
                    await dispatcher.InvokeAsync(CloseRuntimeWindowsForWorkspaceSwitch);
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Final progress event with the cancelled flag, reporting how many references finished
            // before cancellation.
            WorkspaceRestoreProgressChanged?.Invoke(new WorkspaceRestoreProgress(
                completed, pendingStates.Count, failures, true));
            // Slots still Pending or only Decoded become Cancelled; slots that already reached a
            // window status or failed keep their status.
            for (var i = 0; i < decoded.Length; i++)
            {
                if (decoded[i].Status is WorkspaceReferenceRestoreStatus.Pending
                    or WorkspaceReferenceRestoreStatus.Decoded)
                {
                    decoded[i] = (null, WorkspaceReferenceRestoreStatus.Cancelled);
                }
            }

            var cancelledResults = pendingStates
                .Select((state, index) => new WorkspaceReferenceRestoreResult(
                    state.Id,
                    decoded[index].Status))
                .ToList();
            // The Cancelled figure in the log is requested minus completed, which can differ from
            // the count of Cancelled statuses in the result.
            AppLogService.Info(
                "Workspace restore cancelled. " +
                $"Workspace={workspaceId}, Requested={pendingStates.Count}, " +
                $"Displayed={displayed}, " +
                $"Missing={decoded.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Missing)}, " +
                $"DecodeFailed={decoded.Count(item => item.Status == WorkspaceReferenceRestoreStatus.DecodeFailed)}, " +
                $"Cancelled={Math.Max(0, pendingStates.Count - completed)}, " +
                $"StaleDiscarded={staleDiscarded}, MaxConcurrency={maxObservedConcurrency}.");

            return new WorkspaceRestoreResult
            {
                WorkspaceId = workspaceId,
                Total = pendingStates.Count,
                Restored = displayed,
                Missing = decoded.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Missing),
                DecodeFailed = decoded.Count(item => item.Status == WorkspaceReferenceRestoreStatus.DecodeFailed),
                Cancelled = cancelledResults.Count(item => item.Status == WorkspaceReferenceRestoreStatus.Cancelled),
                StaleDiscarded = staleDiscarded,
                MaxObservedConcurrency = maxObservedConcurrency,
                IsCancelled = true,
                References = cancelledResults
            };
        }
        finally
        {
            // Always ends the session, whether the restore finished, was cancelled or threw, so
            // the coordinator does not keep a finished session as current.
            _restoreCoordinator.Complete(session);
        }
    }

    /// <summary>
    /// Cancels the active restore session, if any; called before switching, creating, deleting or
    /// shutting down.
    /// </summary>
    public void CancelWorkspaceRestore()
    {
        _restoreCoordinator.Cancel();
    }

    /// <summary>
    /// Lock-free maximum: if target is 2 and candidate 3, the read sees 2 and the exchange stores
    /// 3. If another thread stored 4 in between, the exchange fails, the loop rereads 4 and returns
    /// because 3 is not larger.
    /// </summary>
    private static void UpdateMaximum(ref int target, int candidate)
    {
        while (true)
        {
            var current = Volatile.Read(ref target);
            if (candidate <= current)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref target, candidate, current) == current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Starts a restore without awaiting it. The continuation runs only when the task faults, so a
    /// finished or cancelled restore is not logged here.
    /// </summary>
    private void QueueWorkspaceRestore(bool notifyChanged = true)
    {
        _ = RestoreCurrentWorkspaceAsync(notifyChanged: notifyChanged).ContinueWith(task =>
        {
            AppLogService.Error("Workspace restore background task failed.", task.Exception);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Adds a reference from an in-memory bitmap after the image policy accepts it, opens and
    /// activates its window, then saves. Rejected images are only logged.
    /// </summary>
    public void CreateFromImage(BitmapSource source)
    {
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
        {
            AppLogService.Info($"Reference image skipped by safety policy. Reason={reason}");
            return;
        }

        // The state is added to the workspace before its window exists, so the save below includes
        // it.
        var state = _workspaceStore.CreateReferenceState(CurrentWorkspace, source);
        CurrentWorkspace.References.Add(state);
        CreateWindowForState(source, state, activate: true);
        SaveCurrentWorkspace();
    }

    /// <summary>
    /// Creates a text reference from the store's new state. It loads the image at the state's
    /// SourcePath and, if that fails, renders the text at the state's width and height.
    /// </summary>
    public void CreateTextReference(string text, Rect? requestedBounds = null)
    {
        var state = _workspaceStore.CreateTextReferenceState(CurrentWorkspace, text, requestedBounds);
        CurrentWorkspace.References.Add(state);
        var source = ImageFileService.TryLoadBitmapSourceFromFile(state.SourcePath)
                     ?? TextReferenceRenderer.Render(state.TextContent, state.Width, state.Height);
        CreateWindowForState(source, state, activate: true);
        SaveCurrentWorkspace();
    }

    /// <summary>
    /// Synchronous import: unreadable files are skipped silently and the number of created
    /// references is returned. Only the first created window is activated, and all windows start
    /// with reveal deferred.
    /// </summary>
    public int ImportImages(IEnumerable<string> filePaths)
    {
        var createdCount = 0;
        var createdWindows = new List<ReferenceImageWindow>();

        foreach (var filePath in filePaths)
        {
            var image = ImageFileService.TryLoadBitmapSourceFromFile(filePath);
            if (image is null)
            {
                continue;
            }

            var state = _workspaceStore.CreateReferenceStateFromFile(CurrentWorkspace, image, filePath);
            CurrentWorkspace.References.Add(state);
            var window = CreateWindowForState(image, state, createdCount == 0, deferInitialReveal: true);
            createdWindows.Add(window);
            createdCount++;
        }

        // Two or more new windows are tiled before being revealed, so they appear already in
        // place; a single import keeps its default position.
        if (createdCount > 1)
        {
            ArrangeWindowsTiled(createdWindows, saveAfterChange: false);
        }

        // One save and one z-order pass cover the whole batch, and both are skipped when nothing
        // was created.
        if (createdCount > 0)
        {
            foreach (var window in createdWindows)
            {
                window.RevealAfterInitialLayout();
            }
            RestoreReferenceWindowZOrder();
            SaveCurrentWorkspace();
        }

        return createdCount;
    }

    /// <summary>
    /// Async import: decoding and state creation run on the thread pool under _importGate, and
    /// windows are created after the await. If the caller cancels or the workspace changes
    /// meanwhile, the prepared assets are deleted.
    /// </summary>
    public async Task<int> ImportImagesAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        // Blank paths are dropped and duplicates removed case-insensitively: "a.png", "A.PNG" and
        // "" leave one path. An empty list returns 0 before the gate is taken.
        var paths = filePaths.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0)
        {
            return 0;
        }

        await _importGate.WaitAsync(cancellationToken);
        try
        {
            // The workspace is captured so background states are built for it, and so a switch
            // during decoding can be detected afterwards by id.
            var workspace = CurrentWorkspace;
            var prepared = await Task.Run(() =>
            {
                var results = new List<(BitmapSource Image, WorkspaceReferenceState State)>();
                foreach (var filePath in paths)
                {
                    // Cancellation is checked between files, so a file already being decoded
                    // finishes and stays in the results.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        var image = ImageFileService.TryLoadBitmapSourceFromFile(filePath);
                        if (image is null)
                        {
                            continue;
                        }
                        var state = _workspaceStore.CreateReferenceStateFromFile(workspace, image, filePath);
                        results.Add((image, state));
                    }
                    catch (Exception ex)
                    {
                        AppLogService.Error("Background image import failed. File=" + Path.GetFileName(filePath), ex);
                    }
                }
                return results;
            });

            // Stale results are undone by deleting each prepared asset. A cancelled caller then
            // gets OperationCanceledException; a workspace switch without cancellation returns 0.
            if (cancellationToken.IsCancellationRequested ||
                !string.Equals(CurrentWorkspace.Id, workspace.Id, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var entry in prepared)
                {
                    _workspaceStore.DeleteReferenceAsset(entry.State);
                }
                cancellationToken.ThrowIfCancellationRequested();
                return 0;
            }

            var createdWindows = new List<ReferenceImageWindow>(prepared.Count);
            foreach (var entry in prepared)
            {
                // Back on the awaiting context, states and windows are added in path order, and
                // only the first window is activated.
                CurrentWorkspace.References.Add(entry.State);
                var window = CreateWindowForState(
                    entry.Image,
                    entry.State,
                    activate: createdWindows.Count == 0,
                    deferInitialReveal: true);
                createdWindows.Add(window);
            }

            if (createdWindows.Count > 1)
            {
                ArrangeWindowsTiled(createdWindows, saveAfterChange: false);
            }

            foreach (var window in createdWindows)
            {
                window.RevealAfterInitialLayout();
            }

            if (createdWindows.Count > 0)
            {
                RestoreReferenceWindowZOrder();
                SaveCurrentWorkspace();
            }

            return createdWindows.Count;
        }
        finally
        {
            // Released in finally so a thrown cancellation or failure does not block later
            // imports.
            _importGate.Release();
        }
    }


    /// <summary>
    /// For the current workspace this is the normal import with windows. For another workspace the
    /// file is loaded, states are appended and the file is saved without opening windows; an
    /// unloadable workspace yields 0.
    /// </summary>
    public int ImportImagesToWorkspace(string workspaceId, IEnumerable<string> filePaths)
    {
        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return ImportImages(filePaths);
        }

        var targetWorkspace = _workspaceStore.LoadWorkspace(workspaceId);
        if (targetWorkspace is null)
        {
            return 0;
        }

        var importedCount = 0;
        foreach (var filePath in filePaths)
        {
            var image = ImageFileService.TryLoadBitmapSourceFromFile(filePath);
            if (image is null)
            {
                continue;
            }

            var state = _workspaceStore.CreateReferenceStateFromFile(targetWorkspace, image, filePath);
            targetWorkspace.References.Add(state);
            importedCount++;
        }

        // The target workspace is written only when at least one image was added.
        if (importedCount > 0)
        {
            _workspaceStore.SaveWorkspaceState(targetWorkspace);
        }

        return importedCount;
    }

    /// <summary>
    /// Same batch flow as ImportImages for in-memory bitmaps: null entries and images rejected by
    /// the policy are skipped, and the number added is returned.
    /// </summary>
    public int CreateFromImages(IEnumerable<BitmapSource> sources)
    {
        var createdCount = 0;
        var createdWindows = new List<ReferenceImageWindow>();

        foreach (var source in sources)
        {
            if (source is null)
            {
                continue;
            }

            if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
            {
                AppLogService.Info($"Imported image skipped by safety policy. Reason={reason}");
                continue;
            }

            var state = _workspaceStore.CreateReferenceState(CurrentWorkspace, source);
            CurrentWorkspace.References.Add(state);
            var window = CreateWindowForState(source, state, createdCount == 0, deferInitialReveal: true);
            createdWindows.Add(window);
            createdCount++;
        }

        if (createdCount > 1)
        {
            ArrangeWindowsTiled(createdWindows, saveAfterChange: false);
        }

        if (createdCount > 0)
        {
            foreach (var window in createdWindows)
            {
                window.RevealAfterInitialLayout();
            }
            RestoreReferenceWindowZOrder();
            SaveCurrentWorkspace();
        }

        return createdCount;
    }

    /// <summary>
    /// Async form of CreateFromImages. The policy check and state creation run on the thread pool
    /// under _assetWriteGate, which it shares with the workbench writes, and stale results are
    /// deleted as in ImportImagesAsync.
    /// </summary>
    public async Task<int> CreateFromImagesAsync(
        IEnumerable<BitmapSource> sources,
        CancellationToken cancellationToken = default)
    {
        // Nulls are removed and the sequence is materialized before any awaiting, so the
        // background task iterates a fixed list.
        var materialized = sources.Where(source => source is not null).ToList();
        if (materialized.Count == 0)
        {
            return 0;
        }

        await _assetWriteGate.WaitAsync(cancellationToken);
        try
        {
            var workspace = CurrentWorkspace;
            var prepared = await Task.Run(() =>
            {
                var results = new List<(BitmapSource Source, WorkspaceReferenceState State)>();
                foreach (var source in materialized)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
                        {
                            AppLogService.Info($"Imported image skipped by safety policy. Reason={reason}");
                            continue;
                        }
                        results.Add((source, _workspaceStore.CreateReferenceState(workspace, source)));
                    }
                    catch (Exception ex)
                    {
                        AppLogService.Error("Background in-memory image import failed.", ex);
                    }
                }
                return results;
            });

            if (cancellationToken.IsCancellationRequested ||
                !string.Equals(CurrentWorkspace.Id, workspace.Id, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var entry in prepared)
                {
                    _workspaceStore.DeleteReferenceAsset(entry.State);
                }
                cancellationToken.ThrowIfCancellationRequested();
                return 0;
            }

            var createdWindows = new List<ReferenceImageWindow>(prepared.Count);
            foreach (var entry in prepared)
            {
                CurrentWorkspace.References.Add(entry.State);
                createdWindows.Add(CreateWindowForState(
                    entry.Source,
                    entry.State,
                    createdWindows.Count == 0,
                    deferInitialReveal: true));
            }
            if (createdWindows.Count > 1)
            {
                ArrangeWindowsTiled(createdWindows, saveAfterChange: false);
            }
            foreach (var window in createdWindows)
            {
                window.RevealAfterInitialLayout();
            }
            if (createdWindows.Count > 0)
            {
                RestoreReferenceWindowZOrder();
                SaveCurrentWorkspace();
            }

            return createdWindows.Count;
        }
        finally
        {
            _assetWriteGate.Release();
        }
    }

    /// <summary>
    /// Replaces a reference's image from the workbench synchronously. It fails with a localized
    /// message when the workspace changed, the reference is gone or the policy rejects the bitmap;
    /// otherwise it rewrites the asset, updates any open window and saves.
    /// </summary>
    public bool ApplyWorkbenchImage(
        string workspaceId,
        string referenceId,
        BitmapSource source,
        out string message)
    {
        if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            message = LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage);
            return false;
        }

        var state = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            message = LocalizationService.Get("ImageWorkbench.ReferenceMissing", LocalizationService.CurrentLanguage);
            return false;
        }

        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
        {
            AppLogService.Info($"Workbench apply rejected by image safety policy. Reason={reason}");
            message = LocalizationService.Get("ImageWorkbench.UnsafeImage", LocalizationService.CurrentLanguage);
            return false;
        }

        try
        {
            _workspaceStore.ReplaceReferenceAsset(CurrentWorkspace, state, source);
            // FirstOrDefault on a dictionary yields a default pair when nothing matches, so Key is
            // null and the window update below is skipped for references without a window.
            var window = _stateByWindow.FirstOrDefault(pair => string.Equals(
                pair.Value.Id,
                referenceId,
                StringComparison.OrdinalIgnoreCase)).Key;
            window?.ReplaceSourceBitmap(source);
            SaveCurrentWorkspace();
            message = LocalizationService.Get("ImageWorkbench.ApplySucceeded", LocalizationService.CurrentLanguage);
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Workbench failed to replace reference asset. ReferenceId=" + referenceId, ex);
            message = LocalizationService.Get("ImageWorkbench.SaveFailed", LocalizationService.CurrentLanguage);
            return false;
        }
    }

    /// <summary>
    /// Async workbench apply. Checks run before the gate; the asset is written on the thread pool;
    /// then the workspace and reference are checked again, because either may have changed while
    /// the write was running.
    /// </summary>
    public async Task<(bool Success, string Message)> ApplyWorkbenchImageAsync(
        string workspaceId,
        string referenceId,
        BitmapSource source,
        CancellationToken cancellationToken = default)
    {
        if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return (false, LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage));
        }

        var state = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            return (false, LocalizationService.Get("ImageWorkbench.ReferenceMissing", LocalizationService.CurrentLanguage));
        }

        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
        {
            AppLogService.Info($"Workbench apply rejected by image safety policy. Reason={reason}");
            return (false, LocalizationService.Get("ImageWorkbench.UnsafeImage", LocalizationService.CurrentLanguage));
        }

        await _assetWriteGate.WaitAsync(cancellationToken);
        try
        {
            // Paths are copied before Task.Run so the background write does not read the state
            // object while the UI thread may be changing it.
            var originalSourcePath = state.OriginalSourcePath;
            var currentSourcePath = state.SourcePath;
            var replacement = await Task.Run(() =>
                _workspaceStore.WriteReplacementAsset(
                    workspaceId,
                    referenceId,
                    currentSourcePath,
                    originalSourcePath,
                    source), cancellationToken);

            // A switch during the write leaves the written file in place and reports
            // WorkspaceChanged without touching the new workspace.
            if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
            {
                return (false, LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage));
            }

            // The state is looked up again, since the reference may have been deleted during the
            // write.
            state = CurrentWorkspace.References.FirstOrDefault(item =>
                string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
            if (state is null)
            {
                return (false, LocalizationService.Get("ImageWorkbench.ReferenceMissing", LocalizationService.CurrentLanguage));
            }

            state.OriginalSourcePath = replacement.OriginalSourcePath;
            state.SourcePath = replacement.SourcePath;
            // Revision goes up by one and a negative value is treated as 0: -1 becomes 1 and 3
            // becomes 4.
            state.ContentRevision = Math.Max(0, state.ContentRevision) + 1;
            state.UpdatedAt = DateTime.Now;
            var window = _stateByWindow.FirstOrDefault(pair => string.Equals(
                pair.Value.Id,
                referenceId,
                StringComparison.OrdinalIgnoreCase)).Key;
            window?.ReplaceSourceBitmap(source);
            SaveCurrentWorkspace();
            return (true, LocalizationService.Get("ImageWorkbench.ApplySucceeded", LocalizationService.CurrentLanguage));
        }
        catch (Exception ex)
        {
            AppLogService.Error("Workbench failed to replace reference asset asynchronously. ReferenceId=" + referenceId, ex);
            return (false, LocalizationService.Get("ImageWorkbench.SaveFailed", LocalizationService.CurrentLanguage));
        }
        finally
        {
            _assetWriteGate.Release();
        }
    }

    /// <summary>
    /// Synchronous save-as-new. It checks the workspace id and the policy, then goes through
    /// CreateFromImage, which runs the policy check again and saves.
    /// </summary>
    public bool SaveWorkbenchImageAsNew(string workspaceId, BitmapSource source, out string message)
    {
        if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            message = LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage);
            return false;
        }

        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
        {
            AppLogService.Info($"Workbench save-as-new rejected by image safety policy. Reason={reason}");
            message = LocalizationService.Get("ImageWorkbench.UnsafeImage", LocalizationService.CurrentLanguage);
            return false;
        }

        try
        {
            CreateFromImage(source);
            message = LocalizationService.Get("ImageWorkbench.SaveAsNewSucceeded", LocalizationService.CurrentLanguage);
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Workbench failed to create a new reference.", ex);
            message = LocalizationService.Get("ImageWorkbench.SaveFailed", LocalizationService.CurrentLanguage);
            return false;
        }
    }

    /// <summary>
    /// Async save-as-new: the asset is created on the thread pool under _assetWriteGate. If the
    /// workspace changed meanwhile, the new asset is deleted and no reference is added; on success
    /// the new reference id is returned.
    /// </summary>
    public async Task<(bool Success, string Message, string? ReferenceId)> SaveWorkbenchImageAsNewAsync(
        string workspaceId,
        BitmapSource source,
        CancellationToken cancellationToken = default)
    {
        if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return (false, LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage), null);
        }
        if (!ImageSafetyPolicy.IsBitmapSourceAllowed(source, out var reason))
        {
            AppLogService.Info($"Workbench save-as-new rejected by image safety policy. Reason={reason}");
            return (false, LocalizationService.Get("ImageWorkbench.UnsafeImage", LocalizationService.CurrentLanguage), null);
        }

        await _assetWriteGate.WaitAsync(cancellationToken);
        try
        {
            var workspace = CurrentWorkspace;
            var state = await Task.Run(() => _workspaceStore.CreateReferenceState(workspace, source), cancellationToken);
            if (!string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
            {
                _workspaceStore.DeleteReferenceAsset(state);
                return (false, LocalizationService.Get("ImageWorkbench.WorkspaceChanged", LocalizationService.CurrentLanguage), null);
            }
            CurrentWorkspace.References.Add(state);
            CreateWindowForState(source, state, activate: true);
            SaveCurrentWorkspace();
            return (true, LocalizationService.Get("ImageWorkbench.SaveAsNewSucceeded", LocalizationService.CurrentLanguage), state.Id);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Workbench failed to create a new reference asynchronously.", ex);
            return (false, LocalizationService.Get("ImageWorkbench.SaveFailed", LocalizationService.CurrentLanguage), null);
        }
        finally
        {
            _assetWriteGate.Release();
        }
    }

    /// <summary>
    /// True only when the id belongs to the current workspace and a reference with that id exists,
    /// both compared case-insensitively.
    /// </summary>
    public bool ContainsReference(string workspaceId, string referenceId)
    {
        return string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase) &&
               CurrentWorkspace.References.Any(item => string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the open window's bitmap when there is one and otherwise loads the file. It returns
    /// false when the reference or its image is missing, and passes workspace and reference ids on
    /// so a later apply can check they still match.
    /// </summary>
    public bool RequestImageWorkbench(string referenceId, ImageWorkbenchTab initialTab)
    {
        var state = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            return false;
        }

        var source = _stateByWindow.FirstOrDefault(pair => string.Equals(
                pair.Value.Id,
                referenceId,
                StringComparison.OrdinalIgnoreCase)).Key?.SourceBitmap
            ?? ImageFileService.TryLoadBitmapSourceFromFile(state.SourcePath);
        if (source is null)
        {
            return false;
        }

        ImageWorkbenchRequested?.Invoke(new ImageWorkbenchRequest(
            CurrentWorkspace.Id,
            state.Id,
            source,
            initialTab,
            state.SourcePath));
        return true;
    }

    /// <summary>
    /// Same lookup as the workbench requests: the live window bitmap first, then the file, and null
    /// when the reference is unknown or unreadable.
    /// </summary>
    private BitmapSource? ResolveReferenceSource(string referenceId)
    {
        var state = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            return null;
        }

        var window = _stateByWindow.FirstOrDefault(pair =>
            string.Equals(pair.Value.Id, referenceId, StringComparison.OrdinalIgnoreCase)).Key;
        return window?.SourceBitmap ?? ImageFileService.TryLoadBitmapSourceFromFile(state.SourcePath);
    }

    /// <summary>
    /// Runs from a window's context menu event. The workspace id is captured before processing so
    /// the async save-as-new rejects the result if the workspace changed meanwhile. The filter runs
    /// on the thread pool with fixed parameter values.
    /// </summary>
    private async Task GenerateLineArtReferenceAsync(string referenceId)
    {
        var workspaceId = CurrentWorkspace.Id;
        var source = ResolveReferenceSource(referenceId);
        if (source is null)
        {
            return;
        }

        try
        {
            var rendered = await Task.Run(
                () => LineArtProcessor.Apply(source, contourThreshold: 58d, edgeExpansion: 64d));
            await SaveWorkbenchImageAsNewAsync(workspaceId, rendered);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Generating a line-art reference from the context menu failed.", ex);
        }
    }

    /// <summary>
    /// The palette analysis runs on the thread pool without cancellation; the card is rendered
    /// after the await and saved as a new reference in the captured workspace.
    /// </summary>
    private async Task GenerateColorPaletteReferenceAsync(string referenceId)
    {
        var workspaceId = CurrentWorkspace.Id;
        var source = ResolveReferenceSource(referenceId);
        if (source is null)
        {
            return;
        }

        try
        {
            var palette = await Task.Run(() => ColorPaletteProcessor.Analyze(source, 8, CancellationToken.None));
            var rendered = ColorPaletteProcessor.RenderCard(palette);
            await SaveWorkbenchImageAsNewAsync(workspaceId, rendered);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Generating a color-palette reference from the context menu failed.", ex);
        }
    }

    /// <summary>
    /// Same lookup as RequestImageWorkbench, but the request carries only the tab, path and bitmap,
    /// with no workspace or reference id.
    /// </summary>
    public bool RequestGifWorkbench(string referenceId, GifWorkbenchTab initialTab)
    {
        var state = CurrentWorkspace.References.FirstOrDefault(
            item => string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            return false;
        }

        var source = _stateByWindow.FirstOrDefault(
                pair => string.Equals(pair.Value.Id, referenceId, StringComparison.OrdinalIgnoreCase)).Key?.SourceBitmap
            ?? ImageFileService.TryLoadBitmapSourceFromFile(state.SourcePath);
        if (source is null)
        {
            return false;
        }

        GifWorkbenchRequested?.Invoke(new GifWorkbenchRequest(initialTab, state.SourcePath, source));
        return true;
    }

    /// <summary>
    /// Both public entry points call the same docking routine; the second returns only the number
    /// of windows moved.
    /// </summary>
    public (ReferenceRightDockToggleOutcome Outcome, int Count) ToggleVisibleReferencesRightDock()
    {
        return CollapseVisibleReferencesToRightEdge();
    }

    public int DockVisibleReferencesToRightEdge()
    {
        return CollapseVisibleReferencesToRightEdge().Count;
    }

    /// <summary>
    /// Scans from the end of _windows, where the most recently touched windows are, and skips
    /// invisible ones, so the hit nearest the top wins.
    /// </summary>
    public ReferenceImageWindow? FindWindowAtScreenPoint(int x, int y)
    {
        for (var i = _windows.Count - 1; i >= 0; i--)
        {
            var window = _windows[i];
            if (!window.IsVisible)
            {
                continue;
            }

            if (window.ContainsScreenPoint(x, y))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// Locked windows are told not to receive the pointer, so their context menu is opened from a
    /// global mouse hook through this method. It works only for a visible, locked, not individually
    /// hidden reference and reports whether the menu opened.
    /// </summary>
    internal bool OpenLockedReferenceContextMenuAtScreenPoint(int x, int y)
    {
        if (!ImagesVisible)
        {
            return false;
        }

        var window = FindWindowAtScreenPoint(x, y);
        if (window is null ||
            !_stateByWindow.TryGetValue(window, out var state) ||
            state.IsHidden ||
            !state.IsLocked)
        {
            return false;
        }

        // Any other open menu is closed and the window is brought to the top before its menu
        // opens.
        CloseOpenReferenceContextMenu();
        MarkAsTopMostTarget(window);
        window.OpenContextMenuFromGlobalHook();
        return window.IsReferenceContextMenuOpen;
    }

    /// <summary>
    /// True when the tracked menu belongs to a locked window and the pointer is over it; used to
    /// decide whether a global click landed on the menu.
    /// </summary>
    internal bool IsOpenLockedReferenceContextMenuMouseOver =>
        _openReferenceContextMenuOwner is not null &&
        _openReferenceContextMenuOwner.IsLocked &&
        _openReferenceContextMenuOwner.IsReferenceContextMenuOpen &&
        _openReferenceContextMenuOwner.IsReferenceContextMenuMouseOver;

    /// <summary>
    /// After a global mouse-down, the close is queued at ContextIdle so pending input is handled
    /// first. The menu closes only if the same owner still has it open, is still locked and the
    /// pointer is not over it.
    /// </summary>
    internal void QueueCloseOpenLockedReferenceContextMenuAfterMouseDown()
    {
        var owner = _openReferenceContextMenuOwner;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (owner is null || dispatcher is null)
        {
            return;
        }

        dispatcher.BeginInvoke(new Action(() =>
        {
            if (owner.IsLocked &&
                ReferenceEquals(_openReferenceContextMenuOwner, owner) &&
                owner.IsReferenceContextMenuOpen &&
                !owner.IsReferenceContextMenuMouseOver)
            {
                CloseOpenReferenceContextMenu();
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// While images are globally hidden, no overlay is shown and the callback receives 0. Otherwise
    /// the overlay's completion selects by screen rectangle and passes on the count.
    /// </summary>
    public void BeginReferenceBoxSelection(Action<int>? completed = null)
    {
        if (!ImagesVisible)
        {
            completed?.Invoke(0);
            return;
        }

        var overlay = new ReferenceSelectionOverlayWindow();
        overlay.SelectionCompleted += (_, args) =>
        {
            var count = SelectReferencesInScreenRect(args.ScreenBounds);
            completed?.Invoke(count);
        };
        overlay.Show();
        overlay.Activate();
    }

    /// <summary>
    /// Replaces the whole selection. A rectangle under 4 px wide or high, such as a 2x50 drag,
    /// clears it and selects nothing. Otherwise it picks visible, not hidden, unlocked windows
    /// whose layout bounds intersect the rectangle.
    /// </summary>
    public int SelectReferencesInScreenRect(Rect screenBounds)
    {
        _selectedReferenceIds.Clear();
        if (screenBounds.Width < 4 || screenBounds.Height < 4)
        {
            ApplyReferenceSelectionVisuals();
            return 0;
        }

        foreach (var window in _windows.ToList())
        {
            if (!window.IsVisible ||
                !_stateByWindow.TryGetValue(window, out var state) ||
                state.IsHidden ||
                state.IsLocked)
            {
                continue;
            }

            if (screenBounds.IntersectsWith(window.GetLayoutBounds()))
            {
                _selectedReferenceIds.Add(window.ReferenceId);
            }
        }

        ApplyReferenceSelectionVisuals();
        return _selectedReferenceIds.Count;
    }

    public bool HasSelectedReferences => _selectedReferenceIds.Count > 0;

    /// <summary>
    /// Skips the visual refresh when nothing is selected.
    /// </summary>
    public void ClearReferenceSelection()
    {
        if (_selectedReferenceIds.Count == 0)
        {
            return;
        }

        _selectedReferenceIds.Clear();
        ApplyReferenceSelectionVisuals();
    }

    /// <summary>
    /// Deletes only selected ids still present in the workspace, after a danger confirmation. Each
    /// DeleteReference raises WorkspaceChanged, and one more is raised at the end; cancelling the
    /// dialog keeps the selection.
    /// </summary>
    public bool DeleteSelectedReferencesWithConfirmation(Window? owner = null)
    {
        var selectedIds = CurrentWorkspace.References
            .Where(reference => _selectedReferenceIds.Contains(reference.Id))
            .Select(reference => reference.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selectedIds.Count == 0)
        {
            ClearReferenceSelection();
            return false;
        }

        var language = LocalizationService.CurrentLanguage;
        // One item uses the single-reference title and text; more use the count format, e.g. 3
        // selected fills the format with 3.
        var title = selectedIds.Count == 1
            ? LocalizationService.Get("ReferenceList.DeleteTitle", language)
            : LocalizationService.Get("ReferenceSelection.DeleteSelectedTitle", language);
        var message = selectedIds.Count == 1
            ? LocalizationService.Get("ReferenceList.DeleteConfirm", language)
            : string.Format(
                LocalizationService.Get("ReferenceSelection.DeleteSelectedConfirmFormat", language),
                selectedIds.Count);
        // The dialog owner falls back from the given window to the last active reference window
        // and then to the main window.
        if (!AppDialogService.ShowConfirm(
                owner ?? LastActiveWindow ?? System.Windows.Application.Current?.MainWindow,
                title,
                message,
                LocalizationService.Get("Buttons.Delete", language),
                LocalizationService.Get("Buttons.Cancel", language),
                danger: true))
        {
            return false;
        }

        foreach (var referenceId in selectedIds)
        {
            _ = DeleteReference(referenceId, out _);
        }
        _selectedReferenceIds.Clear();
        ApplyReferenceSelectionVisuals();
        WorkspaceChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Applies a wheel step to the topmost visible window under the point and brings it to the top;
    /// returns false when no window is hit.
    /// </summary>
    public bool AdjustOpacityAtScreenPoint(int x, int y, int wheelDelta, double opacityStep)
    {
        var window = FindWindowAtScreenPoint(x, y);
        if (window is null || !window.IsVisible)
        {
            return false;
        }

        MarkAsTopMostTarget(window);
        window.AdjustOpacityByWheelDelta(wheelDelta, opacityStep);
        return true;
    }

    /// <summary>
    /// Sets one opacity, clamped to 0.15..1.0 (0.05 becomes 0.15), on every reference, including
    /// ones without windows, and returns their count.
    /// </summary>
    public int SetCurrentWorkspaceReferenceOpacity(double opacity)
    {
        var clamped = Math.Clamp(opacity, 0.15, 1.0);
        var changedCount = 0;
        foreach (var state in CurrentWorkspace.References)
        {
            state.Opacity = clamped;
            state.UpdatedAt = DateTime.Now;
            changedCount++;
        }

        foreach (var pair in _stateByWindow.ToList())
        {
            pair.Value.Opacity = clamped;
            // A locked window under auto-opacity stays at 0.55 on screen; the new value is stored
            // as its pre-trace-assist opacity, so unlocking shows it.
            if (pair.Value.IsLocked && CurrentWorkspace.TraceAssistAutoOpacity)
            {
                _opacityBeforeTraceAssist[pair.Key.ReferenceId] = clamped;
                pair.Key.SetOpacity(0.55, showToast: false);
            }
            else
            {
                pair.Key.SetOpacity(clamped, showToast: false);
            }
        }

        // Saves without raising WorkspaceChanged.
        SaveCurrentWorkspace(false);
        return changedCount;
    }

    /// <summary>
    /// If every available reference is locked, all are unlocked; otherwise all are locked. With 2
    /// of 3 locked, the toggle locks the third.
    /// </summary>
    public bool ToggleTraceAssist()
    {
        return SetAllReferenceImagesLocked(!AreAllReferenceImagesLocked);
    }

    public void ToggleGlobalLock()
    {
        ToggleTraceAssist();
    }

    /// <summary>
    /// 打开描图辅助模式。等同于 <see cref="ToggleTraceAssist"/> 的强制语义。
    /// </summary>
    public void LockAll()
    {
        SetAllReferenceImagesLocked(true);
    }

    /// <summary>
    /// 退出描图辅助模式。等同于 <see cref="ToggleTraceAssist"/> 的强制语义。
    /// </summary>
    public void UnlockAll()
    {
        SetAllReferenceImagesLocked(false);
    }

    /// <summary>
    /// Same as LockAll or UnlockAll chosen by the argument; the changed result is discarded.
    /// </summary>
    public void SetGlobalLocked(bool locked)
    {
        SetAllReferenceImagesLocked(locked);
    }

    /// <summary>
    /// For the current workspace this locks or unlocks every reference live. For another workspace
    /// it edits and saves the stored file directly; that workspace is marked locked only if it has
    /// references.
    /// </summary>
    public bool SetWorkspaceAssistMode(string workspaceId, bool enabled, out string message)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            message = L("Workspace.IdRequiredAssist");
            return false;
        }

        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            SetAllReferenceImagesLocked(enabled);
            message = L(enabled ? "Workspace.CurrentLocked" : "Workspace.CurrentUnlocked");
            return true;
        }

        var targetWorkspace = _workspaceStore.LoadWorkspace(workspaceId);
        if (targetWorkspace is null)
        {
            message = L("Workspace.TargetUnavailableAssist");
            return false;
        }

        foreach (var reference in targetWorkspace.References)
        {
            reference.IsLocked = enabled;
            reference.UpdatedAt = DateTime.Now;
        }

        targetWorkspace.IsLocked = enabled && targetWorkspace.References.Count > 0;
        targetWorkspace.TraceAssistMousePassthrough = true;
        targetWorkspace.UpdatedAt = DateTime.Now;
        _workspaceStore.SaveWorkspaceState(targetWorkspace);
        WorkspaceChanged?.Invoke();
        message = L(enabled ? "Workspace.TargetLocked" : "Workspace.TargetUnlocked");
        return true;
    }

    /// <summary>
    /// All four hide and show methods below act on the one global visibility flag and save the
    /// change.
    /// </summary>
    public bool ToggleWorkspaceHidden()
    {
        return SetImagesVisibility(!ImagesVisible, true);
    }

    public void ToggleTraceAutoOpacityConfig()
    {
        SetTraceAutoOpacityConfig(!CurrentWorkspace.TraceAssistAutoOpacity);
    }

    /// <summary>
    /// No-op when unchanged. Otherwise the lock state is reapplied, so locked windows drop to 0.55
    /// or return to their earlier opacity at once.
    /// </summary>
    public void SetTraceAutoOpacityConfig(bool enabled)
    {
        if (CurrentWorkspace.TraceAssistAutoOpacity == enabled)
        {
            return;
        }

        CurrentWorkspace.TraceAssistAutoOpacity = enabled;
        ApplyReferenceLockRuntimeState(showToast: false);
        SaveCurrentWorkspace();
    }

    public bool SetWorkspaceHidden(bool hidden)
    {
        return SetImagesVisibility(!hidden, true);
    }

    public bool ToggleAllWorkspacesHidden()
    {
        return SetImagesVisibility(!ImagesVisible, true);
    }

    public bool SetAllWorkspacesHidden(bool hidden)
    {
        return SetImagesVisibility(!hidden, true);
    }

    /// <summary>
    /// Resets workspace display flags and every reference to unlocked and unhidden, clears
    /// right-dock restore data, and persists global visibility as true with version 1.
    /// </summary>
    public void ResetCurrentWorkspaceDisplayPreferencesToDefault()
    {
        CurrentWorkspace.IsLocked = false;
        _imagesVisible.Set(true);
        CurrentWorkspace.IsHidden = false;
        _persistImagesVisible?.Invoke(true, 1);
        CurrentWorkspace.IsRightDockCollapsed = false;
        CurrentWorkspace.TraceAssistMousePassthrough = true;
        CurrentWorkspace.TraceAssistAutoOpacity = true;
        CurrentWorkspace.AskBeforeExit = true;

        foreach (var state in CurrentWorkspace.References)
        {
            state.IsLocked = false;
            state.IsHidden = false;
            ClearRightDockRestoreState(state);
            state.UpdatedAt = DateTime.Now;
        }

        foreach (var pair in _stateByWindow.ToList())
        {
            pair.Value.IsLocked = false;
            pair.Value.IsHidden = false;
            // Unlocked windows get their stored pre-trace-assist opacity back here, which is why
            // _opacityBeforeTraceAssist is cleared only after this loop.
            ApplyReferenceLockRuntimeStateToWindow(pair.Key, pair.Value, showToast: false);
            ApplyVisibilityStateToWindow(pair.Key, pair.Value);
        }

        RestoreReferenceWindowZOrder();
        _opacityBeforeTraceAssist.Clear();
        SaveCurrentWorkspace();
        GlobalLockChanged?.Invoke(false);
        WorkspaceChanged?.Invoke();
    }

    /// <summary>
    /// Counts hidden references before unhiding them; returns 0 when none were hidden or
    /// SetAllReferenceImagesHidden reported no change.
    /// </summary>
    public int RestoreHiddenReferences()
    {
        var changedCount = CurrentWorkspace.References.Count(item => item.IsHidden);
        if (changedCount <= 0 || !SetAllReferenceImagesHidden(false))
        {
            return 0;
        }

        return changedCount;
    }


    /// <summary>
    /// Blank names show the localized unnamed label.
    /// </summary>
    private static string GetWorkspaceDisplayName(string? workspaceName)
    {
        return string.IsNullOrWhiteSpace(workspaceName) ? L("Workspace.Unnamed") : workspaceName;
    }

    /// <summary>
    /// Cancels a running restore first so it cannot add windows to the workspace being switched to.
    /// The same id succeeds without reloading, and an unloadable target fails without touching the
    /// current windows.
    /// </summary>
    public bool SwitchToWorkspace(string workspaceId, out string message)
    {
        CancelWorkspaceRestore();
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            message = L("Workspace.IdRequiredSwitch");
            return false;
        }

        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            message = string.Format(L("Workspace.AlreadyActiveFormat"), GetWorkspaceDisplayName(CurrentWorkspace.Name));
            return true;
        }

        var targetWorkspace = _workspaceStore.LoadWorkspace(workspaceId);
        if (targetWorkspace is null)
        {
            message = L("Workspace.TargetUnavailableOpen");
            return false;
        }

        // Order matters: the old workspace is saved while its windows still exist, so their layout
        // is synced in, and only then are the windows closed.
        SaveCurrentWorkspace(false);
        CloseRuntimeWindowsForWorkspaceSwitch();
        CurrentWorkspace = targetWorkspace;
        MigrateLegacyWorkspaceLockState(CurrentWorkspace);
        CurrentWorkspace.TraceAssistMousePassthrough = true;
        UpdateLegacyWorkspaceLockSummary();
        // The new workspace inherits the global visibility flag rather than its stored IsHidden.
        CurrentWorkspace.IsHidden = !ImagesVisible;
        // The restore is queued without its own notification because WorkspaceChanged is raised on
        // the next line.
        QueueWorkspaceRestore(notifyChanged: false);
        WorkspaceChanged?.Invoke();
        message = string.Format(L("Workspace.SwitchedToFormat"), GetWorkspaceDisplayName(CurrentWorkspace.Name));
        return true;
    }

    /// <summary>
    /// Moves through the store's summary order and wraps at both ends: with 3 workspaces at index
    /// 0, previous gives (0 - 1 + 3) % 3 = 2, and next from 2 gives 0.
    /// </summary>
    public bool SwitchToAdjacentWorkspace(bool moveNext, out string message)
    {
        var summaries = GetWorkspaceSummariesSnapshot().ToList();
        if (summaries.Count <= 1)
        {
            message = L("FloatingDock.OnlyOneWorkspace");
            return false;
        }

        var currentIndex = summaries.FindIndex(item =>
            string.Equals(item.Id, CurrentWorkspace.Id, StringComparison.OrdinalIgnoreCase));
        if (currentIndex < 0)
        {
            message = L("Workspace.SwitchNotAvailable");
            return false;
        }

        var targetIndex = moveNext
            ? (currentIndex + 1) % summaries.Count
            : (currentIndex - 1 + summaries.Count) % summaries.Count;
        var targetWorkspaceId = summaries[targetIndex].Id;
        return SwitchToWorkspace(targetWorkspaceId, out message);
    }

    public void SaveCurrentWorkspace()
    {
        SaveCurrentWorkspace(true);
    }

    /// <summary>
    /// Any pending auto-save is cancelled because this save covers it. In the safe-mode workspace
    /// only the notification happens. Otherwise each window's live layout is copied into its state,
    /// the lock summary is recomputed and the workspace is written.
    /// </summary>
    internal void SaveCurrentWorkspace(bool notifyChanged)
    {
        CancelPendingAutoSave();
        if (_useTemporarySafeModeWorkspace)
        {
            if (notifyChanged)
            {
                WorkspaceChanged?.Invoke();
            }
            return;
        }

        foreach (var pair in _stateByWindow.ToList())
        {
            SyncReferenceStateFromWindow(pair.Key, pair.Value);
        }

        UpdateLegacyWorkspaceLockSummary();
        _workspaceStore.SaveCurrent(CurrentWorkspace);
        if (notifyChanged)
        {
            WorkspaceChanged?.Invoke();
        }
    }

    /// <summary>
    /// Blank names are ignored; others are trimmed and saved.
    /// </summary>
    public void RenameCurrentWorkspace(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        CurrentWorkspace.Name = name.Trim();
        SaveCurrentWorkspace();
    }

    /// <summary>
    /// For another workspace the store performs the rename and supplies the message;
    /// WorkspaceChanged is raised only on success.
    /// </summary>
    public bool RenameWorkspace(string workspaceId, string name, out string message)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            message = L("Workspace.IdRequiredRename");
            return false;
        }

        var normalizedName = name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            message = L("Dialog.WorkspaceNameRequired");
            return false;
        }

        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            CurrentWorkspace.Name = normalizedName;
            SaveCurrentWorkspace();
            message = string.Format(L("Workspace.RenamedFormat"), CurrentWorkspace.Name);
            return true;
        }

        var success = _workspaceStore.RenameWorkspace(workspaceId, normalizedName, out message);
        if (success)
        {
            WorkspaceChanged?.Invoke();
        }

        return success;
    }

    /// <summary>
    /// Cancels restore, saves and closes the old windows, then creates and saves an empty workspace
    /// that follows the global visibility flag.
    /// </summary>
    public void NewWorkspace()
    {
        CancelWorkspaceRestore();
        SaveCurrentWorkspace(false);
        CloseRuntimeWindowsForWorkspaceSwitch();
        CurrentWorkspace = _workspaceStore.CreateUnnamedWorkspace();
        CurrentWorkspace.IsHidden = !ImagesVisible;
        SaveCurrentWorkspace();
    }

    /// <summary>
    /// Deletes the asset of every reference, closes all windows with auto-save suppressed, empties
    /// the workspace and saves it. Unlike a switch, the references themselves are removed.
    /// </summary>
    public void CloseAll()
    {
        CloseOpenReferenceContextMenu();
        _workspaceStore.DeleteReferenceAssets(CurrentWorkspace.References);
        _isSwitchingWorkspace = true;
        foreach (var window in _windows.ToList())
        {
            window.Close();
        }
        _isSwitchingWorkspace = false;

        _windows.Clear();
        _stateByWindow.Clear();
        _opacityBeforeTraceAssist.Clear();
        CurrentWorkspace.References.Clear();
        CurrentWorkspace.IsRightDockCollapsed = false;
        LastActiveWindow = null;
        SaveCurrentWorkspace();
    }

    /// <summary>
    /// The target is loaded before deletion only to name it in the message; if it could not be
    /// loaded, the store's own message is kept.
    /// </summary>
    public bool DeleteWorkspace(string workspaceId, out string message)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            message = L("Workspace.IdRequiredDelete");
            return false;
        }

        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return DeleteCurrentWorkspace(out message);
        }

        var targetWorkspace = _workspaceStore.LoadWorkspace(workspaceId);
        var workspaceName = GetWorkspaceDisplayName(targetWorkspace?.Name);
        var success = _workspaceStore.DeleteWorkspace(workspaceId, out message);
        if (!success)
        {
            return false;
        }

        message = targetWorkspace is null
            ? message
            : string.Format(L("Workspace.MovedToTrashFormat"), workspaceName);

        WorkspaceChanged?.Invoke();
        return true;
    }

    public void DeleteCurrentWorkspace()
    {
        _ = DeleteCurrentWorkspace(out _);
    }

    /// <summary>
    /// Saves and closes the current windows before deleting. If deletion fails, the same workspace
    /// is restored again. On success it opens the first other loadable workspace, or creates an
    /// unnamed one.
    /// </summary>
    public bool DeleteCurrentWorkspace(out string message)
    {
        CancelWorkspaceRestore();
        var deletedWorkspaceId = CurrentWorkspace.Id;
        var deletedWorkspaceName = GetWorkspaceDisplayName(CurrentWorkspace.Name);
        SaveCurrentWorkspace(false);
        CloseRuntimeWindowsForWorkspaceSwitch();

        var success = _workspaceStore.DeleteWorkspace(deletedWorkspaceId, out message);
        if (!success)
        {
            QueueWorkspaceRestore();
            return false;
        }

        var fallbackWorkspace = LoadFallbackWorkspace(deletedWorkspaceId);
        if (fallbackWorkspace is not null)
        {
            CurrentWorkspace = fallbackWorkspace;
            MigrateLegacyWorkspaceLockState(CurrentWorkspace);
            CurrentWorkspace.TraceAssistMousePassthrough = true;
            UpdateLegacyWorkspaceLockSummary();
            CurrentWorkspace.IsHidden = !ImagesVisible;
            QueueWorkspaceRestore();
            message = string.Format(
                L("Workspace.MovedToTrashAndSwitchedFormat"),
                deletedWorkspaceName,
                GetWorkspaceDisplayName(CurrentWorkspace.Name));
            return true;
        }

        CurrentWorkspace = _workspaceStore.CreateUnnamedWorkspace();
        CurrentWorkspace.IsHidden = !ImagesVisible;
        QueueWorkspaceRestore();
        message = string.Format(L("Workspace.MovedToTrashAndCreatedFormat"), deletedWorkspaceName);
        return true;
    }

    /// <summary>
    /// Passes an empty current id so the store lists every workspace, then skips the deleted id and
    /// any summary whose file cannot be loaded.
    /// </summary>
    private WorkspaceState? LoadFallbackWorkspace(string deletedWorkspaceId)
    {
        foreach (var summary in _workspaceStore.ListWorkspaceSummaries(string.Empty))
        {
            if (string.Equals(summary.Id, deletedWorkspaceId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var workspace = _workspaceStore.LoadWorkspace(summary.Id);
            if (workspace is not null)
            {
                return workspace;
            }
        }

        return null;
    }

    public bool SaveWorkspaceSortOrder(IReadOnlyList<string> orderedWorkspaceIds, out string message)
    {
        return _workspaceStore.SaveWorkspaceSortOrder(orderedWorkspaceIds, out message);
    }

    /// <summary>
    /// Both listing methods return the store's summaries with the current workspace id passed in.
    /// </summary>
    public IReadOnlyList<WorkspaceSummary> ListWorkspaceSummaries()
    {
        return _workspaceStore.ListWorkspaceSummaries(CurrentWorkspace.Id);
    }

    public IReadOnlyList<WorkspaceSummary> GetWorkspaceSummariesSnapshot()
    {
        return _workspaceStore.ListWorkspaceSummaries(CurrentWorkspace.Id);
    }

    /// <summary>
    /// Returns copies of available references so callers cannot change the live states shared with
    /// the windows.
    /// </summary>
    public IReadOnlyList<WorkspaceReferenceState> GetCurrentReferenceStates()
    {
        return CurrentWorkspace.References
            .Where(IsReferenceAssetAvailable)
            .Select(CloneState)
            .ToList();
    }

    /// <summary>
    /// Blank or unknown ids give an empty list; other workspaces are read from the store and
    /// filtered and copied the same way.
    /// </summary>
    public IReadOnlyList<WorkspaceReferenceState> GetWorkspaceReferenceStatesSnapshot(string workspaceId)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            return Array.Empty<WorkspaceReferenceState>();
        }

        if (string.Equals(CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return GetCurrentReferenceStates();
        }

        var workspace = _workspaceStore.LoadWorkspace(workspaceId);
        if (workspace is null)
        {
            return Array.Empty<WorkspaceReferenceState>();
        }

        return workspace.References
            .Where(IsReferenceAssetAvailable)
            .Select(CloneState)
            .ToList();
    }

    /// <summary>
    /// Locks or unlocks one reference as a unit: if the window rejects the lock state or any later
    /// step throws, the lock flag, timestamp, selection and window state are put back and false is
    /// returned. An unknown id or unchanged state also returns false.
    /// </summary>
    internal bool SetReferenceLocked(string referenceId, bool locked)
    {
        if (string.IsNullOrWhiteSpace(referenceId))
        {
            return false;
        }

        var state = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null || state.IsLocked == locked)
        {
            return false;
        }

        // Previous values are captured up front so the catch block can restore them exactly.
        var previousLocked = state.IsLocked;
        var previousUpdatedAt = state.UpdatedAt;
        var wasSelected = _selectedReferenceIds.Contains(referenceId);
        var window = _stateByWindow.FirstOrDefault(item => ReferenceEquals(item.Value, state)).Key;

        try
        {
            // Unlocking first closes that reference's context menu, if it owns the open one.
            if (!locked)
            {
                CloseReferenceContextMenuIfOwnedBy(referenceId);
            }

            state.IsLocked = locked;
            state.UpdatedAt = DateTime.Now;

            var runtimeApplicationCount = 0;
            var runtimeApplicationFailureCount = 0;
            if (window is not null)
            {
                runtimeApplicationCount = 1;
                // A window that rejects the state throws on purpose so the catch block performs
                // the rollback.
                if (!ApplyReferenceLockRuntimeStateToWindow(window, state, showToast: false).Success)
                {
                    runtimeApplicationFailureCount++;
                    throw new InvalidOperationException("The reference window did not accept the requested lock state.");
                }
            }

            // Locked references may not stay selected, so locking removes the id and redraws the
            // selection.
            if (locked)
            {
                _selectedReferenceIds.Remove(referenceId);
                ApplyReferenceSelectionVisuals();
            }

            // The click-through state is computed from this one window only: one attempt and no
            // failures, or zero attempts when the reference has no window.
            ClickThroughAppliedState = RuntimeAppliedStatePolicy.Aggregate(
                runtimeApplicationCount,
                runtimeApplicationFailureCount);
            UpdateLegacyWorkspaceLockSummary();
            SaveCurrentWorkspace(notifyChanged: false);
            // A failing UI refresh is only logged here, so the saved lock change is not rolled
            // back.
            try
            {
                WorkspaceChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AppLogService.Error("Reference lock state was saved, but the workspace UI refresh failed.", ex);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Rollback: restore the flags, reapply them to the window, and restore the previous
            // selection membership.
            state.IsLocked = previousLocked;
            state.UpdatedAt = previousUpdatedAt;
            if (window is not null)
            {
                ApplyReferenceLockRuntimeStateToWindow(window, state, showToast: false);
            }
            if (wasSelected)
            {
                _selectedReferenceIds.Add(referenceId);
            }
            else
            {
                _selectedReferenceIds.Remove(referenceId);
            }

            ApplyReferenceSelectionVisuals();
            UpdateLegacyWorkspaceLockSummary();
            try
            {
                WorkspaceChanged?.Invoke();
            }
            catch (Exception refreshException)
            {
                AppLogService.Error(
                    "Reference lock rollback completed, but the workspace UI refresh failed.",
                    refreshException);
            }
            AppLogService.Error("Reference lock state change was rolled back.", ex);
            return false;
        }
    }

    /// <summary>
    /// Unlocking closes any open context menu first. It returns false when no reference changed.
    /// Locking clears the whole selection, and the lock event carries the recomputed all-locked
    /// value.
    /// </summary>
    internal bool SetAllReferenceImagesLocked(bool locked)
    {
        if (!locked)
        {
            CloseOpenReferenceContextMenu();
        }

        var changed = false;
        foreach (var state in CurrentWorkspace.References)
        {
            if (state.IsLocked != locked)
            {
                state.IsLocked = locked;
                state.UpdatedAt = DateTime.Now;
                changed = true;
            }
        }

        if (!changed)
        {
            return false;
        }

        if (locked)
        {
            _selectedReferenceIds.Clear();
            ApplyReferenceSelectionVisuals();
        }

        ApplyReferenceLockRuntimeState(showToast: false);
        UpdateLegacyWorkspaceLockSummary();
        SaveCurrentWorkspace(false);
        GlobalLockChanged?.Invoke(AreAllReferenceImagesLocked);
        return true;
    }

    /// <summary>
    /// Hides or shows one reference. The window branch usually already changes the stored state,
    /// because the map holds the same object, so the later stored check mostly covers references
    /// without a window. Showing a window brings it to the top.
    /// </summary>
    public bool SetReferenceHidden(string referenceId, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(referenceId))
        {
            return false;
        }

        if (hidden)
        {
            CloseReferenceContextMenuIfOwnedBy(referenceId);
        }

        var changed = false;
        foreach (var pair in _stateByWindow.ToList())
        {
            var state = pair.Value;
            if (!string.Equals(state.Id, referenceId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            state.IsHidden = hidden;
            var applyResult = ApplyVisibilityStateToWindow(pair.Key, state);
            if (!hidden && applyResult.Success && pair.Key.IsVisible)
            {
                MarkAsTopMostTarget(pair.Key);
            }
            changed = true;
            break;
        }

        var storedState = CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (storedState is not null &&
            storedState.IsHidden != hidden)
        {
            storedState.IsHidden = hidden;
            storedState.UpdatedAt = DateTime.Now;
            changed = true;
        }

        // Hiding drops the id from the selection; any change saves and raises WorkspaceChanged.
        if (changed)
        {
            if (hidden)
            {
                _selectedReferenceIds.Remove(referenceId);
            }
            ApplyReferenceSelectionVisuals();
            SaveCurrentWorkspace();
        }

        return changed;
    }

    /// <summary>
    /// The id leaves the selection even when it turns out invalid. A delete already in progress
    /// counts as success with its own message. References without a window are found in the stored
    /// list.
    /// </summary>
    public bool DeleteReference(string referenceId, out string message)
    {
        _selectedReferenceIds.Remove(referenceId);
        ApplyReferenceSelectionVisuals();

        if (string.IsNullOrWhiteSpace(referenceId))
        {
            message = L("ReferenceList.NotFound");
            return false;
        }

        if (_deletingReferenceIds.Contains(referenceId))
        {
            message = L("ReferenceList.DeleteInProgress");
            return true;
        }

        var pair = _stateByWindow.FirstOrDefault(item => string.Equals(item.Value.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        var window = pair.Key;
        var state = pair.Value ?? CurrentWorkspace.References.FirstOrDefault(item =>
            string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            message = L("ReferenceList.NotFound");
            return false;
        }

        DeleteReferenceCore(window, state, notifyChanged: true);
        message = L("ReferenceList.MovedToTrash");
        return true;
    }

    /// <summary>
    /// Removes the reference from the maps and the workspace, deletes its asset and saves, and only
    /// then closes the window. Closing last means the window's Closed handler finds nothing left to
    /// remove and the save never sees the window.
    /// </summary>
    private void DeleteReferenceCore(ReferenceImageWindow? window, WorkspaceReferenceState state, bool notifyChanged)
    {
        if (!_deletingReferenceIds.Add(state.Id))
        {
            return;
        }
        _isDeletingReference = true;
        // Cancels any queued layout save so it cannot run in the middle of the delete.
        CancelPendingAutoSave();
        CloseReferenceContextMenuIfOwnedBy(state.Id);

        try
        {
            if (window is not null)
            {
                _windows.Remove(window);
                _stateByWindow.Remove(window);
            }

            CurrentWorkspace.References.RemoveAll(item => string.Equals(
                item.Id,
                state.Id,
                StringComparison.OrdinalIgnoreCase));
            _workspaceStore.DeleteReferenceAsset(state);
            SaveCurrentWorkspace(false);

            // If the deleted window was the last active one, the newest remaining window takes its
            // place, or null when none is left.
            if (ReferenceEquals(LastActiveWindow, window))
            {
                LastActiveWindow = _windows.LastOrDefault();
            }

            if (window is not null)
            {
                try
                {
                    if (window.IsLoaded)
                    {
                        window.Close();
                    }
                }
                catch (InvalidOperationException)
                {
                    // The window can already be closing through a user-driven
                    // native Close path. The manifest and managed state are already updated.
                }
            }
        }
        finally
        {
            // The guard and flag are cleared in finally, so a failure does not block later deletes
            // of the same id or future auto-saves.
            _deletingReferenceIds.Remove(state.Id);
            _isDeletingReference = false;
        }

        if (notifyChanged)
        {
            WorkspaceChanged?.Invoke();
        }
    }

    /// <summary>
    /// Order matters: save while windows are still open so their final layout is captured, then
    /// close them.
    /// </summary>
    public void ShutdownRuntimeWindows()
    {
        CancelWorkspaceRestore();
        SaveCurrentWorkspace();
        CloseRuntimeWindowsForWorkspaceSwitch();
    }

    /// <summary>
    /// Reapplies visibility and pointer behaviour to every window after an environment change,
    /// counts windows moved back on-screen and failures, and saves only when something was moved.
    /// </summary>
    internal void RecoverRuntimeWindows(WindowEnvironmentChangeKind reason)
    {
        var sessionId = Process.GetCurrentProcess().SessionId;
        var activeConsoleSession = WTSGetActiveConsoleSessionId();
        // Writes the diagnostic when display settings changed in a non-remote session whose
        // process id matches the active console session. uint.MaxValue is what the Windows call
        // returns when no console session is attached.
        if (reason == WindowEnvironmentChangeKind.DisplaySettingsChanged &&
            !SystemParameters.IsRemoteSession &&
            activeConsoleSession != uint.MaxValue &&
            sessionId == (int)activeConsoleSession)
        {
            AppLogService.Error($"Remote session diagnostic: PhotoAny remains in console session {sessionId}; windows cannot be shown across Windows sessions. No cross-session operation was attempted.");
        }

        var recovered = 0;
        var failed = 0;
        foreach (var window in _windows.ToList())
        {
            if (!_stateByWindow.TryGetValue(window, out var state))
            {
                continue;
            }

            var shouldBeVisible = !IsReferenceMasked(state);
            var shouldReceivePointer = !state.IsLocked;
            var result = window.RecoverWindowEnvironment(shouldBeVisible, shouldReceivePointer);
            if (result.OffscreenRecovered)
            {
                recovered++;
            }
            if (!result.Success)
            {
                failed++;
            }
        }

        RestoreReferenceWindowZOrder();
        // Both applied states are set from the same aggregate of window count and failures.
        VisibilityAppliedState = RuntimeAppliedStatePolicy.Aggregate(_stateByWindow.Count, failed);
        ClickThroughAppliedState = VisibilityAppliedState;
        if (recovered > 0)
        {
            SaveCurrentWorkspace(false);
        }

        AppLogService.Info(
            "Window environment recovery. " +
            $"Workspace={CurrentWorkspace.Id}, Reason={reason}, Session={sessionId}, ActiveConsoleSession={activeConsoleSession}, Remote={SystemParameters.IsRemoteSession}, " +
            $"VirtualDesktop={SystemParameters.VirtualScreenLeft:0},{SystemParameters.VirtualScreenTop:0},{SystemParameters.VirtualScreenWidth:0},{SystemParameters.VirtualScreenHeight:0}, " +
            $"Windows={_stateByWindow.Count}, OffscreenRecovered={recovered}, Failed={failed}.");
    }

    /// <summary>
    /// Closes every window without saving; callers save first when the layout must survive. The
    /// flag keeps layout events fired during closing from queuing auto-saves, and the collections
    /// are cleared afterwards.
    /// </summary>
    private void CloseRuntimeWindowsForWorkspaceSwitch()
    {
        CloseOpenReferenceContextMenu();
        _isSwitchingWorkspace = true;
        foreach (var window in _windows.ToList())
        {
            window.Close();
        }

        _windows.Clear();
        _stateByWindow.Clear();
        _opacityBeforeTraceAssist.Clear();
        _selectedReferenceIds.Clear();
        LastActiveWindow = null;
        _isSwitchingWorkspace = false;
    }

    /// <summary>
    /// Debounces layout saves: changes at 0, 100 and 200 ms each restart the timer, giving one save
    /// at about 450 ms. Requests during a switch or delete are dropped.
    /// </summary>
    private void RequestAutoSaveForLayoutChange()
    {
        if (_isSwitchingWorkspace || _isDeletingReference)
        {
            return;
        }

        _hasPendingAutoSave = true;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// Runs on the timer tick, or whenever it is called. It stops the timer first so it fires once,
    /// and saves without notifying.
    /// </summary>
    private void FlushPendingAutoSave()
    {
        _autoSaveTimer.Stop();
        if (!_hasPendingAutoSave || _isSwitchingWorkspace || _isDeletingReference)
        {
            return;
        }

        _hasPendingAutoSave = false;
        SaveCurrentWorkspace(notifyChanged: false);
    }

    private void CancelPendingAutoSave()
    {
        _autoSaveTimer.Stop();
        _hasPendingAutoSave = false;
    }

    /// <summary>
    /// Copies live window state into the stored state. Hidden is recomputed by the visibility
    /// policy from the global flag, the previous value and the window's visibility. A recorded
    /// pre-trace-assist opacity replaces the live 0.55.
    /// </summary>
    private void SyncReferenceStateFromWindow(ReferenceImageWindow window, WorkspaceReferenceState state)
    {
        var previousHidden = state.IsHidden;
        window.FillState(state);
        state.IsHidden = ReferenceVisibilityPolicy.IndividualHiddenAfterSave(
            ImagesVisible,
            previousHidden,
            window.IsVisible);
        if (_opacityBeforeTraceAssist.TryGetValue(window.ReferenceId, out var originalOpacity))
        {
            state.Opacity = originalOpacity;
        }
        state.IsLocked = window.IsLocked;
        state.UpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// Locked or unmanaged windows are ignored. Toggle removes an id that was already selected;
    /// keep-existing adds to the selection; a plain request replaces it with this one window.
    /// </summary>
    private void HandleReferenceSelectionRequested(
        ReferenceImageWindow window,
        ReferenceSelectionRequestedEventArgs args)
    {
        if (!_stateByWindow.TryGetValue(window, out var state) || state.IsLocked)
        {
            return;
        }

        if (args.IsToggleRequested)
        {
            // HashSet.Add returns false when the id is already present, which is how the toggle
            // knows to remove it.
            if (!_selectedReferenceIds.Add(window.ReferenceId))
            {
                _selectedReferenceIds.Remove(window.ReferenceId);
            }
        }
        else if (args.KeepExistingSelection)
        {
            _selectedReferenceIds.Add(window.ReferenceId);
        }
        else
        {
            _selectedReferenceIds.Clear();
            _selectedReferenceIds.Add(window.ReferenceId);
        }

        ApplyReferenceSelectionVisuals();
    }

    /// <summary>
    /// Runs only when the dragged window is selected and at least two are selected. Other selected,
    /// visible, unlocked windows move by the same delta; the source window moves itself.
    /// </summary>
    private void MoveSelectedReferencesByDelta(ReferenceImageWindow sourceWindow, double deltaX, double deltaY)
    {
        if (!_selectedReferenceIds.Contains(sourceWindow.ReferenceId) ||
            _selectedReferenceIds.Count <= 1)
        {
            return;
        }

        foreach (var window in _windows.ToList())
        {
            if (ReferenceEquals(window, sourceWindow) ||
                !_selectedReferenceIds.Contains(window.ReferenceId) ||
                !window.IsVisible ||
                window.IsLocked)
            {
                continue;
            }

            window.MoveByDelta(deltaX, deltaY);
        }
    }

    /// <summary>
    /// A window is drawn as selected only if its id is selected and it is visible, managed, not
    /// hidden and not locked.
    /// </summary>
    private void ApplyReferenceSelectionVisuals()
    {
        foreach (var window in _windows.ToList())
        {
            var selected = _selectedReferenceIds.Contains(window.ReferenceId) &&
                          window.IsVisible &&
                          _stateByWindow.TryGetValue(window, out var state) &&
                          !state.IsHidden &&
                          !state.IsLocked;
            window.SetBatchSelected(selected);
        }
    }

    /// <summary>
    /// Builds a window for a state, registers it in _windows and _stateByWindow before showing it,
    /// wires its events, then applies visibility and lock state. Event handlers capture the state
    /// object, so later changes through it stay in sync with the workspace.
    /// </summary>
    private ReferenceImageWindow CreateWindowForState(
        BitmapSource source,
        WorkspaceReferenceState state,
        bool activate,
        bool deferInitialReveal = false)
    {
        var window = new ReferenceImageWindow(source, state, deferInitialReveal, _themeMode)
        {
            IsLayoutSnapEnabled = IsLayoutSnapEnabled
        };
        // Evaluated on each snap, so it always sees the current set of other visible windows.
        window.SnapTargetsProvider = () => GetSnapTargetsForWindow(window);
        _windows.Add(window);
        _stateByWindow[window] = state;
        LastActiveWindow = window;

        window.MouseTouched += (_, _) => MarkAsTopMostTarget(window);
        window.ReferenceContextMenuOpened += (_, _) => HandleReferenceContextMenuOpened(window);
        window.ReferenceContextMenuClosed += (_, _) => HandleReferenceContextMenuClosed(window);
        window.ImportRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.Home);
        window.CropRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.Crop);
        window.EditRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.Edit);
        window.TextRecognitionRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.TextRecognition);
        window.BackgroundRemovalRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.BackgroundRemoval);
        // Async lambdas become async void handlers; both generator methods catch their own
        // exceptions so none escape here.
        window.LineArtRequested += async (_, _) => await GenerateLineArtReferenceAsync(state.Id);
        window.ColorPaletteRequested += async (_, _) => await GenerateColorPaletteReferenceAsync(state.Id);
        window.SvgTraceRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.SvgTrace);
        window.GifSplitRequested += (_, _) => RequestImageWorkbench(state.Id, ImageWorkbenchTab.GifSplit);
        window.GifMergeRequested += (_, _) => RequestGifWorkbench(state.Id, GifWorkbenchTab.Merge);
        // Text edits go through the debounced save rather than saving on each keystroke.
        window.TextContentChanged += (_, text) =>
        {
            state.TextContent = text;
            state.UpdatedAt = DateTime.Now;
            RequestAutoSaveForLayoutChange();
        };
        // Reads state.IsLocked when the event fires, so each request flips the current value.
        window.LockToggleRequested += (_, _) => SetReferenceLocked(state.Id, !state.IsLocked);
        window.SelectionRequested += (_, args) => HandleReferenceSelectionRequested(window, args);
        window.BatchMoveDeltaRequested += (_, args) => MoveSelectedReferencesByDelta(window, args.DeltaX, args.DeltaY);
        window.HideRequested += (_, _) =>
        {
            MarkAsTopMostTarget(window);
            SetReferenceHidden(state.Id, true);
        };
        // Text boxes use their own title and confirmation keys; deletion runs only after a
        // confirmed danger dialog.
        window.DeleteRequested += (_, _) =>
        {
            MarkAsTopMostTarget(window);
            if (AppDialogService.ShowConfirm(
                    window,
                    LocalizationService.Get(state.IsTextBox ? "ReferenceList.DeleteTextBoxTitle" : "ReferenceList.DeleteTitle", LocalizationService.CurrentLanguage),
                    LocalizationService.Get(state.IsTextBox ? "ReferenceList.DeleteTextBoxConfirm" : "ReferenceList.DeleteConfirm", LocalizationService.CurrentLanguage),
                    LocalizationService.Get("Buttons.Delete", LocalizationService.CurrentLanguage),
                    LocalizationService.Get("Buttons.Cancel", LocalizationService.CurrentLanguage),
                    danger: true))
            {
                _ = DeleteReference(state.Id, out _);
            }
        };
        // Ongoing layout changes use the debounced save, while a committed change saves at once
        // without notifying.
        window.LayoutStateChanged += (_, _) =>
        {
            SyncReferenceStateFromWindow(window, state);
            RequestAutoSaveForLayoutChange();
        };
        window.LayoutStateCommitted += (_, _) =>
        {
            SyncReferenceStateFromWindow(window, state);
            SaveCurrentWorkspace(false);
        };
        // Covers closes started elsewhere: clears the menu owner and removes the window from every
        // collection and the selection. The removals are harmless when a delete or switch has
        // already done them.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_openReferenceContextMenuOwner, window))
            {
                _openReferenceContextMenuOwner = null;
            }
            _windows.Remove(window);
            _stateByWindow.Remove(window);
            _selectedReferenceIds.Remove(window.ReferenceId);
            if (ReferenceEquals(LastActiveWindow, window))
            {
                LastActiveWindow = _windows.LastOrDefault();
            }
        };

        // Shown first, then masked by ApplyVisibilityStateToWindow when hidden, so a hidden
        // reference still gets a window.
        window.Show();
        var visibilityApplyResult = ApplyVisibilityStateToWindow(window, state);
        // Degraded is sticky here: one failed window keeps the state degraded until an aggregate
        // recompute elsewhere replaces it.
        VisibilityAppliedState = visibilityApplyResult.Success && VisibilityAppliedState != PhotoAny.Models.AppliedState.Degraded
            ? PhotoAny.Models.AppliedState.Applied
            : PhotoAny.Models.AppliedState.Degraded;
        // Masked windows are never activated or raised.
        if (activate && !IsReferenceMasked(state))
        {
            window.Activate();
            MarkAsTopMostTarget(window);
        }

        var clickThroughResult = ApplyReferenceLockRuntimeStateToWindow(window, state, showToast: false);
        ClickThroughAppliedState = clickThroughResult.Success && ClickThroughAppliedState != PhotoAny.Models.AppliedState.Degraded
            ? PhotoAny.Models.AppliedState.Applied
            : PhotoAny.Models.AppliedState.Degraded;
        return window;
    }

    /// <summary>
    /// Classifies a restored window. A masked one is Masked when actually hidden, WindowCreated
    /// when still visible, and NativeStyleFailed on a native error. A shown one must be visible,
    /// have positive opacity and lie on the virtual desktop; one forced retry is made before
    /// classifying it as a failure.
    /// </summary>
    private WorkspaceReferenceRestoreStatus ValidateRestoredWindow(
        ReferenceImageWindow window,
        WorkspaceReferenceState state)
    {
        var shouldBeVisible = !IsReferenceMasked(state);
        var shouldReceivePointer = !state.IsLocked;
        var result = window.RecoverWindowEnvironment(shouldBeVisible, shouldReceivePointer);

        if (!shouldBeVisible)
        {
            if (!result.Success && result.NativeError != 0)
            {
                return WorkspaceReferenceRestoreStatus.NativeStyleFailed;
            }
            return window.IsVisible
                ? WorkspaceReferenceRestoreStatus.WindowCreated
                : WorkspaceReferenceRestoreStatus.Masked;
        }

        if (!result.Success)
        {
            AppLogService.Error(
                "Reference restore native apply failed. " +
                $"Workspace={CurrentWorkspace.Id}, Reference={state.Id}, Error={result.NativeError}, Diagnostic={result.Diagnostic}.");
            // A failed apply with no native error code still has a window, so it is WindowCreated
            // rather than NativeStyleFailed.
            return result.NativeError == 0
                ? WorkspaceReferenceRestoreStatus.WindowCreated
                : WorkspaceReferenceRestoreStatus.NativeStyleFailed;
        }

        // The retry forces visibility, which can also move an offscreen window back, reported
        // below as OffscreenRecovered.
        if (!window.IsVisible || window.Opacity <= 0 || !result.IsOnVirtualDesktop)
        {
            result = window.RecoverWindowEnvironment(shouldBeVisible: true, shouldReceivePointer);
        }
        if (!result.Success || !window.IsVisible || window.Opacity <= 0 || !result.IsOnVirtualDesktop)
        {
            AppLogService.Error(
                "Reference restore visibility verification failed. " +
                $"Workspace={CurrentWorkspace.Id}, Reference={state.Id}, IsVisible={window.IsVisible}, " +
                $"OpacityPositive={window.Opacity > 0}, OnDesktop={result.IsOnVirtualDesktop}, Error={result.NativeError}.");
            return result.NativeError == 0
                ? WorkspaceReferenceRestoreStatus.WindowCreated
                : WorkspaceReferenceRestoreStatus.NativeStyleFailed;
        }

        return result.OffscreenRecovered
            ? WorkspaceReferenceRestoreStatus.OffscreenRecovered
            : WorkspaceReferenceRestoreStatus.Visible;
    }

    /// <summary>
    /// Empty while images are globally hidden. Otherwise visible, not hidden windows ordered by
    /// creation time, oldest first, not by stacking order.
    /// </summary>
    private IReadOnlyList<ReferenceImageWindow> GetVisibleReferenceWindows()
    {
        if (!ImagesVisible)
        {
            return Array.Empty<ReferenceImageWindow>();
        }

        return _windows
            .Where(window => window.IsVisible &&
                             _stateByWindow.TryGetValue(window, out var state) &&
                             !state.IsHidden)
            .OrderBy(window => _stateByWindow[window].CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Marshals synchronously to the UI thread when needed. Windows whose capture returns null are
    /// skipped, and the composer receives the rest in creation order.
    /// </summary>
    public BitmapSource? CaptureCurrentReferenceLayout()
    {
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(CaptureCurrentReferenceLayout);
        }

        return ReferenceLayoutComposer.Compose(
            GetVisibleReferenceWindows()
                .Select(window => window.CaptureForPdfLayout())
                .Where(item => item is not null)
                .Cast<ReferenceLayoutCaptureItem>()
                .ToList());
    }

    /// <summary>
    /// Hides every visible reference and returns a handle that shows them again. On dispose, only
    /// windows still managed, not individually hidden, and shown while images are globally visible
    /// come back, so changes made during the capture are respected.
    /// </summary>
    public IDisposable TemporarilyHideVisibleReferencesForCapture()
    {
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(TemporarilyHideVisibleReferencesForCapture);
        }

        var hiddenForCapture = GetVisibleReferenceWindows().ToList();
        foreach (var window in hiddenForCapture)
        {
            window.Hide();
        }

        // DelegateDisposable runs this once, and the action marshals to the UI thread when
        // disposed from elsewhere.
        return new DelegateDisposable(() =>
        {
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var window in hiddenForCapture)
                    {
                        if (_windows.Contains(window) &&
                            _stateByWindow.TryGetValue(window, out var state) &&
                            !state.IsHidden &&
                            ImagesVisible)
                        {
                            window.Show();
                        }
                    }
                    RestoreReferenceWindowZOrder();
                });
                return;
            }

            foreach (var window in hiddenForCapture)
            {
                if (_windows.Contains(window) &&
                    _stateByWindow.TryGetValue(window, out var state) &&
                    !state.IsHidden &&
                    ImagesVisible)
                {
                    window.Show();
                }
            }
            RestoreReferenceWindowZOrder();
        });
    }

    /// <summary>
    /// Tiles visible managed windows into a grid near the right of the work area, 18 px gaps and 64
    /// px margins, and returns how many were moved. Aspect ratios are height over width.
    /// </summary>
    private int ArrangeWindowsTiled(IEnumerable<ReferenceImageWindow> windows, bool saveAfterChange)
    {
        var visibleWindows = windows
            .Where(window => window.IsVisible && _windows.Contains(window))
            .Distinct()
            .ToList();
        if (visibleWindows.Count == 0)
        {
            return 0;
        }

        var workArea = SystemParameters.WorkArea;
        var count = visibleWindows.Count;
        // One or two windows form a single row; more use ceil(sqrt(count)) columns, capped at 4.
        // Five windows give 3 columns and 2 rows; twenty give 4 columns and 5 rows.
        var columns = count <= 2 ? count : Math.Min(4, (int)Math.Ceiling(Math.Sqrt(count)));
        var rows = (int)Math.Ceiling(count / (double)columns);
        var targetRatio = Math.Clamp(
            visibleWindows.Select(GetWindowAspectRatio).DefaultIfEmpty(0.75).Average(),
            0.45,
            1.8);
        // On a 1920 x 1040 work area with 5 windows, widthFromArea is (min(1792, 1190.4) - 36) / 3
        // = 384.8. widthFromHeight is (1040 - 128 - 18) / 2 / 0.75 = 596 at ratio 0.75, so the
        // tile is min(384.8, 596) clamped to 320.
        var widthFromArea = (Math.Max(320, Math.Min(workArea.Width - 128, workArea.Width * 0.62)) - ((columns - 1) * 18)) / columns;
        var widthFromHeight = (Math.Max(220, workArea.Height - 64 - 64 - ((rows - 1) * 18)) / Math.Max(1, rows)) / targetRatio;
        var tileWidth = Math.Clamp(Math.Min(widthFromArea, widthFromHeight), 160, 320);
        // Guards against a non-finite or zero width, for example from a zero-sized work area, by
        // using 240.
        if (!double.IsFinite(tileWidth) || tileWidth <= 0)
        {
            tileWidth = 240;
        }

        // Each row is as tall as its tallest tile, so tiles of different shapes in one row do not
        // overlap the next row.
        var aspectRatios = visibleWindows.Select(GetWindowAspectRatio).ToList();
        var rowHeights = new List<double>();
        for (var row = 0; row < rows; row++)
        {
            var startIndex = row * columns;
            var itemCount = Math.Min(columns, count - startIndex);
            var rowHeight = aspectRatios
                .Skip(startIndex)
                .Take(itemCount)
                .Select(ratio => tileWidth * ratio)
                .DefaultIfEmpty(tileWidth * targetRatio)
                .Max();
            rowHeights.Add(rowHeight);
        }

        // Right-aligned grid: 3 columns of 320 give 996 px, so on a 1920-wide area left is 1920 -
        // 996 - 64 = 860. It is never less than 64 px from the left edge.
        var totalWidth = columns * tileWidth + Math.Max(0, columns - 1) * 18;
        var left = Math.Max(workArea.Left + 64, workArea.Right - totalWidth - 64);
        var top = workArea.Top + 64;
        var arranged = 0;
        for (var i = 0; i < visibleWindows.Count; i++)
        {
            var row = i / columns;
            var column = i % columns;
            var x = left + (column * (tileWidth + 18));
            // Each row starts below the sum of all earlier row heights plus 18 px per earlier row.
            var y = top + rowHeights.Take(row).Sum() + (row * 18);
            visibleWindows[i].MoveToLayout(x, y, tileWidth);
            arranged++;
        }

        if (saveAfterChange && arranged > 0)
        {
            SaveCurrentWorkspace(false);
        }

        return arranged;
    }

    /// <summary>
    /// Saves current layout, clears any right-dock restore data and the collapsed flag, then docks
    /// visible windows to the right edge. Each call docks again; nothing is kept for undocking
    /// later.
    /// </summary>
    private (ReferenceRightDockToggleOutcome Outcome, int Count) CollapseVisibleReferencesToRightEdge()
    {
        var visibleWindows = GetVisibleReferenceWindows();
        if (visibleWindows.Count == 0)
        {
            CurrentWorkspace.IsRightDockCollapsed = false;
            ClearRightDockRestoreState();
            return (ReferenceRightDockToggleOutcome.None, 0);
        }

        SaveCurrentWorkspace(false);

        var windowsWithState = visibleWindows
            .Where(window => _stateByWindow.ContainsKey(window))
            .ToList();
        if (windowsWithState.Count == 0)
        {
            CurrentWorkspace.IsRightDockCollapsed = false;
            ClearRightDockRestoreState();
            return (ReferenceRightDockToggleOutcome.None, 0);
        }

        CurrentWorkspace.IsRightDockCollapsed = false;
        ClearRightDockRestoreState();
        var arranged = DockWindowsToRightEdge(windowsWithState, saveAfterChange: false);
        if (arranged > 0)
        {
            SaveCurrentWorkspace(false);
            return (ReferenceRightDockToggleOutcome.Collapsed, arranged);
        }

        SaveCurrentWorkspace(false);
        return (ReferenceRightDockToggleOutcome.None, 0);
    }

    /// <summary>
    /// Clears the collapsed flag and every reference's restore fields.
    /// </summary>
    private void ClearRightDockRestoreState()
    {
        CurrentWorkspace.IsRightDockCollapsed = false;
        foreach (var state in CurrentWorkspace.References)
        {
            ClearRightDockRestoreState(state);
        }
    }

    /// <summary>
    /// Zeroes the stored restore position, size and opacity and marks them unavailable.
    /// </summary>
    private static void ClearRightDockRestoreState(WorkspaceReferenceState state)
    {
        state.RightDockRestoreAvailable = false;
        state.RightDockRestoreLeft = 0;
        state.RightDockRestoreTop = 0;
        state.RightDockRestoreWidth = 0;
        state.RightDockRestoreOpacity = 0;
    }

    /// <summary>
    /// Cascades windows down a right-edge column and starts a new column to the left when the next
    /// one would pass the bottom. Dock width is 14 % of the work area width clamped to 160..220, so
    /// 1920 px gives 220.
    /// </summary>
    private int DockWindowsToRightEdge(IEnumerable<ReferenceImageWindow> windows, bool saveAfterChange)
    {
        var visibleWindows = windows
            .Where(window => _windows.Contains(window))
            .Distinct()
            .ToList();
        if (visibleWindows.Count == 0)
        {
            return 0;
        }

        var workArea = SystemParameters.WorkArea;
        var dockWidth = Math.Clamp(workArea.Width * 0.14, 160, 220);
        var margin = 28.0;
        // With a 1920-wide area at 0, the first column sits at 1920 - 220 - 28 = 1672; the clamp
        // keeps it at least 28 px from the left edge.
        var columnLeft = Math.Clamp(workArea.Right - dockWidth - margin, workArea.Left + margin, workArea.Right - dockWidth - margin);
        var currentTop = workArea.Top + 48;
        var arranged = 0;

        foreach (var window in visibleWindows)
        {
            var targetHeight = EstimateDockedWindowHeight(window, dockWidth, workArea, margin, 48);
            var bottomLimit = workArea.Bottom - margin;
            // Windows step down 54 px each, so they overlap. At height 165 on a 1040-high area the
            // 16th window, top 858, would reach 1023 > 1012 and starts a new column at 1672 - 234
            // = 1438.
            if (currentTop + targetHeight > bottomLimit &&
                columnLeft - dockWidth - 14 >= workArea.Left + margin)
            {
                columnLeft -= dockWidth + 14;
                currentTop = workArea.Top + 48;
            }
            // Clamps the top so the estimated bottom stays within the margin, even when no further
            // column fits.
            currentTop = Math.Clamp(currentTop, workArea.Top + margin, Math.Max(workArea.Top + margin, bottomLimit - targetHeight));
            window.MoveToLayout(columnLeft, currentTop, dockWidth);
            currentTop += 54;
            arranged++;
        }

        if (saveAfterChange && arranged > 0)
        {
            SaveCurrentWorkspace(false);
        }

        return arranged;
    }

    /// <summary>
    /// Height is dock width times the aspect ratio, clamped to at least 72 and at most the work
    /// area height minus both margins: 220 x 0.75 gives 165.
    /// </summary>
    private static double EstimateDockedWindowHeight(
        ReferenceImageWindow window,
        double dockWidth,
        Rect workArea,
        double margin,
        double topMargin)
    {
        var ratio = GetWindowAspectRatio(window);
        var maxHeight = Math.Max(72, workArea.Height - topMargin - margin);
        return Math.Clamp(dockWidth * ratio, 72, maxHeight);
    }

    /// <summary>
    /// Returns a right boundary left of the main window when that window sits on, or starts in, the
    /// right part of the work area. It falls back to the work area's right edge when the main
    /// window is hidden, minimized or sizeless, or when too little room would remain.
    /// </summary>
    private static double ResolveRightDockUsableRight(Rect workArea, double dockWidth, double margin)
    {
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        if (mainWindow is null || !mainWindow.IsVisible || mainWindow.WindowState == WindowState.Minimized)
        {
            return workArea.Right;
        }

        var mainBounds = new Rect(
            mainWindow.Left,
            mainWindow.Top,
            mainWindow.ActualWidth > 0 ? mainWindow.ActualWidth : mainWindow.Width,
            mainWindow.ActualHeight > 0 ? mainWindow.ActualHeight : mainWindow.Height);
        if (mainBounds.Width <= 0 || mainBounds.Height <= 0 || !mainBounds.IntersectsWith(workArea))
        {
            return workArea.Right;
        }

        var requiredWidth = dockWidth + (margin * 2);
        var isOccupyingRightSide = mainBounds.Left < workArea.Right &&
                                   mainBounds.Right > workArea.Right - requiredWidth;
        // "Started from the right" means the main window's left edge is past 45 % of the work area
        // width, e.g. beyond x = 864 on a 1920-wide area at 0.
        var isStartedFromRightSide = mainBounds.Left > workArea.Left + (workArea.Width * 0.45);
        if (!isOccupyingRightSide && !isStartedFromRightSide)
        {
            return workArea.Right;
        }

        var candidateUsableRight = mainBounds.Left - margin;
        return candidateUsableRight - requiredWidth > workArea.Left
            ? candidateUsableRight
            : workArea.Right;
    }

    /// <summary>
    /// Height over width clamped to 0.35..2.2; empty bounds give 0.75.
    /// </summary>
    private static double GetWindowAspectRatio(ReferenceImageWindow window)
    {
        var bounds = window.GetLayoutBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return 0.75;
        }

        return Math.Clamp(bounds.Height / bounds.Width, 0.35, 2.2);
    }

    /// <summary>
    /// Layout bounds of every other visible window with a positive size, used by the active window
    /// while snapping.
    /// </summary>
    private IReadOnlyList<Rect> GetSnapTargetsForWindow(ReferenceImageWindow activeWindow)
    {
        return _windows
            .Where(window => !ReferenceEquals(window, activeWindow) && window.IsVisible)
            .Select(window => window.GetLayoutBounds())
            .Where(bounds => bounds.Width > 0 && bounds.Height > 0)
            .ToList();
    }

    /// <summary>
    /// Applies lock state to every managed window and sets ClickThroughAppliedState from how many
    /// were attempted and how many failed.
    /// </summary>
    private void ApplyReferenceLockRuntimeState(bool showToast)
    {
        var runtimeApplicationCount = 0;
        var runtimeApplicationFailureCount = 0;
        foreach (var window in _windows.ToList())
        {
            if (!_stateByWindow.TryGetValue(window, out var state))
            {
                continue;
            }

            runtimeApplicationCount++;
            if (!ApplyReferenceLockRuntimeStateToWindow(window, state, showToast).Success)
            {
                runtimeApplicationFailureCount++;
            }
        }

        ClickThroughAppliedState = RuntimeAppliedStatePolicy.Aggregate(
            runtimeApplicationCount,
            runtimeApplicationFailureCount);
    }

    /// <summary>
    /// Sets the window's lock and, under trace-assist auto-opacity, forces 0.55 while remembering
    /// the earlier opacity only the first time, so repeated calls do not record 0.55. When trace
    /// assist no longer applies, the remembered opacity is restored and forgotten. Only the lock
    /// result is returned.
    /// </summary>
    private PhotoAny.Models.WindowApplyResult ApplyReferenceLockRuntimeStateToWindow(
        ReferenceImageWindow window,
        WorkspaceReferenceState state,
        bool showToast)
    {
        var shouldUseTraceAssist = state.IsLocked && CurrentWorkspace.TraceAssistAutoOpacity;
        var result = window.SetLocked(state.IsLocked, showToast: showToast);
        if (shouldUseTraceAssist)
        {
            if (!_opacityBeforeTraceAssist.ContainsKey(window.ReferenceId))
            {
                _opacityBeforeTraceAssist[window.ReferenceId] = state.Opacity;
            }

            window.SetOpacity(0.55, showToast: false);
            return result;
        }

        if (_opacityBeforeTraceAssist.TryGetValue(window.ReferenceId, out var originalOpacity))
        {
            window.SetOpacity(originalOpacity, showToast: false);
            _opacityBeforeTraceAssist.Remove(window.ReferenceId);
        }
        return result;
    }

    /// <summary>
    /// Changes the global visibility flag and returns false without side effects when it is
    /// unchanged. Hiding closes any open menu. Each window is updated, windows without a state
    /// entry just get SetHidden, and z-order is reasserted only when showing.
    /// </summary>
    private bool SetImagesVisibility(bool visible, bool saveAfterChange, bool notifyChanged = true)
    {
        var changed = _imagesVisible.Set(visible);
        if (!changed)
        {
            return false;
        }

        if (!visible)
        {
            CloseOpenReferenceContextMenu();
        }

        CurrentWorkspace.IsHidden = !visible;
        if (changed)
        {
            // User changes persist with version 1.
            _persistImagesVisible?.Invoke(visible, 1);
        }
        var attemptedCount = 0;
        var failedCount = 0;
        foreach (var window in _windows.ToList())
        {
            attemptedCount++;
            if (_stateByWindow.TryGetValue(window, out var state))
            {
                if (!ApplyVisibilityStateToWindow(window, state).Success)
                {
                    failedCount++;
                }
            }
            else if (!window.SetHidden(!visible).Success)
            {
                failedCount++;
            }
        }

        VisibilityAppliedState = RuntimeAppliedStatePolicy.Aggregate(attemptedCount, failedCount);

        if (visible)
        {
            RestoreReferenceWindowZOrder();
        }

        if (saveAfterChange)
        {
            SaveCurrentWorkspace(false);
        }

        if (notifyChanged)
        {
            WorkspaceChanged?.Invoke();
        }
        return true;
    }

    /// <summary>
    /// Sets every reference's own hidden flag, which is separate from global visibility, and
    /// returns false when none changed. Hiding clears the selection, and z-order is reasserted only
    /// when unhiding while images are globally visible.
    /// </summary>
    public bool SetAllReferenceImagesHidden(bool hidden)
    {
        if (hidden)
        {
            CloseOpenReferenceContextMenu();
        }

        var changed = false;
        foreach (var state in CurrentWorkspace.References)
        {
            if (state.IsHidden == hidden)
            {
                continue;
            }

            state.IsHidden = hidden;
            state.UpdatedAt = DateTime.Now;
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        if (hidden)
        {
            _selectedReferenceIds.Clear();
            ApplyReferenceSelectionVisuals();
        }

        var failedCount = 0;
        foreach (var window in _windows.ToList())
        {
            if (_stateByWindow.TryGetValue(window, out var state) &&
                !ApplyVisibilityStateToWindow(window, state).Success)
            {
                failedCount++;
            }
        }
        VisibilityAppliedState = RuntimeAppliedStatePolicy.Aggregate(
            _stateByWindow.Count,
            failedCount);

        if (!hidden && ImagesVisible)
        {
            RestoreReferenceWindowZOrder();
        }

        SaveCurrentWorkspace(false);
        WorkspaceChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Combines global visibility and the reference's own flag through the visibility policy.
    /// </summary>
    private bool IsReferenceMasked(WorkspaceReferenceState state)
    {
        return ReferenceVisibilityPolicy.IsMasked(ImagesVisible, state.IsHidden);
    }

    /// <summary>
    /// Sets the mask and reapplies lock state, since showing a window again needs its click-through
    /// and opacity set again; a lock failure replaces the visibility result.
    /// </summary>
    private PhotoAny.Models.WindowApplyResult ApplyVisibilityStateToWindow(
        ReferenceImageWindow window,
        WorkspaceReferenceState state)
    {
        var shouldMask = IsReferenceMasked(state);
        var visibilityResult = window.SetHidden(shouldMask);
        var lockResult = ApplyReferenceLockRuntimeStateToWindow(window, state, false);
        if (!lockResult.Success)
        {
            visibilityResult = lockResult;
        }

        return visibilityResult;
    }

    /// <summary>
    /// Used by the final restore pass: applies visibility to all managed windows, records the
    /// aggregate and reasserts z-order.
    /// </summary>
    private void ApplyVisibilityStateToAllRuntimeWindows()
    {
        var failedCount = 0;
        foreach (var window in _windows.ToList())
        {
            if (_stateByWindow.TryGetValue(window, out var state) &&
                !ApplyVisibilityStateToWindow(window, state).Success)
            {
                failedCount++;
            }
        }
        VisibilityAppliedState = RuntimeAppliedStatePolicy.Aggregate(
            _stateByWindow.Count,
            failedCount);
        RestoreReferenceWindowZOrder();
    }

    /// <summary>
    /// Moving the window to the end keeps _windows in stacking order for hit-testing and z-order
    /// restoring; unmanaged windows are ignored.
    /// </summary>
    private void MarkAsTopMostTarget(ReferenceImageWindow window)
    {
        if (!_windows.Contains(window))
        {
            return;
        }

        _windows.Remove(window);
        _windows.Add(window);
        LastActiveWindow = window;
        window.EnsureNativeTopmost();
    }

    /// <summary>
    /// Opening a menu on a second window closes the first, so at most one reference menu is tracked
    /// as open.
    /// </summary>
    private void HandleReferenceContextMenuOpened(ReferenceImageWindow window)
    {
        if (_openReferenceContextMenuOwner is not null &&
            !ReferenceEquals(_openReferenceContextMenuOwner, window))
        {
            CloseOpenReferenceContextMenu();
        }

        _openReferenceContextMenuOwner = window;
    }

    /// <summary>
    /// Clears the owner only if this window still owns it, so a late close event from an older menu
    /// does not clear a newer one.
    /// </summary>
    private void HandleReferenceContextMenuClosed(ReferenceImageWindow window)
    {
        if (ReferenceEquals(_openReferenceContextMenuOwner, window))
        {
            _openReferenceContextMenuOwner = null;
        }
    }

    private void CloseReferenceContextMenuIfOwnedBy(string referenceId)
    {
        if (_openReferenceContextMenuOwner is not null &&
            string.Equals(_openReferenceContextMenuOwner.ReferenceId, referenceId, StringComparison.OrdinalIgnoreCase))
        {
            CloseOpenReferenceContextMenu();
        }
    }

    /// <summary>
    /// The field is cleared before closing, so the resulting closed notification finds no owner to
    /// clear.
    /// </summary>
    private void CloseOpenReferenceContextMenu()
    {
        var owner = _openReferenceContextMenuOwner;
        _openReferenceContextMenuOwner = null;
        owner?.CloseReferenceContextMenu();
    }

    /// <summary>
    /// Reasserts native topmost for visible windows in list order, then resets LastActiveWindow to
    /// the list's last entry, even if that window is hidden.
    /// </summary>
    private void RestoreReferenceWindowZOrder()
    {
        foreach (var window in _windows.Where(item => item.IsVisible).ToList())
        {
            window.EnsureNativeTopmost();
        }

        LastActiveWindow = _windows.LastOrDefault();
    }

    /// <summary>
    /// A workspace marked locked with references but none locked individually, as in older files,
    /// has every reference locked. If any reference is already locked, nothing changes.
    /// </summary>
    private static void MigrateLegacyWorkspaceLockState(WorkspaceState workspace)
    {
        if (!workspace.IsLocked || workspace.References.Count == 0 || workspace.References.Any(item => item.IsLocked))
        {
            return;
        }

        foreach (var reference in workspace.References)
        {
            reference.IsLocked = true;
        }
    }

    /// <summary>
    /// The workspace-level lock is derived, not user set: true only when references exist and all
    /// are locked, so an empty workspace is never locked.
    /// </summary>
    private void UpdateLegacyWorkspaceLockSummary()
    {
        CurrentWorkspace.IsLocked = CurrentWorkspace.References.Count > 0 &&
                                    CurrentWorkspace.References.All(item => item.IsLocked);
        CurrentWorkspace.TraceAssistMousePassthrough = true;
    }

    /// <summary>
    /// A reference counts as available only when its path is set and the file exists now.
    /// </summary>
    private static bool IsReferenceAssetAvailable(WorkspaceReferenceState state)
    {
        return !string.IsNullOrWhiteSpace(state.SourcePath) && File.Exists(state.SourcePath);
    }

    /// <summary>
    /// Copies every listed field into a new state so snapshots handed out do not share the live
    /// object.
    /// </summary>
    private static WorkspaceReferenceState CloneState(WorkspaceReferenceState state)
    {
        return new WorkspaceReferenceState
        {
            Id = state.Id,
            SourcePath = state.SourcePath,
            OriginalSourcePath = state.OriginalSourcePath,
            IsTextBox = state.IsTextBox,
            TextContent = state.TextContent,
            ContentRevision = state.ContentRevision,
            Left = state.Left,
            Top = state.Top,
            Width = state.Width,
            Height = state.Height,
            Opacity = state.Opacity,
            IsLocked = state.IsLocked,
            IsHidden = state.IsHidden,
            ShowImageInfo = state.ShowImageInfo,
            RightDockRestoreAvailable = state.RightDockRestoreAvailable,
            RightDockRestoreLeft = state.RightDockRestoreLeft,
            RightDockRestoreTop = state.RightDockRestoreTop,
            RightDockRestoreWidth = state.RightDockRestoreWidth,
            RightDockRestoreOpacity = state.RightDockRestoreOpacity,
            RotationDegrees = state.RotationDegrees,
            FlipHorizontal = state.FlipHorizontal,
            FlipVertical = state.FlipVertical,
            CreatedAt = state.CreatedAt,
            UpdatedAt = state.UpdatedAt
        };
    }

    /// <summary>
    /// Wraps an action as IDisposable; Interlocked.Exchange takes the action out before running it,
    /// so repeated or concurrent Dispose calls run it once.
    /// </summary>
    private sealed class DelegateDisposable : IDisposable
    {
        private Action? _dispose;

        public DelegateDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            var dispose = Interlocked.Exchange(ref _dispose, null);
            dispose?.Invoke();
        }
    }
}
