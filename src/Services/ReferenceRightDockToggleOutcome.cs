/*
 * Two outcomes of the right dock toggle; None (0) is the default.
 */
namespace PhotoAny.Services;

public enum ReferenceRightDockToggleOutcome
{
    None,
    Collapsed
}
