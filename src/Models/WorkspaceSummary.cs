/*
 * Flat description of a workspace for display, with counts and flags. Strings default to empty and
 * numbers to zero.
 */
using System;

namespace PhotoAny.Models;

public sealed class WorkspaceSummary
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PreviewImagePath { get; set; } = string.Empty;
    public int ReferenceCount { get; set; }
    public int HiddenReferenceCount { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsAutoSaved { get; set; }
    public bool IsAssistModeEnabled { get; set; }
    public bool IsWorkspaceHidden { get; set; }
    /// <summary>
    /// Nullable, so a summary with no order set can be told apart from order zero.
    /// </summary>
    public int? DisplayOrder { get; set; }
    public DateTime UpdatedAt { get; set; }
}
