/*
 * Two split modes; MaximumFrameCount is 0, so it is the default value.
 */
namespace PhotoAny.Models;

public enum GifSplitMode
{
    MaximumFrameCount,
    FrameInterval
}
