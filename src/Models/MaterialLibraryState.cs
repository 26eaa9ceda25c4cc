/*
 * Holds library folders and an update time that defaults to local construction time.
 */
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed class MaterialLibraryState
{
    public List<MaterialLibraryFolder> Folders { get; set; } = [];

    public System.DateTime UpdatedAt { get; set; } = System.DateTime.Now;
}
