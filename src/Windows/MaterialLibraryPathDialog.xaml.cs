/*
 * Edits the material library path. The text box starts with the current path and can be filled
 * from a Windows Forms folder picker. On confirm, the trimmed path goes to a callback supplied by
 * the caller, which decides whether it is accepted. A true result closes the dialog with
 * DialogResult true, while a false one shows the invalid-path message and keeps it open. While the
 * callback runs, SetSubmitting disables the controls and each button handler returns early.
 */
namespace PhotoAny.Windows;

using System.Windows;
using PhotoAny.Services;
using MessageBox = System.Windows.MessageBox;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

public partial class MaterialLibraryPathDialog : Window
{
    /// <summary>
    /// Returning false means the path was rejected and the dialog stays open.
    /// </summary>
    private readonly Func<string, bool> _tryApplyPath;
    /// <summary>
    /// True only while the callback runs in ConfirmButton_Click. It guards the handlers and the
    /// enabled state of Confirm.
    /// </summary>
    private bool _isSubmitting;

    public MaterialLibraryPathDialog(string currentPath, Func<string, bool> tryApplyPath)
    {
        _tryApplyPath = tryApplyPath;
        InitializeComponent();
        WindowBoundsService.PrepareDialog(this, null);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        ApplyLocalizedText();
        PathTextBox.Text = currentPath;
        // Focusing and selecting all once loaded lets typing replace the whole current path.
        Loaded += (_, _) =>
        {
            PathTextBox.Focus();
            PathTextBox.SelectAll();
        };
    }

    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    private void ApplyLocalizedText()
    {
        Title = L("MaterialLibrary.PathDialogTitle");
        TitleText.Text = L("MaterialLibrary.PathDialogTitle");
        DescriptionText.Text = L("MaterialLibrary.PathDialogDescription");
        CurrentPathLabel.Text = L("MaterialLibrary.CurrentPath");
        BrowseButton.Content = L("MaterialLibrary.SelectFolderButton");
        CancelButton.Content = L("Buttons.Cancel");
        ConfirmButton.Content = L("MaterialLibrary.ConfirmPathChange");
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }

        try
        {
            // Browsing starts at the typed path, and the text is replaced only when the picker
            // returns OK with a non-blank path.
            using var dialog = new FolderBrowserDialog
            {
                Description = L("MaterialLibrary.SelectFolderDescription"),
                UseDescriptionForTitle = true,
                InitialDirectory = PathTextBox.Text.Trim()
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                PathTextBox.Text = dialog.SelectedPath;
                // Moves the caret to the end so the tail of a long path stays visible.
                PathTextBox.CaretIndex = PathTextBox.Text.Length;
            }
        }
        catch (Exception ex)
        {
            // Picker failures are logged by exception type name only and then reported to the user
            // as an invalid path.
            AppLogService.Info($"Material library folder picker failed. Type={ex.GetType().Name}");
            ShowInvalidPathMessage();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }

        var selectedPath = PathTextBox.Text.Trim();
        // Whitespace-only text never reaches the callback.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            ShowInvalidPathMessage();
            return;
        }

        try
        {
            SetSubmitting(true);

            if (!_tryApplyPath(selectedPath))
            {
                ShowInvalidPathMessage();
                return;
            }

            DialogResult = true;
        }
        finally
        {
            // Setting DialogResult to true closes the window, so controls are re-enabled only when
            // the dialog is still visible. That happens after a rejected path or when the callback
            // throws, and in the throwing case the exception still propagates after this block.
            if (IsVisible)
            {
                SetSubmitting(false);
            }
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }

        DialogResult = false;
    }

    private void PathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Uses the same rule as SetSubmitting, so Confirm is enabled only for non-blank text and
        // only when no submit is in progress.
        ConfirmButton.IsEnabled = !_isSubmitting && !string.IsNullOrWhiteSpace(PathTextBox.Text);
    }

    private void SetSubmitting(bool submitting)
    {
        _isSubmitting = submitting;
        PathTextBox.IsEnabled = !submitting;
        BrowseButton.IsEnabled = !submitting;
        CancelButton.IsEnabled = !submitting;
        ConfirmButton.IsEnabled = !submitting && !string.IsNullOrWhiteSpace(PathTextBox.Text);
    }

    private void ShowInvalidPathMessage()
    {
        AppDialogService.ShowInfo(this, L("MaterialLibrary.PathInvalidTitle"), L("MaterialLibrary.PathInvalidMessage"), L("Buttons.OK"));
    }
}
