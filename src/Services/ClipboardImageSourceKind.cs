/*
 * Where a clipboard image came from; None is 0, the default value.
 */
namespace PhotoAny.Services;

public enum ClipboardImageSourceKind
{
    None,
    ClipboardBitmap,
    LocalFile,
    DataUrl,
    NetworkImageUrl
}
