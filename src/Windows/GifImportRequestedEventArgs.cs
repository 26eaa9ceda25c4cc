/*
 * Event arguments for a GIF import request, carrying either decoded frames or a file path, each
 * with a settable count for the handler to fill in.
 */
using System;
using System.Collections.Generic;

namespace PhotoAny.Windows
{
	public sealed class GifFramesImportRequestedEventArgs : EventArgs
	{
		public GifFramesImportRequestedEventArgs(IReadOnlyList<System.Windows.Media.Imaging.BitmapSource> images)
		{
			Images = images;
		}

		public IReadOnlyList<System.Windows.Media.Imaging.BitmapSource> Images { get; }

		/// <summary>
		/// Stays 0 unless a handler assigns it.
		/// </summary>
		public int ImportedCount { get; set; }
	}

	public sealed class GifFileImportRequestedEventArgs : EventArgs
	{
		public GifFileImportRequestedEventArgs(string filePath)
		{
			FilePath = filePath;
		}

		public string FilePath { get; }

		public int ImportedCount { get; set; }
	}
}
