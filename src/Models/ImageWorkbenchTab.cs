/*
 * Nine workbench tabs with Home as the default, plus AppliedState, whose values 0 to 2 are pinned
 * explicitly.
 */
namespace PhotoAny.Models;

public enum ImageWorkbenchTab
{
    Home,
    Crop,
    BackgroundRemoval,
    Edit,
    SvgTrace,
    GifSplit,
    TextRecognition,
    LineArt,
    ColorPalette
}


public enum AppliedState
{
    NotApplicable = 0,
    Applied = 1,
    Degraded = 2
}
