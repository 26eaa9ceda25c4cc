/*
 * Shows a workspace preview thumbnail, sized for a compact or regular card, with a placeholder
 * icon until an image loads. Each Configure call resets the card and bumps a request version. When
 * a path is given, it loads the thumbnail through ThumbnailCacheService on a thread-pool task and
 * posts the result back to the UI thread. Results are dropped when the version or path no longer
 * matches, so only the latest request's image appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PhotoAny.Services;

namespace PhotoAny.Views.Components;

public partial class WorkspacePreviewCardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Incremented on each Configure call. A load that finishes under an older value is discarded.
    /// </summary>
    private int _previewRequestVersion;
    private string? _previewImagePath;

    public WorkspacePreviewCardView()
    {
        InitializeComponent();
    }

    public void Configure(string? previewImagePath, bool compact, double? widthOverride = null, double? heightOverride = null)
    {
        var requestVersion = ++_previewRequestVersion;
        _previewImagePath = previewImagePath;

        // With no overrides, compact gives 64 by 48 with an 18 icon, and regular gives 112 by 72
        // with a 26 icon. Overrides change the size but not the icon size or decode width.
        var width = widthOverride ?? (compact ? 64d : 112d);
        var height = heightOverride ?? (compact ? 48d : 72d);
        var iconSize = compact ? 18d : 26d;

        this.Width = width;
        this.Height = height;
        this.PreviewBorder.Width = width;
        this.PreviewBorder.Height = height;
        this.PlaceholderIcon.Width = iconSize;
        this.PlaceholderIcon.Height = iconSize;

        // Clearing the image first keeps the previous path's thumbnail from showing while the new
        // one loads or after it fails.
        ThumbnailImage.Source = null;
        ThumbnailImage.Clip = null;
        ThumbnailImage.Width = width;
        ThumbnailImage.Height = height;
        ThumbnailImage.Visibility = Visibility.Collapsed;
        PlaceholderIcon.Visibility = Visibility.Visible;

        // A null or blank path leaves only the placeholder.
        if (string.IsNullOrWhiteSpace(previewImagePath))
        {
            return;
        }

        var requestedPath = previewImagePath;
        // The decode width passed to the loader is 96 for compact cards and 160 otherwise,
        // regardless of any width override.
        var requestedDecodeWidth = compact ? 96 : 160;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            var bitmap = ThumbnailCacheService.TryLoadThumbnail(requestedPath, requestedDecodeWidth);
            // A failed load leaves the placeholder in place and is not retried.
            if (bitmap == null)
            {
                return;
            }

            _ = Dispatcher.BeginInvoke(() =>
            {
                // This runs on the UI thread, which is where Configure writes these fields, so it
                // compares against the latest request. The path comparison ignores case.
                if (requestVersion != _previewRequestVersion
                    || !string.Equals(_previewImagePath, requestedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                ThumbnailImage.Source = bitmap;
                ThumbnailImage.Width = width;
                ThumbnailImage.Height = height;
                // Rounds the image corners with radius 10 over the final width and height.
                ThumbnailImage.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, width, height), 10, 10);
                ThumbnailImage.Visibility = Visibility.Visible;
                PlaceholderIcon.Visibility = Visibility.Collapsed;
            });
        });
    }
}
