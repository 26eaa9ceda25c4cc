using System;

namespace PhotoAny.Models;

/// <summary>
/// One workspace's entry in workspace_index.json.
/// </summary>
public sealed class WorkspaceIndexItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PreviewImagePath { get; set; } = string.Empty;
    public int ReferenceCount { get; set; }
    public int HiddenReferenceCount { get; set; }
    public bool IsAssistModeEnabled { get; set; }
    public bool IsWorkspaceHidden { get; set; }
    public bool IsAutoSaved { get; set; }
    public int? DisplayOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
