/*
 * Snapshot of received bytes, where the total and the percent may be null.
 */
namespace PhotoAny.Models;

public sealed class UpdateDownloadProgress
{
    public long BytesReceived { get; init; }
    public long? TotalBytes { get; init; }
    public double? Percent { get; init; }
}
