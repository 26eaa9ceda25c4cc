/*
 * Tests the image helpers against tiny hand-built pixel buffers: edit adjustments, sharpening,
 * crop and tile math, trimming, line art, SVG tracing, and GIF frame selection, composition and
 * encoding. Fill, Paint and At write and read pixels as B, G, R, A bytes with four bytes per pixel
 * and a row stride of width * 4, so tests name colours in RGB while the buffers hold BGRA.
 * CoveredCells turns traced SVG path data back into pixel cells, and Blocks walks a GIF's block
 * stream so single extension and image blocks can be checked. No test shares state with another.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Windows;
using Xunit;

namespace PhotoAny.Tests;

public class ImageProcessingTests
{
    private static byte[] Fill(int width, int height, byte red, byte green, byte blue, byte alpha = 255)
    {
        var pixels = new byte[width * height * 4];
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            pixels[offset] = blue;
            pixels[offset + 1] = green;
            pixels[offset + 2] = red;
            pixels[offset + 3] = alpha;
        }

        return pixels;
    }

    /// <summary>
    /// Fills the half-open rectangle [left, right) by [top, bottom); width is the row length in
    /// pixels. For example, Paint(pixels, 8, 4, 0, 8, 3, ...) colours columns 4 to 7 of all three
    /// rows.
    /// </summary>
    private static void Paint(byte[] pixels, int width, int left, int top, int right, int bottom, byte red, byte green, byte blue, byte alpha = 255)
    {
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var offset = (y * width + x) * 4;
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = alpha;
            }
        }
    }

    private static (byte R, byte G, byte B, byte A) At(byte[] pixels, int width, int x, int y)
    {
        var offset = (y * width + x) * 4;
        // Reorders the stored B, G, R, A bytes into an R, G, B, A tuple.
        return (pixels[offset + 2], pixels[offset + 1], pixels[offset], pixels[offset + 3]);
    }

    private static (byte R, byte G, byte B, byte A) Adjust(byte red, byte green, byte blue, ImageEditProcessor.Settings settings)
    {
        // The alpha of 77 lets the tests check that adjustments leave alpha untouched; the stride
        // of 4 is one row holding one pixel.
        var result = ImageEditProcessor.AdjustPixels(Fill(1, 1, red, green, blue, 77), 1, 1, 4, settings, CancellationToken.None);
        return At(result, 1, 0, 0);
    }

    [Fact]
    public void EditAdjustmentsChangePixelsAsNamedAndKeepAlpha()
    {
        // The five Settings values are exercised one at a time: per these assertions, the third
        // moves brightness, the fourth contrast around mid grey, the second saturation and the
        // first hue; the fifth drives sharpening below.
        Assert.True(Adjust(100, 100, 100, new(0, 0, 50, 0, 0)).R > 100);
        Assert.True(Adjust(100, 100, 100, new(0, 0, -50, 0, 0)).R < 100);
        var contrastUp = new ImageEditProcessor.Settings(0, 0, 0, 50, 0);
        Assert.True(Adjust(200, 200, 200, contrastUp).R > 200);
        Assert.True(Adjust(60, 60, 60, contrastUp).R < 60);
        // Contrast at -100 flattens every value to mid grey, so 20 becomes 128.
        Assert.Equal((byte)128, Adjust(20, 20, 20, new(0, 0, 0, -100, 0)).R);

        var grey = Adjust(200, 50, 50, new(0, -100, 0, 0, 0));
        Assert.True(grey.R == grey.G && grey.G == grey.B);
        var vivid = Adjust(150, 100, 100, new(0, 100, 0, 0, 0));
        Assert.True(vivid.R - vivid.G > 50);

        // A 120 rotation must carry pure red over to a mostly green pixel.
        var rotated = Adjust(255, 0, 0, new(120, 0, 0, 0, 0));
        Assert.True(rotated.G > rotated.R && rotated.G > rotated.B);
        Assert.Equal((byte)77, rotated.A);
    }

    [Fact]
    public void IdentitySettingsReturnTheInputAndCancellationStopsTheWork()
    {
        var pixels = Fill(2, 2, 10, 20, 30);
        var identity = new ImageEditProcessor.Settings(0, 0, 0, 0, 0);
        Assert.True(identity.IsIdentity);
        // Identity settings hand back the very same array, not a copy; the stride of 8 is two
        // pixels of four bytes.
        Assert.Same(pixels, ImageEditProcessor.AdjustPixels(pixels, 2, 2, 8, identity, CancellationToken.None));
        Assert.False(new ImageEditProcessor.Settings(0, 0, 0, 0, 1).IsIdentity);

        var adjusted = ImageEditProcessor.AdjustPixels(pixels, 2, 2, 8, new(0, 0, 40, 0, 0), CancellationToken.None);
        Assert.NotSame(pixels, adjusted);
        // Compared with a fresh Fill, this proves a non-identity adjustment writes into a new
        // buffer and leaves the input as it was.
        Assert.Equal(Fill(2, 2, 10, 20, 30), pixels);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            ImageEditProcessor.AdjustPixels(pixels, 2, 2, 8, new(0, 0, 40, 0, 0), cancelled.Token));
    }

    [Fact]
    public void SharpenSteepensEdgesAndLeavesFlatAreas()
    {
        // An 8x3 image: columns 0 to 3 are grey 100, columns 4 to 7 grey 200. Pixels away from the
        // edge (x 1 and x 6) must stay put, while the two columns meeting at the edge undershoot
        // and overshoot.
        var pixels = Fill(8, 3, 100, 100, 100);
        Paint(pixels, 8, 4, 0, 8, 3, 200, 200, 200);
        var sharpened = ImageEditProcessor.AdjustPixels(pixels, 8, 3, 32, new(0, 0, 0, 0, 100), CancellationToken.None);
        Assert.Equal((byte)100, At(sharpened, 8, 1, 1).R);
        Assert.Equal((byte)200, At(sharpened, 8, 6, 1).R);
        Assert.True(At(sharpened, 8, 3, 1).R < 100);
        Assert.True(At(sharpened, 8, 4, 1).R > 200);
    }

    [Fact]
    public void CropAndCropSplitGivePixelRectanglesOfTheChosenSize()
    {
        // The fractions appear to be left, top, right and bottom: x = 0.25 * 100 = 25, width = 51
        // - 25 = 26, height = 1 * 10 = 10.
        Assert.Equal((25, 0, 26, 10), WorkbenchPixelMath.ToPixelCrop(0.25, 0, 0.51, 1, 100, 10));
        // A crop thinner than a pixel still keeps one pixel inside the image.
        Assert.Equal((99, 9, 1, 1), WorkbenchPixelMath.ToPixelCrop(1, 1, 1, 1, 100, 10));

        // Rows go top to bottom and each row runs from the right edge leftwards: x = 250 - 100 =
        // 150, then 50, then a 50-wide leftover at 0; the second row is 150 - 100 = 50 high.
        var tiles = WorkbenchPixelMath.TilesFromTopRight(250, 150, 100, 100);
        Assert.Equal(
            [(150, 0, 100, 100), (50, 0, 100, 100), (0, 0, 50, 100), (150, 100, 100, 50), (50, 100, 100, 50), (0, 100, 50, 50)],
            tiles);

        // Columns start at 0, 32, 64 and 96 (widths 32, 32, 32, 4) and rows at 0 and 32 (heights
        // 32, 18), giving 4 * 2 = 8 tiles ending at (96, 32, 4, 18).
        var frames = WorkbenchPixelMath.TilesLeftToRightTopToBottom(100, 50, 32, 32);
        Assert.Equal(8, frames.Count);
        Assert.Equal([32, 32, 32, 4], frames.Take(4).Select(tile => tile.Width));
        Assert.Equal((96, 32, 4, 18), frames[^1]);
        // A tile larger than the sheet becomes the whole sheet.
        Assert.Equal([(0, 0, 100, 50)], WorkbenchPixelMath.TilesLeftToRightTopToBottom(100, 50, 500, 500));
    }

    [Fact]
    public void TrimFindsContentOnTransparentOrPlainBorders()
    {
        var transparent = Fill(10, 8, 0, 0, 0, 0);
        Paint(transparent, 10, 3, 2, 6, 5, 0, 0, 255);
        // The blue block covers x 3 to 5 and y 2 to 4, so the bounds come back as x, y, width,
        // height (3, 2, 3, 3).
        Assert.Equal((3, 2, 3, 3), WorkbenchPixelMath.FindContentBounds(transparent, 10, 8, 40));

        var white = Fill(10, 8, 255, 255, 255);
        Paint(white, 10, 1, 4, 9, 7, 200, 30, 30);
        // A near-white speck stays inside the background tolerance.
        Paint(white, 10, 0, 0, 1, 1, 250, 250, 250);
        // The red band covers x 1 to 8 and y 4 to 6, giving (1, 4, 8, 3); the 250 speck at (0, 0)
        // is not counted as content.
        Assert.Equal((1, 4, 8, 3), WorkbenchPixelMath.FindContentBounds(white, 10, 8, 40));

        // An image with no content yields null rather than an empty rectangle.
        Assert.Null(WorkbenchPixelMath.FindContentBounds(Fill(4, 4, 255, 255, 255), 4, 4, 16));
    }

    [Fact]
    public void LineArtDrawsDarkLinesOnWhiteAlongEdges()
    {
        var pixels = Fill(24, 24, 255, 255, 255);
        Paint(pixels, 24, 8, 8, 16, 16, 0, 0, 0);
        var lines = LineArtProcessor.RenderLines(pixels, 24, 24, 96, 58, 64);
        // The black square spans x and y 8 to 15; its left and right edge columns on row 12 must
        // turn dark, while the square's flat centre and the far corner stay pure white.
        Assert.True(At(lines, 24, 8, 12).R < 96);
        Assert.True(At(lines, 24, 15, 12).R < 96);
        Assert.Equal(((byte)255, (byte)255, (byte)255, (byte)255), At(lines, 24, 12, 12));
        Assert.Equal((byte)255, At(lines, 24, 1, 1).R);

        // Transparent areas count as white paper, so a fully transparent image has no lines.
        var blank = LineArtProcessor.RenderLines(Fill(6, 6, 0, 0, 0, 0), 6, 6, 24, 100, 100);
        // Reads the blue byte of each of the 36 pixels.
        Assert.All(Enumerable.Range(0, 36), index => Assert.Equal((byte)255, blank[index * 4]));
    }

    [Fact]
    public void SvgTraceIsValidSvgWhosePathsCoverEachColourRegion()
    {
        // 6x3: red left, blue right, with one transparent pixel inside the blue region.
        var pixels = Fill(6, 3, 255, 0, 0);
        Paint(pixels, 6, 3, 0, 6, 3, 0, 0, 255);
        Paint(pixels, 6, 4, 1, 5, 2, 0, 0, 0, 0);
        // The transparent pixel at (4, 1) sits inside the blue block that covers columns 3 to 5.
        var svg = XDocument.Parse(SvgTraceProcessor.TracePixels(pixels, 6, 3, 24, 62));
        XNamespace ns = "http://www.w3.org/2000/svg";
        Assert.Equal(ns + "svg", svg.Root!.Name);
        Assert.Equal("0 0 6 3", svg.Root.Attribute("viewBox")!.Value);
        Assert.Equal("6", svg.Root.Attribute("width")!.Value);

        // ToDictionary throws on a repeated fill, so each colour must be drawn by exactly one
        // path.
        var covered = svg.Root.Elements(ns + "path").ToDictionary(
            path => path.Attribute("fill")!.Value,
            path => CoveredCells(path.Attribute("d")!.Value));
        // Only the two opaque colours, as upper-case hex, may appear; the transparent pixel gets
        // no path of its own.
        Assert.Equal(["#FF0000", "#0000FF"], covered.Keys.Order(StringComparer.Ordinal).Reverse());
        Assert.Equal(
            Enumerable.Range(0, 3).SelectMany(y => Enumerable.Range(0, 3).Select(x => (x, y))).ToHashSet(),
            covered["#FF0000"]);
        var blue = Enumerable.Range(0, 3).SelectMany(y => Enumerable.Range(3, 3).Select(x => (x, y))).ToHashSet();
        blue.Remove((4, 1));
        // Blue must cover its block minus the transparent hole, and nothing else.
        Assert.Equal(blue, covered["#0000FF"]);

        // Large images are averaged into a grid no longer than the detail allows.
        var large = XDocument.Parse(SvgTraceProcessor.TracePixels(Fill(1000, 500, 10, 200, 10), 1000, 500, 4000, 0));
        // The averaged grid keeps the 1000x500 image's 2:1 aspect ratio.
        Assert.Equal("0 0 24 12", large.Root!.Attribute("viewBox")!.Value);
    }

    /// <summary>Cells filled by "M x y h w v h h -w z" rectangles, checking no cell is drawn twice.</summary>
    private static HashSet<(int X, int Y)> CoveredCells(string data)
    {
        var cells = new HashSet<(int X, int Y)>();
        foreach (Match match in Regex.Matches(data, @"M(\d+) (\d+)h(\d+)v(\d+)h-(\d+)z"))
        {
            var (left, top, width, height) = (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value));
            // The closing horizontal run must equal the width, so each subpath is a closed
            // rectangle.
            Assert.Equal(width, int.Parse(match.Groups[5].Value));
            for (var y = top; y < top + height; y++)
            {
                for (var x = left; x < left + width; x++)
                {
                    // Add returns false for a cell already seen, which fails on overlapping
                    // rectangles.
                    Assert.True(cells.Add((x, y)));
                }
            }
        }

        // The matched rectangles must account for every character, so the data holds nothing but
        // such rectangles.
        Assert.Equal(data.Length, Regex.Matches(data, @"M\d+ \d+h\d+v\d+h-\d+z").Sum(match => match.Length));
        return cells;
    }

    [Fact]
    public void GifSplitSelectsFramesByCountOrInterval()
    {
        // Asking for 4 of 10 frames spreads them evenly, keeping first and last; asking for more
        // frames than exist keeps them all; an interval keeps every nth frame from 0.
        Assert.Equal([0, 3, 6, 9], GifProcessingService.SelectFrameIndices(10, GifSplitMode.MaximumFrameCount, 4));
        Assert.Equal([0, 1, 2], GifProcessingService.SelectFrameIndices(3, GifSplitMode.MaximumFrameCount, 10));
        Assert.Equal([0], GifProcessingService.SelectFrameIndices(10, GifSplitMode.MaximumFrameCount, 1));
        Assert.Equal([0, 4, 8], GifProcessingService.SelectFrameIndices(10, GifSplitMode.FrameInterval, 4));
        Assert.Equal([0, 1, 2, 3, 4], GifProcessingService.SelectFrameIndices(5, GifSplitMode.FrameInterval, 1));
        Assert.Empty(GifProcessingService.SelectFrameIndices(0, GifSplitMode.FrameInterval, 2));
    }

    [Fact]
    public void GifFramesAreComposedOntoTheCanvasWithTheirDisposal()
    {
        var canvas = new GifCanvas(2, 2);
        canvas.DrawFrame(Fill(2, 2, 255, 0, 0), 2, 2, 0, 0, disposal: 1);
        // A 1x1 blue patch at (1,1) with "restore to background" disposal.
        canvas.DrawFrame(Fill(1, 1, 0, 0, 255), 1, 1, 1, 1, disposal: 2);
        Assert.Equal(((byte)255, (byte)0, (byte)0, (byte)255), At(canvas.Pixels, 2, 0, 0));
        Assert.Equal((byte)255, At(canvas.Pixels, 2, 1, 1).B);
        // The next frame first clears the patch; its own transparent pixel leaves the canvas alone.
        var next = Fill(2, 1, 0, 255, 0);
        // Byte 7 is the alpha of the second pixel, making it transparent.
        next[7] = 0;
        canvas.DrawFrame(next, 2, 1, 0, 0, disposal: 0);
        // The blue patch's restore-to-background disposal cleared (1, 1) to transparent; the 2x1
        // frame never touches that row.
        Assert.Equal((byte)0, At(canvas.Pixels, 2, 1, 1).A);
        Assert.Equal((byte)255, At(canvas.Pixels, 2, 0, 0).G);
        // (1, 0) keeps the first frame's red because the new frame's pixel there is transparent.
        Assert.Equal((byte)255, At(canvas.Pixels, 2, 1, 0).R);
    }

    [Fact]
    public void GifCreationBuildsAnAnimatedGifWithDelaysAndLoop()
    {
        // Sixteen bytes make four pixels, read as 2x2: red, red, transparent, green.
        var indexed = GifProcessingService.QuantizeFrame(Fill(2, 1, 255, 0, 0).Concat(Fill(1, 1, 0, 0, 0, 0)).Concat(Fill(1, 1, 0, 255, 0)).ToArray(), 2, 2, 8);
        // The expected red entry (255, 255, 0, 0) only fits a palette tuple that lists alpha
        // first.
        Assert.Equal(((byte)255, (byte)255, (byte)0, (byte)0), indexed.Palette[indexed.Indices[0]]);
        Assert.Equal(indexed.TransparentIndex, indexed.Indices[2]);
        Assert.Equal(0, indexed.Palette[indexed.TransparentIndex].A);
        Assert.Equal((byte)0, indexed.Palette[indexed.Indices[3]].R);

        // Two single-pixel GIFs with a two-colour global table, as a GIF encoder writes them.
        byte[] Frame(byte red) =>
        [
            .. "GIF89a"u8, 0x01, 0x00, 0x01, 0x00, 0x80, 0x00, 0x00, red, 0x00, 0x00, 0xFF, 0xFF, 0xFF,
            0x2C, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00, 0x02, 0x02, 0x44, 0x01, 0x00, 0x3B
        ];
        // Each frame carries a transparent index, with -1 meaning none; 120 ms becomes a delay of
        // 12 hundredths of a second in each graphic control block.
        var animation = GifProcessingService.ComposeAnimatedGif([new(Frame(0xFF), -1), new(Frame(0x80), 1)], 120, loop: true);
        Assert.Equal("GIF89a", Encoding.ASCII.GetString(animation, 0, 6));
        Assert.Equal(0x3B, animation[^1]);
        // The looping application extension starts right after the 13-byte header, so the output
        // has no global colour table.
        Assert.Equal("NETSCAPE2.0", Encoding.ASCII.GetString(animation, 16, 11));
        var controls = Blocks(animation).Where(block => block[1] == 0xF9).ToArray();
        Assert.Equal(2, controls.Length);
        Assert.All(controls, block => Assert.Equal(12, block[4] | block[5] << 8));
        Assert.Equal(0, controls[0][3] & 1);
        Assert.Equal((1, 1), (controls[1][3] & 1, (int)controls[1][6]));
        var images = Blocks(animation).Where(block => block[0] == 0x2C).ToArray();
        // Byte 10 is the first local colour table entry, so each frame's global table moved into a
        // local table, in frame order.
        Assert.Equal([0xFF, 0x80], images.Select(block => block[10]));
        Assert.All(images, block => Assert.Equal(0x80, block[9] & 0x80));

        var once = GifProcessingService.ComposeAnimatedGif([new(Frame(0xFF), -1)], 5, loop: false);
        Assert.DoesNotContain(Blocks(once), block => block[1] == 0xFF);
        // A 5 ms delay ends up as a delay of 1, and without looping no application extension is
        // written.
        Assert.Equal(1, Blocks(once).Single(block => block[1] == 0xF9)[4]);
    }

    /// <summary>Splits an animated GIF into its extension and image blocks, reading it the way a decoder does.</summary>
    private static List<byte[]> Blocks(byte[] gif)
    {
        var blocks = new List<byte[]>();
        // Header and logical screen descriptor take 13 bytes; a global table set in byte 10 adds 3
        // << (n + 1) bytes, which is 6 for the two-colour Frame input.
        var position = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        while (gif[position] != 0x3B)
        {
            var start = position;
            if (gif[position] == 0x21)
            {
                // Skips the 0x21 introducer and the label byte, so block[1] is the label; in a
                // graphic control block [3] holds the transparency flag, [4..5] the delay and [6]
                // the transparent index.
                position += 2;
            }
            else
            {
                Assert.Equal(0x2C, gif[position]);
                var flags = gif[position + 9];
                // Skips the 10-byte image descriptor, any local table and the one LZW code-size
                // byte.
                position += 10 + ((flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0) + 1;
            }

            while (gif[position] != 0)
            {
                // Each sub-block is a length byte followed by that many bytes, until a zero-length
                // terminator.
                position += gif[position] + 1;
            }

            position++;
            blocks.Add(gif[start..position]);
        }

        return blocks;
    }
}
