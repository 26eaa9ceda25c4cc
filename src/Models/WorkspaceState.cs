/*
 * Settings and references for one workspace. A new instance gets a fresh GUID id and has three
 * options on by default.
 */
using System;
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed class WorkspaceState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public bool IsHidden { get; set; }
    public bool IsRightDockCollapsed { get; set; }
    public bool TraceAssistMousePassthrough { get; set; } = true;
    public bool TraceAssistAutoOpacity { get; set; } = true;
    public bool AskBeforeExit { get; set; } = true;
    /// <summary>
    /// Both stamps use local time, not UTC, and both take the construction time until they are
    /// assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<WorkspaceReferenceState> References { get; set; } = new();
}
