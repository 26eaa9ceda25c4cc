/*
 * Two workbench tabs; Split is 0, so default(GifWorkbenchTab) is Split.
 */
namespace PhotoAny.Models;

public enum GifWorkbenchTab
{
    Split,
    Merge
}
