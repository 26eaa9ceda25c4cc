/*
 * Carries the settings and the outcome of a clipboard image load. The options say whether network
 * images may be fetched and set a byte cap. The result pairs an optional image with a status,
 * detail text, source URI and source kind. Each factory method fixes which fields its status
 * fills.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

public sealed record ClipboardImageLoadOptions(
    bool AllowNetworkImages,
    long MaxNetworkImageBytes)
{
    /// <summary>
    /// A new instance on each access, with network loading allowed and the service's 20 MB default
    /// cap.
    /// </summary>
    public static ClipboardImageLoadOptions AllowAllDefault => new(
        AllowNetworkImages: true,
        MaxNetworkImageBytes: ClipboardImageService.DefaultMaxNetworkImageBytes);
}

public sealed record ClipboardImageLoadResult(
    BitmapSource? Image,
    ClipboardImageLoadStatus Status,
    string? Detail = null,
    Uri? SourceUri = null,
    ClipboardImageSourceKind SourceKind = ClipboardImageSourceKind.None)
{
    /// <summary>
    /// Only this factory sets Image. Each failure factory leaves Image null and SourceKind at None.
    /// </summary>
    public static ClipboardImageLoadResult Loaded(
        BitmapSource image,
        ClipboardImageSourceKind sourceKind = ClipboardImageSourceKind.ClipboardBitmap,
        Uri? sourceUri = null) =>
        new(image, ClipboardImageLoadStatus.Loaded, SourceUri: sourceUri, SourceKind: sourceKind);

    public static ClipboardImageLoadResult NoImage() => new(null, ClipboardImageLoadStatus.NoImage);

    public static ClipboardImageLoadResult ReadFailed(string? detail) =>
        new(null, ClipboardImageLoadStatus.ImageReadFailed, detail);

    /// <summary>
    /// Detail holds the full URI text here. UnsupportedUrlScheme below puts only the scheme, such
    /// as "ftp", in Detail.
    /// </summary>
    public static ClipboardImageLoadResult NetworkBlocked(Uri uri) =>
        new(null, ClipboardImageLoadStatus.NetworkImageBlocked, uri.ToString(), uri);

    /// <summary>
    /// Detail reports the configured limit, not the number of bytes actually seen.
    /// </summary>
    public static ClipboardImageLoadResult NetworkTooLarge(Uri uri, long limitBytes) =>
        new(null, ClipboardImageLoadStatus.NetworkImageTooLarge, $"{uri} exceeds {limitBytes} bytes", uri);

    public static ClipboardImageLoadResult NetworkFailed(Uri uri, string? detail) =>
        new(null, ClipboardImageLoadStatus.NetworkImageFailed, detail, uri);

    public static ClipboardImageLoadResult NetworkCancelled(Uri uri, string? detail) =>
        new(null, ClipboardImageLoadStatus.NetworkImageCancelled, detail, uri);

    public static ClipboardImageLoadResult NetworkUnsupportedFormat(
        Uri uri,
        string? detail) =>
        new(null, ClipboardImageLoadStatus.NetworkImageUnsupportedFormat, detail, uri);

    public static ClipboardImageLoadResult NetworkDecodeFailed(
        Uri uri,
        string? detail) =>
        new(null, ClipboardImageLoadStatus.NetworkImageDecodeFailed, detail, uri);

    public static ClipboardImageLoadResult UnsupportedUrlScheme(Uri uri) =>
        new(null, ClipboardImageLoadStatus.UnsupportedUrlScheme, uri.Scheme, uri);
}
