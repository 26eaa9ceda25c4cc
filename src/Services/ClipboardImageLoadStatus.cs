/*
 * Outcomes of a clipboard image load. Loaded is 0, the default, and six members are specific to
 * network images.
 */
namespace PhotoAny.Services;

public enum ClipboardImageLoadStatus
{
    Loaded,
    NoImage,
    NetworkImageBlocked,
    NetworkImageTooLarge,
    NetworkImageFailed,
    NetworkImageCancelled,
    NetworkImageUnsupportedFormat,
    NetworkImageDecodeFailed,
    UnsupportedUrlScheme,
    ImageReadFailed
}
