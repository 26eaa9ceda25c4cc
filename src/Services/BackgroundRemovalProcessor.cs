/*
 * Makes background pixels of an image transparent and returns a new frozen Bgra32 bitmap. The
 * source is first normalised, then copied into a 4-bytes-per-pixel buffer. Apply builds a shared
 * `removed` mask. It floods from the border using a reference colour, which is either the caller's
 * colour or the most common border colour. It can then take small enclosed regions of that colour,
 * and it floods from each extra seed using that seed's own colour. Finally it clears alpha for
 * every masked pixel and feathers alpha along the new edges. Every pass reuses one `queue` buffer,
 * restarting at index 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services
{
    internal static class BackgroundRemovalProcessor
    {
        /// <summary>
        /// Position as fractions of the image. Apply scales X by width-1 and Y by height-1 and
        /// clamps, so 0 is the first pixel, 1 is the last, and values outside 0..1 snap to the
        /// edges.
        /// </summary>
        internal readonly record struct Seed(double X, double Y);
        /// <summary>
        /// Channel order matches the byte order of a Bgra32 pixel in the buffer.
        /// </summary>
        private readonly record struct BgrColor(byte Blue, byte Green, byte Red);

        /// <summary>
        /// Passes a null colour, so the reference colour is always taken from the image border.
        /// </summary>
        internal static BitmapSource Apply(
            BitmapSource preparedSource,
            double tolerance,
            int featherRadius,
            bool removeEnclosedBackground,
            IReadOnlyList<Seed> extraSeeds,
            CancellationToken cancellationToken) =>
            Apply(preparedSource, tolerance, featherRadius, removeEnclosedBackground, extraSeeds, default, cancellationToken);

        /// <summary>
        /// Throws ArgumentNullException for null inputs, OverflowException if the buffer size
        /// overflows, and OperationCanceledException at the cancellation checkpoints. Apart from
        /// these, it always returns a new bitmap.
        /// </summary>
        internal static BitmapSource Apply(
            BitmapSource preparedSource,
            double tolerance,
            int featherRadius,
            bool removeEnclosedBackground,
            IReadOnlyList<Seed> extraSeeds,
            Color? selectedBackgroundColor,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(preparedSource);
            ArgumentNullException.ThrowIfNull(extraSeeds);
            cancellationToken.ThrowIfCancellationRequested();

            BitmapSource normalized = ImageEditProcessor.PrepareSource(preparedSource);
            int width = normalized.PixelWidth;
            int height = normalized.PixelHeight;
            // The buffer holds 4 bytes per pixel in B, G, R, A order, with no row padding.
            int stride = checked(width * 4);
            int pixelCount = checked(width * height);
            byte[] pixels = new byte[checked(stride * height)];
            normalized.CopyPixels(pixels, stride, 0);

            // Pixels that are already fully transparent start out masked, so the floods below
            // neither seed from them nor spread through them.
            bool[] removed = new bool[pixelCount];
            for (int i = 0, offset = 3; i < pixelCount; i++, offset += 4)
            {
                removed[i] = pixels[offset] == 0;
            }

            // Tolerance 0..100 maps to a per-channel distance of 8..208. For example, tolerance 50
            // gives 108, and thresholdSquared is 108²·3 = 34992. That means a pixel 108 away in
            // every channel still matches.
            double colorDistance = 8.0 + Math.Clamp(tolerance, 0.0, 100.0) * 2.0;
            double thresholdSquared = colorDistance * colorDistance * 3.0;
            // Sized for the whole image: each flood marks a pixel before queuing it, so no pass
            // can queue more than pixelCount entries.
            int[] queue = new int[pixelCount];

            // When no colour is given, this default is only a placeholder that
            // TryFindDominantBorderColor overwrites through its out parameter.
            BgrColor referenceColor = selectedBackgroundColor is null
                ? default
                : new BgrColor(
                    selectedBackgroundColor.Value.B,
                    selectedBackgroundColor.Value.G,
                    selectedBackgroundColor.Value.R);

            // Short-circuits so that a supplied colour skips border detection. If no colour is
            // given and every border pixel is transparent, both border passes are skipped and only
            // the extra seeds remove anything.
            if (selectedBackgroundColor is not null ||
                TryFindDominantBorderColor(pixels, width, height, stride, out referenceColor))
            {
                FloodDominantBorder(pixels, width, height, stride, removed, queue, referenceColor, thresholdSquared, cancellationToken);
                if (removeEnclosedBackground)
                {
                    RemoveEnclosedBackgroundRegions(
                        pixels,
                        width,
                        height,
                        stride,
                        removed,
                        queue,
                        referenceColor,
                        thresholdSquared,
                        cancellationToken);
                }
            }

            // Each seed floods with its own colour rather than the reference. Seeds that land on
            // transparent or already masked pixels are ignored.
            foreach (Seed seed in extraSeeds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For example, width 101 and X 0.5 give round(50) = 50. Width 1 gives a range of
                // 0, so x is always 0.
                int x = Math.Clamp((int)Math.Round(seed.X * Math.Max(0, width - 1)), 0, Math.Max(0, width - 1));
                int y = Math.Clamp((int)Math.Round(seed.Y * Math.Max(0, height - 1)), 0, Math.Max(0, height - 1));
                int index = y * width + x;
                int offset = y * stride + x * 4;
                if (pixels[offset + 3] == 0 || removed[index])
                {
                    continue;
                }

                BgrColor seedColor = new(pixels[offset], pixels[offset + 1], pixels[offset + 2]);
                FloodRegion(
                    pixels,
                    width,
                    height,
                    stride,
                    removed,
                    queue,
                    seedColor,
                    thresholdSquared,
                    [index],
                    cancellationToken);
            }

            // Alpha is cleared only once the mask is final. ApplyFeather relies on the mask to
            // find edge pixels.
            for (int index = 0; index < pixelCount; index++)
            {
                if (removed[index])
                {
                    pixels[index * 4 + 3] = 0;
                }
            }

            // Runs after alpha is cleared, and only adjusts the alpha of kept pixels near masked
            // ones.
            ApplyFeather(pixels, width, height, removed, queue, featherRadius, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // A DPI of zero or less falls back to 96.
            BitmapSource processed = BitmapSource.Create(
                width,
                height,
                normalized.DpiX > 0 ? normalized.DpiX : 96,
                normalized.DpiY > 0 ? normalized.DpiY : 96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // A frozen bitmap can be read from any thread, not just the one that created it.
            if (processed.CanFreeze)
            {
                processed.Freeze();
            }

            return processed;
        }

        /// <summary>
        /// Builds a histogram of non-transparent border pixels in 4096 bins (16 levels per
        /// channel). It returns the mean colour of the fullest bin, not the bin's centre. Ties go
        /// to the lower bin index because the comparison is strict. Returns false when there is no
        /// non-transparent border pixel.
        /// </summary>
        private static bool TryFindDominantBorderColor(
            byte[] pixels,
            int width,
            int height,
            int stride,
            out BgrColor color)
        {
            const int binsPerChannel = 16;
            const int totalBins = binsPerChannel * binsPerChannel * binsPerChannel;
            int[] counts = new int[totalBins];
            long[] blueSums = new long[totalBins];
            long[] greenSums = new long[totalBins];
            long[] redSums = new long[totalBins];

            void Sample(int cx, int cy)
            {
                int offset = cy * stride + cx * 4;
                if (pixels[offset + 3] == 0)
                {
                    return;
                }

                byte blue = pixels[offset];
                byte green = pixels[offset + 1];
                byte red = pixels[offset + 2];
                // The top 4 bits of each channel form the bin. For example, R 200, G 100, B 30
                // give 12<<8 | 6<<4 | 1 = 3169.
                int bin = (red >> 4) << 8 | (green >> 4) << 4 | (blue >> 4);
                counts[bin]++;
                blueSums[bin] += blue;
                greenSums[bin] += green;
                redSums[bin] += red;
            }

            // Top and bottom rows first; the height guard keeps a single-row image from being
            // sampled twice.
            for (int x = 0; x < width; x++)
            {
                Sample(x, 0);
                if (height > 1)
                {
                    Sample(x, height - 1);
                }
            }

            // Side columns skip the corner rows already sampled, so each border pixel counts once.
            for (int y = 1; y < height - 1; y++)
            {
                Sample(0, y);
                if (width > 1)
                {
                    Sample(width - 1, y);
                }
            }

            int bestIndex = -1;
            int bestCount = 0;
            for (int index = 0; index < totalBins; index++)
            {
                if (counts[index] > bestCount)
                {
                    bestIndex = index;
                    bestCount = counts[index];
                }
            }

            if (bestIndex < 0 || bestCount == 0)
            {
                color = default;
                return false;
            }

            // Integer division truncates each average.
            color = new BgrColor(
                (byte)(blueSums[bestIndex] / bestCount),
                (byte)(greenSums[bestIndex] / bestCount),
                (byte)(redSums[bestIndex] / bestCount));
            return true;
        }

        /// <summary>
        /// Seeds the flood with every border pixel that is unmasked, not transparent and close to
        /// the reference colour. Regions connected to the border are then masked.
        /// </summary>
        private static void FloodDominantBorder(
            byte[] pixels,
            int width,
            int height,
            int stride,
            bool[] removed,
            int[] queue,
            BgrColor reference,
            double thresholdSquared,
            CancellationToken cancellationToken)
        {
            // Twice the width plus height is at least the number of border pixels, so the list
            // does not need to grow.
            List<int> seeds = new(checked((width + height) * 2));

            void AddSeed(int x, int y)
            {
                int index = y * width + x;
                if (removed[index])
                {
                    return;
                }

                int offset = y * stride + x * 4;
                if (pixels[offset + 3] > 0 && IsSimilar(pixels, offset, reference, thresholdSquared))
                {
                    seeds.Add(index);
                }
            }

            for (int x = 0; x < width; x++)
            {
                AddSeed(x, 0);
                if (height > 1)
                {
                    AddSeed(x, height - 1);
                }
            }

            for (int y = 1; y < height - 1; y++)
            {
                AddSeed(0, y);
                if (width > 1)
                {
                    AddSeed(width - 1, y);
                }
            }

            FloodRegion(pixels, width, height, stride, removed, queue, reference, thresholdSquared, seeds, cancellationToken);
        }

        /// <summary>
        /// Breadth-first flood over 4-connected neighbours. Each candidate is compared with the
        /// fixed reference, not with its neighbour, so a gradual colour drift cannot carry the
        /// flood further. Pixels are masked as they are queued, which keeps every pixel from being
        /// queued twice.
        /// </summary>
        private static void FloodRegion(
            byte[] pixels,
            int width,
            int height,
            int stride,
            bool[] removed,
            int[] queue,
            BgrColor reference,
            double thresholdSquared,
            IEnumerable<int> seeds,
            CancellationToken cancellationToken)
        {
            int head = 0;
            int tail = 0;

            void TryEnqueue(int pixelIndex)
            {
                if (removed[pixelIndex])
                {
                    return;
                }

                int y = pixelIndex / width;
                int x = pixelIndex - y * width;
                int offset = y * stride + x * 4;
                if (pixels[offset + 3] == 0 || !IsSimilar(pixels, offset, reference, thresholdSquared))
                {
                    return;
                }

                removed[pixelIndex] = true;
                queue[tail++] = pixelIndex;
            }

            foreach (int seedIndex in seeds)
            {
                TryEnqueue(seedIndex);
            }

            while (head < tail)
            {
                // 0x3fff is 16383, so cancellation is checked once every 16384 dequeued pixels.
                if ((head & 0x3fff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                int index = queue[head++];
                int y = index / width;
                int x = index - y * width;

                if (x > 0)
                {
                    TryEnqueue(index - 1);
                }
                if (x + 1 < width)
                {
                    TryEnqueue(index + 1);
                }
                if (y > 0)
                {
                    TryEnqueue(index - width);
                }
                if (y + 1 < height)
                {
                    TryEnqueue(index + width);
                }
            }
        }

        /// <summary>
        /// Scans every pixel once. For each unvisited, unmasked, non-transparent pixel near the
        /// reference colour, it collects its 8-connected component. The component is masked only if
        /// it stays off the image edge and is no larger than a third of the image. Because of
        /// `visited`, each pixel is examined in only one component.
        /// </summary>
        private static void RemoveEnclosedBackgroundRegions(
            byte[] pixels,
            int width,
            int height,
            int stride,
            bool[] removed,
            int[] queue,
            BgrColor reference,
            double thresholdSquared,
            CancellationToken cancellationToken)
        {
            bool[] visited = new bool[removed.Length];
            bool IsCandidate(int pixelIndex)
            {
                if (removed[pixelIndex] || visited[pixelIndex])
                {
                    return false;
                }

                int y = pixelIndex / width;
                int x = pixelIndex - y * width;
                int offset = y * stride + x * 4;
                return pixels[offset + 3] > 0 && IsSimilar(pixels, offset, reference, thresholdSquared);
            }

            // For example, a 300×300 image allows holes up to 30000 pixels. Tiny images still
            // allow up to 16.
            int maximumHoleArea = Math.Max(16, removed.Length / 3);
            for (int start = 0; start < removed.Length; start++)
            {
                if ((start & 0x3fff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (!IsCandidate(start))
                {
                    continue;
                }

                int head = 0;
                int tail = 0;
                bool touchesImageBorder = false;

                void TryVisit(int x, int y)
                {
                    int pixelIndex = y * width + x;
                    if (!IsCandidate(pixelIndex))
                    {
                        return;
                    }

                    visited[pixelIndex] = true;
                    queue[tail++] = pixelIndex;
                }

                visited[start] = true;
                queue[tail++] = start;
                while (head < tail)
                {
                    if ((head & 0x3fff) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    int index = queue[head++];
                    int y = index / width;
                    int x = index - y * width;
                    touchesImageBorder |= x == 0 || y == 0 || x + 1 == width || y + 1 == height;

                    int minX = Math.Max(0, x - 1);
                    int maxX = Math.Min(width - 1, x + 1);
                    int minY = Math.Max(0, y - 1);
                    int maxY = Math.Min(height - 1, y + 1);
                    for (int ny = minY; ny <= maxY; ny++)
                    {
                        for (int nx = minX; nx <= maxX; nx++)
                        {
                            if (nx == x && ny == y)
                            {
                                continue;
                            }

                            TryVisit(nx, ny);
                        }
                    }
                }

                // The queue still holds the whole component in slots 0..tail-1, so tail is its
                // size and those slots list its pixels.
                if (!touchesImageBorder && tail <= maximumHoleArea)
                {
                    for (int i = 0; i < tail; i++)
                    {
                        removed[queue[i]] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Scales alpha down in a band up to `radius` pixels wide inside the kept area. Distance is
        /// counted in 4-connected steps from the nearest masked pixel. Existing partial alpha is
        /// multiplied, not replaced.
        /// </summary>
        private static void ApplyFeather(
            byte[] pixels,
            int width,
            int height,
            bool[] removed,
            int[] queue,
            int requestedRadius,
            CancellationToken cancellationToken)
        {
            // The cap of 24 keeps distances within a byte.
            int radius = Math.Clamp(requestedRadius, 0, 24);
            if (radius == 0)
            {
                return;
            }

            // A distance of 0 marks a pixel the band has not reached. Those pixels keep their
            // alpha.
            byte[] distance = new byte[removed.Length];
            int head = 0;
            int tail = 0;

            bool HasRemovedNeighbor(int index, int x, int y)
            {
                if (x > 0 && removed[index - 1])
                {
                    return true;
                }
                if (x + 1 < width && removed[index + 1])
                {
                    return true;
                }
                if (y > 0 && removed[index - width])
                {
                    return true;
                }

                return y + 1 < height && removed[index + width];
            }

            // Every kept pixel that directly touches a masked pixel starts the search at distance
            // 1.
            for (int index = 0; index < removed.Length; index++)
            {
                if (removed[index])
                {
                    continue;
                }

                int y = index / width;
                int x = index - y * width;
                if (!HasRemovedNeighbor(index, x, y))
                {
                    continue;
                }

                distance[index] = 1;
                queue[tail++] = index;
            }

            while (head < tail)
            {
                if ((head & 0x3fff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                int index = queue[head++];
                byte currentDistance = distance[index];
                void TryExpand(int neighbor)
                {
                    if (removed[neighbor] || distance[neighbor] != 0)
                    {
                        return;
                    }

                    distance[neighbor] = (byte)(currentDistance + 1);
                    queue[tail++] = neighbor;
                }

                int alphaOffset = index * 4 + 3;
                // With radius 3, distances 1, 2 and 3 give multipliers 0.25, 0.5 and 0.75. Pixels
                // further away are never queued and stay unchanged.
                double alphaMultiplier = (double)currentDistance / (radius + 1);
                pixels[alphaOffset] = (byte)Math.Clamp(
                    (int)Math.Round(pixels[alphaOffset] * alphaMultiplier),
                    0,
                    255);

                // Pixels at the band's outer edge are still scaled, but they do not spread it
                // further.
                if (currentDistance >= radius)
                {
                    continue;
                }

                int y = index / width;
                int x = index - y * width;
                if (x > 0)
                {
                    TryExpand(index - 1);
                }
                if (x + 1 < width)
                {
                    TryExpand(index + 1);
                }
                if (y > 0)
                {
                    TryExpand(index - width);
                }
                if (y + 1 < height)
                {
                    TryExpand(index + width);
                }
            }
        }

        /// <summary>
        /// Compares squared Euclidean distance across B, G and R. The largest possible sum is
        /// 3·255² = 195075, so int arithmetic cannot overflow.
        /// </summary>
        private static bool IsSimilar(byte[] pixels, int offset, BgrColor reference, double thresholdSquared)
        {
            int blue = pixels[offset] - reference.Blue;
            int green = pixels[offset + 1] - reference.Green;
            int red = pixels[offset + 2] - reference.Red;
            return blue * blue + green * green + red * red <= thresholdSquared;
        }
    }
}
