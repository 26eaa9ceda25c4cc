/*
 * Each test builds a WorkspaceStore over a fresh folder and checks what its calls leave on disk:
 * app_state.json, each workspace's workspace.json, workspace_index.json and the trash folder.
 * Store calls come first and assertions after, so each check shows the persisted effect of the
 * steps before it.
 */
using System.Text.Json;
using PhotoAny.Models;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// Workspaces on disk through WorkspaceStore. Only paths that touch no WPF type run here:
/// LoadWorkspace (and with it LoadCurrentOrCreate and RenameWorkspace) always reaches
/// RestoreMissingReferencesFromImageFolder, which needs PresentationCore, so files are read back
/// with the program's own models and through the index listing instead.
/// </summary>
public class WorkspaceStoreTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a distinct root and
    /// no test sees another's files.
    /// </summary>
    private static string NewRoot() => Path.Combine(TestDataRoot.Path, "store-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Joins the parts into one path and reads the whole file; a missing file throws and so fails
    /// the test.
    /// </summary>
    private static T ReadJson<T>(params string[] parts) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(parts)))!;

    [Fact]
    public void Workspaces_CreateRenameSwitchReorderDelete_KeepIndexAndFilesInStep()
    {
        var root = NewRoot();
        var store = new WorkspaceStore(root);
        // Each SaveCurrent also records that workspace as current in app_state.json, so after the
        // second save the second workspace is current.
        var first = store.CreateUnnamedWorkspace();
        store.SaveCurrent(first);
        var second = store.CreateUnnamedWorkspace();
        store.SaveCurrent(second);
        Assert.NotEqual(first.Name, second.Name);
        Assert.Equal(second.Id, ReadJson<AppState>(root, "app_state.json").CurrentWorkspaceId);

        // The manager renames the current workspace in memory and saves it; saving as current is
        // also what a switch writes.
        first.Name = "Sketches";
        store.SaveCurrent(first);
        Assert.Equal(first.Id, ReadJson<AppState>(root, "app_state.json").CurrentWorkspaceId);
        Assert.Equal("Sketches", ReadJson<WorkspaceState>(store.WorkspacesFolder, first.Id, "workspace.json").Name);

        // A new store over the same root has only the disk to go on, so this listing shows the
        // rename was written and not just held in memory.
        var listed = new WorkspaceStore(root).ListWorkspaceSummaries(first.Id);
        Assert.Equal(2, listed.Count);
        Assert.True(listed.Single(item => item.Id == first.Id).IsCurrent);
        Assert.Equal("Sketches", listed.Single(item => item.Id == first.Id).Name);

        // Puts the second workspace before the first; the out value is not needed here.
        Assert.True(store.SaveWorkspaceSortOrder([second.Id, first.Id], out _));
        // A later save must not drop the order the user set.
        store.SaveCurrent(first);
        Assert.Equal([second.Id, first.Id], store.ListWorkspaceSummaries(first.Id).Select(item => item.Id));
        // DisplayOrder counts from zero, so the workspace placed first gets 0.
        Assert.Equal(0, ReadJson<WorkspaceIndex>(store.WorkspacesFolder, "workspace_index.json").Items.Single(item => item.Id == second.Id).DisplayOrder);

        // The workspace folder moves to trash/workspaces under its id plus an underscore suffix;
        // because it was current, the current id in app_state.json becomes empty.
        Assert.True(store.DeleteWorkspace(first.Id, out _));
        Assert.False(Directory.Exists(Path.Combine(store.WorkspacesFolder, first.Id)));
        Assert.Single(Directory.GetDirectories(Path.Combine(store.TrashFolderPath, "workspaces"), first.Id + "_*"));
        Assert.Equal([second.Id], store.ListWorkspaceSummaries(second.Id).Select(item => item.Id));
        Assert.Equal(string.Empty, ReadJson<AppState>(root, "app_state.json").CurrentWorkspaceId);
    }

    [Fact]
    public void References_SavedAndReadBack_KeepLayoutFlagsAndTextBoxes_MissingFileIsNotCounted()
    {
        var store = new WorkspaceStore(NewRoot());
        var workspace = store.CreateUnnamedWorkspace();
        var images = Path.Combine(store.WorkspacesFolder, workspace.Id, "images");
        Directory.CreateDirectory(images);
        // Only the file's existence matters here, so one byte is enough.
        File.WriteAllBytes(Path.Combine(images, "image.png"), [1]);
        File.WriteAllBytes(Path.Combine(images, "text.png"), [1]);
        workspace.References.Add(new WorkspaceReferenceState
        {
            Id = "image", SourcePath = Path.Combine(images, "image.png"),
            Left = -1200.5, Top = 80, Width = 333, Height = 250, Opacity = 0.4,
            IsLocked = true, IsHidden = true, RotationDegrees = 90, FlipHorizontal = true
        });
        workspace.References.Add(new WorkspaceReferenceState
        {
            Id = "text", SourcePath = Path.Combine(images, "text.png"), IsTextBox = true,
            TextContent = "line one\nline two", Width = 2000, Height = 50, RotationDegrees = 90
        });
        // No file is written for this path, so this reference has no image behind it.
        workspace.References.Add(new WorkspaceReferenceState { Id = "missing", SourcePath = Path.Combine(images, "missing.png") });
        store.SaveCurrent(workspace);

        var saved = ReadJson<WorkspaceState>(store.WorkspacesFolder, workspace.Id, "workspace.json").References;
        var image = saved.Single(item => item.Id == "image");
        // The image reference keeps a negative, fractional Left and its other values as given;
        // only text boxes are clamped.
        Assert.Equal((-1200.5, 80d, 333d, 250d, 0.4), (image.Left, image.Top, image.Width, image.Height, image.Opacity));
        Assert.True(image.IsLocked && image.IsHidden && image.FlipHorizontal);
        Assert.Equal(90, image.RotationDegrees);
        // Text boxes are clamped to 240..1200 × 120..900 and never turned.
        var text = saved.Single(item => item.Id == "text");
        // Worked case: width 2000 drops to 1200, height 50 rises to 120, and rotation 90 becomes
        // 0.
        Assert.Equal(("line one\nline two", 1200d, 120d, 0d), (text.TextContent, text.Width, text.Height, text.RotationDegrees));
        // The reference without its file stays in the workspace but is not counted as available.
        Assert.Contains(saved, item => item.Id == "missing");
        var summary = store.ListWorkspaceSummaries(workspace.Id).Single();
        // Three references minus the missing one gives 2 available; only "image" is hidden, giving
        // 1.
        Assert.Equal((2, 1), (summary.ReferenceCount, summary.HiddenReferenceCount));
    }

    [Fact]
    public void DeleteReferenceAsset_MovesCurrentAndFirstVersionToTrash_LeavesOutsideFilesAlone()
    {
        var store = new WorkspaceStore(NewRoot());
        // The workspace folder is named with a random id and never created through the store, so
        // asset deletion works from the paths alone.
        var images = Path.Combine(store.WorkspacesFolder, Guid.NewGuid().ToString("D"), "images");
        Directory.CreateDirectory(Path.Combine(images, ".originals"));
        var current = Path.Combine(images, "ref.png");
        var original = Path.Combine(images, ".originals", "ref.png");
        // This file lies outside the store root, so deleting an asset that points to it must leave
        // it in place.
        var outside = Path.Combine(TestDataRoot.Path, "outside-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(current, [1]);
        File.WriteAllBytes(original, [2]);
        File.WriteAllBytes(outside, [3]);

        store.DeleteReferenceAsset(new WorkspaceReferenceState { SourcePath = current, OriginalSourcePath = original });
        store.DeleteReferenceAsset(new WorkspaceReferenceState { SourcePath = outside });

        Assert.False(File.Exists(current) || File.Exists(original));
        var trashed = Directory.GetFiles(Path.Combine(store.TrashFolderPath, "images"), "ref_*.png");
        // The bytes 1 and 2 tell the trashed current and first-version files apart; ordering by
        // that byte makes the check independent of the renamed "ref_*" file names.
        Assert.Equal([[1], [2]], trashed.Select(File.ReadAllBytes).OrderBy(bytes => bytes[0]));
        Assert.True(File.Exists(outside));
    }
}
