using System.Windows.Media.Imaging;
using PhotoAny.Services;

namespace PhotoAny.Models;

public sealed record WebImageLoadResult(BitmapSource? Image, WebImageLoadStatus Status);

public sealed record WebImageBytesResult(bool IsSuccess, byte[]? Bytes, string? ContentType, WebImageLoadStatus Status);
