/*
 * Four modes taken by RecognizeAsync; Automatic is 0 and therefore the default.
 */
namespace PhotoAny.Models;

public enum ImageTextRecognitionMode
{
    Automatic,
    Chinese,
    English,
    Numbers
}
