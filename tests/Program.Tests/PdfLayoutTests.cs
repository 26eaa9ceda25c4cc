using System.Text;
using System.Text.RegularExpressions;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

public class PdfLayoutTests
{
    [Fact]
    public void SquareAndTallImagesGetAPortraitPageAndFitInsideTheMargin()
    {
        // The wide case is checked in the written PDF below.
        var square = PdfDocumentService.ComputePageLayout(300, 300);
        Assert.Equal((595.28, 841.89), (square.PageWidth, square.PageHeight));
        Assert.Equal(547.28, square.ImageWidth, 6);
        var tall = PdfDocumentService.ComputePageLayout(100, 4000);
        Assert.Equal(793.89, tall.ImageHeight, 6);
        Assert.Equal(24, tall.ImageY, 6);
        Assert.Equal((595.28 - tall.ImageWidth) / 2, tall.ImageX, 6);
    }

    [Fact]
    public void WrittenPdfHasOnePagePerImageAndACrossReferenceTableThatPointsAtEachObject()
    {
        var path = Path.Combine(Path.GetTempPath(), "photoany-pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            PdfDocumentService.WritePdf(path,
            [
                new PdfDocumentService.EncodedPdfPage([0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9], 1000, 500),
                new PdfDocumentService.EncodedPdfPage([0xFF, 0xD8, 0x03, 0xFF, 0xD9], 300, 600)
            ]);
            var bytes = File.ReadAllBytes(path);
            var text = Encoding.Latin1.GetString(bytes);
            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.EndsWith("%%EOF\n", text);
            Assert.Contains("/Type /Pages /Count 2 /Kids [3 0 R 6 0 R]", text);
            Assert.Contains("/MediaBox [0 0 841.89 595.28]", text);
            Assert.Contains("/MediaBox [0 0 595.28 841.89]", text);
            Assert.Contains("/Width 1000 /Height 500 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length 6 >>\nstream\n\u00FF\u00D8\u0001\u0002\u00FF\u00D9\nendstream", text);
            Assert.Contains("793.89 0 0 396.945 24 99.168 cm\n/Im1 Do", text);

            var startXref = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n").Groups[1].Value);
            Assert.StartsWith("xref\n0 9\n0000000000 65535 f \n", text[startXref..]);
            var entries = Regex.Matches(text[startXref..], @"(\d{10}) 00000 n \n").Select(match => int.Parse(match.Groups[1].Value)).ToArray();
            Assert.Equal(8, entries.Length);
            for (var objectNumber = 1; objectNumber <= entries.Length; objectNumber++)
            {
                Assert.StartsWith($"{objectNumber} 0 obj\n", text[entries[objectNumber - 1]..]);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
