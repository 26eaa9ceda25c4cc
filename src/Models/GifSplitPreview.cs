/*
 * Holds the decoded frames of a GIF, its source frame count and its pixel size.
 */
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed record GifSplitPreview(
    int SourceFrameCount,
    int Width,
    int Height,
    IReadOnlyList<GifDecodedFrame> Frames);
