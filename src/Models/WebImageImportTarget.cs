/*
 * Two import destinations; Workspace is 0, so it is the default.
 */
namespace PhotoAny.Models;

public enum WebImageImportTarget
{
    Workspace,
    MaterialLibrary
}
