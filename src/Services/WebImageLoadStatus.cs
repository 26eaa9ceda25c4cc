/*
 * Web image load outcomes; Loaded is 0, so default(WebImageLoadStatus) is Loaded.
 */
namespace PhotoAny.Services;

public enum WebImageLoadStatus
{
    Loaded,
    Failed,
    Timeout,
    TooLarge,
    UnsupportedFormat,
    DecodeFailed
}
