/*
 * Defines a PDF page source, given by file path or in-memory image, and export progress counts.
 */
using System.Windows.Media.Imaging;

namespace PhotoAny.Models;

public sealed record PdfPageInput(
    string DisplayName,
    string? FilePath = null,
    BitmapSource? Image = null);

public readonly record struct PdfExportProgress(
    int Completed,
    int Total,
    string CurrentItem);
