using System;
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed class MaterialLibraryFolder
{
    /// <summary>
    /// The folder's full path.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsSystemImportedFolder { get; set; }
    public bool IsPinned { get; set; }
    public int? DisplayOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<MaterialLibraryItem> Items { get; set; } = [];
}

public sealed class MaterialLibraryItem
{
    public string Id { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public DateTime ImportedAt { get; set; } = DateTime.Now;
}

public sealed class MaterialLibraryFolderOption
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsSystemImportedFolder { get; set; }
}
