/*
 * Four severities from Blocked (0) to Allowed (3); Blocked is the default.
 */
namespace PhotoAny.Services;

public enum PrefixBindingSeverity
{
    Blocked,
    Warning,
    Recommended,
    Allowed
}
