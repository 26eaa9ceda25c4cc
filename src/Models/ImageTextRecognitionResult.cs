/*
 * Wraps recognized plain text; Empty gives a shared result holding an empty string.
 */
namespace PhotoAny.Models;

public sealed record ImageTextRecognitionResult(string PlainText)
{
    public static ImageTextRecognitionResult Empty { get; } = new(string.Empty);
}
