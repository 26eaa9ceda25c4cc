/*
 * Bindable model for one candidate image URI. The URI, source kind, source page and display text
 * are fixed when it is built. Selection, loading, error, status text and thumbnail can change, and
 * each of them raises PropertyChanged through SetField.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace PhotoAny.Models;

public sealed class WebImageCandidate : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isLoadingThumbnail;
    private bool _hasError;
    private BitmapSource? _thumbnail;
    private string _statusText = string.Empty;

    public WebImageCandidate(Uri imageUri, string sourceKind, Uri? sourcePageUri = null)
    {
        ImageUri = imageUri;
        SourceKind = sourceKind;
        SourcePageUri = sourcePageUri;
        // Computed once from the URI, so it never changes for this instance.
        DisplayUrl = BuildDisplayUrl(imageUri);
    }

    public Uri ImageUri { get; }
    public string SourceKind { get; }
    public Uri? SourcePageUri { get; }
    public string DisplayUrl { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsLoadingThumbnail
    {
        get => _isLoadingThumbnail;
        set => SetField(ref _isLoadingThumbnail, value);
    }

    public bool HasError
    {
        get => _hasError;
        set => SetField(ref _hasError, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set => SetField(ref _thumbnail, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string BuildDisplayUrl(Uri uri)
    {
        try
        {
            string fileName = Path.GetFileName(uri.AbsolutePath);
            return string.IsNullOrWhiteSpace(fileName)
                ? uri.Host
                : $"{uri.Host}/{fileName}";
        }
        catch
        {
            return uri.Host;
        }
    }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so each setter reports
    /// itself without a string literal.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning an equal value, such as the same bool or an equal string, raises no
        // notification and leaves the field as it is.
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
