/*
 * Turns a list of page images into a PDF with one JPEG image per A4 page. SaveAsync checks the
 * arguments and runs SaveCore on its own STA background thread, returning a task that completes
 * with that thread. SaveCore takes or loads each image, and EncodePage flattens it onto white and
 * compresses it to JPEG. WritePdf then writes the catalog, page tree, per-page objects,
 * cross-reference table and trailer by hand, using ComputePageLayout to centre each image. The PDF
 * is written to a temporary file in the target directory, which is then moved over the output
 * path.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;

using WpfFlowDirection = System.Windows.FlowDirection;

namespace PhotoAny.Services;

/// <summary>
/// Exports already materialised in-memory page images (including the editor's
/// unsaved adjustments passed via PdfPageInput.Image) into a compact,
/// embedded-JPEG PDF. Each source image is encoded exactly once and the document
/// is written to a temporary file before replacing the output path.
/// </summary>
internal static class PdfDocumentService
{
    /// <summary>
    /// A4 page dimensions in PDF points (1/72 inch); PageMargin is also in points and applies on
    /// every side.
    /// </summary>
    private const double A4ShortSide = 595.28;
    private const double A4LongSide = 841.89;
    private const double PageMargin = 24;

    /// <summary>
    /// WPF imaging types such as DrawingVisual and RenderTargetBitmap need an STA thread, so the
    /// work runs on a dedicated thread rather than the thread pool. RunContinuationsAsynchronously
    /// keeps awaiting code from resuming on that exporter thread. Argument errors throw
    /// synchronously before any thread starts; cancellation ends the task as canceled, and any
    /// other exception faults it.
    /// </summary>
    public static Task SaveAsync(string outputPath, IReadOnlyList<PdfPageInput> pages, IProgress<PdfExportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0)
        {
            throw new ArgumentException("At least one PDF page is required.", nameof(pages));
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                SaveCore(outputPath, pages, progress, cancellationToken);
                completion.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "PhotoAny PDF exporter"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return completion.Task;
    }

    /// <summary>
    /// All pages are encoded into memory before any file is written, so a failure or cancellation
    /// during encoding leaves the output path untouched. Progress is reported twice per page,
    /// before and after encoding: for 3 pages the counts are 0, 1, 1, 2, 2, 3.
    /// </summary>
    private static void SaveCore(string outputPath, IReadOnlyList<PdfPageInput> pages, IProgress<PdfExportProgress>? progress, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath))
            ?? throw new DirectoryNotFoundException();
        Directory.CreateDirectory(directory);

        // The temporary name starts with a dot and carries a GUID so concurrent exports cannot
        // collide. It sits in the output directory so the final move stays within that directory.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var encodedPages = new List<EncodedPdfPage>(pages.Count);
            for (var index = 0; index < pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = pages[index];
                progress?.Report(new PdfExportProgress(index, pages.Count, page.DisplayName));

                // An in-memory image on the input takes precedence over reading its file.
                var source = page.Image ?? ImageFileService.TryLoadBitmapSourceFromFile(page.FilePath)
                    ?? throw new InvalidDataException($"Unable to read image: {page.DisplayName}");
                encodedPages.Add(EncodePage(source));

                progress?.Report(new PdfExportProgress(index + 1, pages.Count, page.DisplayName));
            }

            cancellationToken.ThrowIfCancellationRequested();
            WritePdf(temporaryPath, encodedPages);
            File.Move(temporaryPath, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // when writing or moving failed; deletion errors are swallowed so they cannot replace
            // the exception already propagating.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    private static EncodedPdfPage EncodePage(BitmapSource source)
    {
        // Both sizes are clamped to at least 1 because RenderTargetBitmap rejects zero dimensions;
        // the same clamped values are stored with the JPEG and later drive the PDF image size and
        // layout.
        var pixelWidth = Math.Max(1, source.PixelWidth);
        var pixelHeight = Math.Max(1, source.PixelHeight);
        // At 96 DPI one device-independent unit is one pixel, so the pixel-sized rectangles below
        // fill the bitmap exactly, whatever DPI the source carries.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var drawingContext = visual.RenderOpen())
        {
            // The white fill goes down first because JPEG has no alpha channel, so transparent
            // areas of the source come out white.
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, pixelHeight));
            drawingContext.DrawImage(source, new Rect(0, 0, pixelWidth, pixelHeight));
        }

        bitmap.Render(visual);
        bitmap.Freeze();

        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return new EncodedPdfPage(stream.ToArray(), pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Object numbers are fixed: 1 is the catalog, 2 the page tree, and page i uses 3+3i for the
    /// page, 4+3i for its image and 5+3i for its content stream. For 2 pages objectCount is 8, the
    /// pages use 3–5 and 6–8, and Kids is "3 0 R 6 0 R". FileMode.CreateNew throws if the path
    /// already exists.
    /// </summary>
    internal static void WritePdf(string path, IReadOnlyList<EncodedPdfPage> pages)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        writer.Write(Encoding.ASCII.GetBytes("%PDF-1.4\n"));
        writer.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);

        var objectCount = 2 + pages.Count * 3;
        // offsets is indexed by object number, so slot 0 stays unused and lines up with the free
        // head entry of the cross-reference table.
        var offsets = new long[objectCount + 1];
        WriteObject(writer, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(index => $"{3 + index * 3} 0 R"));
        WriteObject(writer, offsets, 2, $"<< /Type /Pages /Count {pages.Count} /Kids [{kids}] >>");

        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            var pageObject = 3 + index * 3;
            var imageObject = pageObject + 1;
            var contentObject = pageObject + 2;
            var (pageWidth, pageHeight, x, y, imageWidth, imageHeight) = ComputePageLayout(page.PixelWidth, page.PixelHeight);

            WriteObject(writer, offsets, pageObject,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(pageWidth)} {F(pageHeight)}] " +
                $"/Resources << /XObject << /Im{index + 1} {imageObject} 0 R >> >> " +
                $"/Contents {contentObject} 0 R >>");
            // /DCTDecode lets the JPEG bytes be embedded unchanged; /Length must equal their exact
            // count, and the newline WriteStreamObject adds after the data is outside that count.
            WriteStreamObject(writer, offsets, imageObject,
                $"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} " +
                $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {page.JpegBytes.Length} >>",
                page.JpegBytes);
            // The cm operator maps the image's unit square to the fitted size and moves it to the
            // centred origin; q and Q save and restore the graphics state around the drawing.
            var content = Encoding.ASCII.GetBytes($"q\n{F(imageWidth)} 0 0 {F(imageHeight)} {F(x)} {F(y)} cm\n/Im{index + 1} Do\nQ\n");
            WriteStreamObject(writer, offsets, contentObject, $"<< /Length {content.Length} >>", content);
        }

        // Each cross-reference entry is exactly 20 bytes: a 10-digit byte offset, a 5-digit
        // generation, the n or f flag, a space and a newline, which is why both formats pad with
        // zeros.
        var xrefPosition = stream.Position;
        writer.Write(Encoding.ASCII.GetBytes($"xref\n0 {objectCount + 1}\n"));
        writer.Write(Encoding.ASCII.GetBytes("0000000000 65535 f \n"));
        for (var objectNumber = 1; objectNumber <= objectCount; objectNumber++)
        {
            writer.Write(Encoding.ASCII.GetBytes($"{offsets[objectNumber]:0000000000} 00000 n \n"));
        }

        writer.Write(Encoding.ASCII.GetBytes($"trailer\n<< /Size {objectCount + 1} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF\n"));
    }

    /// <summary>
    /// Page size and image placement in points. Pages are landscape A4 only when the image is
    /// strictly wider than tall; square images get portrait. The image is fitted inside a 24-point
    /// margin and centred. For 1000×500 px: the page is 841.89×595.28, scale = min(793.89/1000,
    /// 547.28/500) = 0.79389, the image is 793.89×396.945, x = 24, and y ≈ 99.168.
    /// </summary>
    internal static PdfPageLayout ComputePageLayout(int pixelWidth, int pixelHeight)
    {
        var landscape = pixelWidth > pixelHeight;
        var pageWidth = landscape ? A4LongSide : A4ShortSide;
        var pageHeight = landscape ? A4ShortSide : A4LongSide;
        var maxWidth = pageWidth - PageMargin * 2;
        var maxHeight = pageHeight - PageMargin * 2;
        // Pages made by EncodePage have at least 1 pixel per side, so these divisions never see
        // zero on that path.
        var scale = Math.Min(maxWidth / pixelWidth, maxHeight / pixelHeight);
        var imageWidth = pixelWidth * scale;
        var imageHeight = pixelHeight * scale;
        return new PdfPageLayout(pageWidth, pageHeight, (pageWidth - imageWidth) / 2, (pageHeight - imageHeight) / 2, imageWidth, imageHeight);
    }

    private static void WriteObject(BinaryWriter writer, long[] offsets, int objectNumber, string body)
    {
        // The offset is captured before writing, so it points at the object header that the
        // cross-reference table must reference.
        offsets[objectNumber] = writer.BaseStream.Position;
        writer.Write(Encoding.ASCII.GetBytes($"{objectNumber} 0 obj\n{body}\nendobj\n"));
    }

    private static void WriteStreamObject(BinaryWriter writer, long[] offsets, int objectNumber, string dictionary, byte[] data)
    {
        offsets[objectNumber] = writer.BaseStream.Position;
        writer.Write(Encoding.ASCII.GetBytes($"{objectNumber} 0 obj\n{dictionary}\nstream\n"));
        writer.Write(data);
        writer.Write(Encoding.ASCII.GetBytes("\nendstream\nendobj\n"));
    }

    /// <summary>
    /// Invariant culture keeps a period as the decimal separator on every locale, as PDF syntax
    /// needs; at most three decimals are written and trailing zeros are dropped, so 24.0 becomes
    /// "24" and 793.89 stays "793.89".
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    internal sealed record EncodedPdfPage(byte[] JpegBytes, int PixelWidth, int PixelHeight);
}

/// <summary>Page size and image rectangle of one PDF page, in points from the bottom-left corner.</summary>
internal readonly record struct PdfPageLayout(double PageWidth, double PageHeight, double ImageX, double ImageY, double ImageWidth, double ImageHeight);
