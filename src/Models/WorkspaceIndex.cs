/*
 * List of workspace items; the schema version starts at 2.
 */
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed class WorkspaceIndex
{
    public int SchemaVersion { get; set; } = 2;
    public List<WorkspaceIndexItem> Items { get; set; } = new();
}
