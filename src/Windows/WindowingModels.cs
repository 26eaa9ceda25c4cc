/*
 * Overlay mode, import source and workflow kind enums; only WorkbenchWorkflowKind is internal.
 */
namespace PhotoAny.Windows;

public enum ScreenshotOverlayMode
{
    ReferenceImage,
    PdfImport
}

public enum ImageWorkbenchImportSource
{
    Local,
    MaterialLibrary,
    Workspace
}

internal enum WorkbenchWorkflowKind
{
    TransparentTrim,
    SpriteSheetToGif
}
