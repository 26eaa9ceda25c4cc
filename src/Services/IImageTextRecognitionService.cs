/*
 * Contract for asynchronous text recognition on a WPF BitmapSource. It takes a recognition mode
 * and a cancellation token and returns an ImageTextRecognitionResult.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PhotoAny.Models;

namespace PhotoAny.Services;

internal interface IImageTextRecognitionService
{
    Task<ImageTextRecognitionResult> RecognizeAsync(BitmapSource source, ImageTextRecognitionMode mode, CancellationToken cancellationToken);
}
