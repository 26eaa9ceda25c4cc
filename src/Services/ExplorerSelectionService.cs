/*
 * Finds the path of a supported image selected in the File Explorer window that currently has
 * focus, using Shell.Application COM automation through dynamic calls. CaptureSelectionSnapshot
 * stores that lookup in one static slot, and TryConsumeSelectionSnapshot hands it out once. Each
 * shell window is matched against the foreground window by root ancestor, and its selected items
 * are scanned in order. Any failure along the way yields null rather than an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace PhotoAny.Services
{
    public static class ExplorerSelectionService
    {
        /// <summary>
        /// Flag passed to GetAncestor so both handles are compared at their top-level window.
        /// </summary>
        private const uint GaRoot = 2;
        /// <summary>
        /// Single shared slot, so each capture overwrites the previous one.
        /// </summary>
        private static string? _selectionSnapshot;

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern nint GetAncestor(nint hwnd, uint gaFlags);

        public static void CaptureSelectionSnapshot()
        {
            _selectionSnapshot = TryGetSelectedImageFile();
        }

        public static string? TryConsumeSelectionSnapshot()
        {
            var selection = _selectionSnapshot;
            // Cleared before the check, so a snapshot is returned at most once even when rejected.
            _selectionSnapshot = null;
            return ImageFileService.IsSupportedImageFile(selection)
                ? selection
                : null;
        }

        public static string? TryGetSelectedImageFile()
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType is null)
                {
                    return null;
                }

                var shell = Activator.CreateInstance(shellType);
                if (shell is null)
                {
                    return null;
                }

                dynamic shellApp = shell;
                dynamic windows = shellApp.Windows();
                if (windows is null)
                {
                    return null;
                }

                // Comparing root windows lets a focused child control inside Explorer still match
                // its frame.
                var foregroundHwnd = GetAncestor(GetForegroundWindow(), GaRoot);
                foreach (var window in windows)
                {
                    try
                    {
                        var windowHwnd = new nint((int)window.HWND);
                        if (GetAncestor(windowHwnd, GaRoot) != foregroundHwnd)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        // A window whose handle cannot be read is skipped without ending the
                        // search over the remaining windows.
                        continue;
                    }

                    if (TryGetSelectedImageFromShellWindow(window) is string selectedImage)
                    {
                        return selectedImage;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static string? TryGetSelectedImageFromShellWindow(dynamic window)
        {
            try
            {
                dynamic document = window.Document;
                if (document is null)
                {
                    return null;
                }

                dynamic selectedItems = document.SelectedItems();
                if (selectedItems is null)
                {
                    return null;
                }

                int count = selectedItems.Count;
                if (count <= 0)
                {
                    return null;
                }

                // Items are read in order and the first passing one wins, so if only the second of
                // three passes, the third is never read.
                for (var i = 0; i < count; i++)
                {
                    dynamic item = selectedItems.Item(i);
                    if (item is null)
                    {
                        continue;
                    }

                    // A Path that is not a string is skipped like an unsupported file.
                    if (item.Path is string filePath && ImageFileService.IsSupportedImageFile(filePath))
                    {
                        return filePath;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
