/*
 * Holds two path strings, SourcePath and OriginalSourcePath, as one immutable value.
 */
namespace PhotoAny.Services;

internal readonly record struct ReferenceAssetWriteResult(
    string SourcePath,
    string OriginalSourcePath);
