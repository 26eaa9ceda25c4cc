/*
 * Declares private members shared by the workbench dialog: a set of accepted image file
 * extensions, a record pairing an import path with an optional reference id, and the states a crop
 * pointer can be in.
 */
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using PhotoAny.Models;
using PhotoAny.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using SizeF = System.Drawing.SizeF;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    /// <summary>
    /// The comparer ignores case, so ".PNG" and ".png" both match.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", ".tif", ".tiff"
    };

    private sealed record WorkbenchImportCandidate(string Path, string? ReferenceId = null);

    private enum CropPointerMode
    {
        None,
        Create,
        Move
    }
}
