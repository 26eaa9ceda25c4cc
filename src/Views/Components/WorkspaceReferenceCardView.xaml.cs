/*
 * Shows one workspace reference, either an image file or a text box, as a card with a preview and
 * action buttons. Configure restyles the card on every call but reloads the preview only when the
 * source path, content revision or text differs from what was last loaded. Hide, edit, delete,
 * lock and batch selection are raised as events carrying the reference, while save-as is handled
 * here through dialogs and export services. SetActionsEnabled and SetBatchMode together decide
 * whether the action panel can be used. Thumbnails are decoded on a pool thread and applied on the
 * dispatcher only if the card still shows the same path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Views.Components
{
    public partial class WorkspaceReferenceCardView : UserControl
    {
        /// <summary>
        /// Set by Configure and null until then, so each click handler does nothing before the card
        /// is configured.
        /// </summary>
        private WorkspaceReferenceState? _reference;
        private bool _isBatchMode;
        /// <summary>
        /// True only while SetBatchMode sets the checkbox in code, so BatchCheckBox_Click does not
        /// report that change as a user selection.
        /// </summary>
        private bool _isUpdatingSelection;
        private bool _actionsEnabled = true;
        /// <summary>
        /// These three fields record which preview is loaded; the revision starts at -1 so the
        /// first Configure normally triggers a load.
        /// </summary>
        private string? _loadedSourcePath;
        private int _loadedContentRevision = -1;
        private string? _loadedTextContent;

        public event EventHandler<WorkspaceReferenceState>? HideRequested;
        public event EventHandler<WorkspaceReferenceState>? EditRequested;
        public event EventHandler<WorkspaceReferenceState>? DeleteRequested;
        public event EventHandler<WorkspaceReferenceState>? LockRequested;
        public event EventHandler<WorkspaceReferenceState>? SelectionChanged;

        public WorkspaceReferenceCardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Safe to call repeatedly for the same card: tooltips, icons and opacity are refreshed on
        /// every call, but the preview is rebuilt only when its key changes.
        /// </summary>
        public void Configure(WorkspaceReferenceState reference, string title, string stateText, string lockStateText, string lockActionText, string editTooltip, string visibilityTooltip, string deleteTooltip)
        {
            _reference = reference;
            RootCard.Opacity = reference.IsHidden ? 0.74 : 1;
            ThumbnailBorder.Opacity = reference.IsHidden ? 0.66 : 1;
            RootCard.ToolTip = $"{title}\n{stateText} · {lockStateText}";
            LockButton.ToolTip = lockActionText;
            System.Windows.Automation.AutomationProperties.SetName(LockButton, lockActionText);
            // SetResourceReference ties the brush to the named resource, so it follows later
            // changes to that resource instead of keeping a copied value.
            LockButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, reference.IsLocked ? "Brand" : "TextSub");
            LockButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, reference.IsLocked ? "BrandBorder" : "BorderSoft");
            LockButtonIcon.Data = TryFindResource(reference.IsLocked ? "IconLockGeometry" : "IconUnlockGeometry") as Geometry;
            EditButton.ToolTip = editTooltip;
            // Text boxes have no edit action on this card, so their edit button is collapsed.
            EditButton.Visibility = reference.IsTextBox ? Visibility.Collapsed : Visibility.Visible;
            System.Windows.Automation.AutomationProperties.SetName(EditButton, editTooltip);
            var saveAsText = LocalizationService.Get(reference.IsTextBox ? "ReferenceMenu.SaveAsText" : "ReferenceMenu.SaveAsImage", LocalizationService.CurrentLanguage);
            SaveAsButton.ToolTip = saveAsText;
            System.Windows.Automation.AutomationProperties.SetName(SaveAsButton, saveAsText);
            HideButton.ToolTip = visibilityTooltip;
            DeleteButton.ToolTip = deleteTooltip;
            HideIcon.Data = TryFindResource(reference.IsHidden ? "IconInvisibleGeometry" : "IconVisibleGeometry") as Geometry;

            // The path is compared case-insensitively, so "C:\A.png" and "c:\a.png" with the same
            // revision and text skip the reload; the text is compared ordinally, so any edit to it
            // reloads the preview.
            if (!string.Equals(_loadedSourcePath, reference.SourcePath, StringComparison.OrdinalIgnoreCase) ||
                _loadedContentRevision != reference.ContentRevision ||
                !string.Equals(_loadedTextContent, reference.TextContent, StringComparison.Ordinal))
            {
                // The key is stored before the load starts, so a repeated Configure with the same
                // data while a thumbnail is still decoding does not start a second decode.
                _loadedSourcePath = reference.SourcePath;
                _loadedContentRevision = reference.ContentRevision;
                _loadedTextContent = reference.TextContent;
                LoadThumbnail(reference);
            }
        }

        /// <summary>
        /// Disables each button and also feeds the panel-level rule, so a button is usable only
        /// when both allow it.
        /// </summary>
        public void SetActionsEnabled(bool enabled)
        {
            _actionsEnabled = enabled;
            HideButton.IsEnabled = enabled;
            EditButton.IsEnabled = enabled;
            SaveAsButton.IsEnabled = enabled;
            DeleteButton.IsEnabled = enabled;
            LockButton.IsEnabled = enabled;
            UpdateActionsAvailability();
        }

        public void SetBatchMode(bool enabled, bool selected)
        {
            _isBatchMode = enabled;
            // Setting IsChecked in code is fenced by this flag so the handler ignores anything
            // raised during the change.
            _isUpdatingSelection = true;
            BatchCheckBox.IsChecked = selected;
            _isUpdatingSelection = false;
            BatchCheckBox.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            UpdateActionsAvailability();
        }

        /// <summary>
        /// The preview is reset to the placeholder first, so a previous image never stays visible
        /// while a new one loads or when loading fails.
        /// </summary>
        private void LoadThumbnail(WorkspaceReferenceState reference)
        {
            var thumbnailPath = reference.SourcePath;
            ThumbnailImage.Source = null;
            ThumbnailImage.Visibility = Visibility.Collapsed;
            PlaceholderIcon.Visibility = Visibility.Visible;
            TextPreview.Visibility = Visibility.Collapsed;
            // Text boxes have no file to decode; their text is shown directly and the method ends.
            if (reference.IsTextBox)
            {
                TextPreview.Text = reference.TextContent;
                TextPreview.Visibility = Visibility.Visible;
                PlaceholderIcon.Visibility = Visibility.Collapsed;
                return;
            }
            // A blank or missing path leaves the placeholder icon showing.
            if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
            {
                return;
            }

            // The decode runs on a pool thread and is not awaited, so Configure returns at once
            // and the image appears later.
            _ = Task.Run(() =>
            {
                BitmapSource? bitmap;
                try
                {
                    bitmap = ThumbnailCacheService.TryLoadThumbnail(thumbnailPath, 300);
                }
                catch
                {
                    return;
                }

                if (bitmap is null)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The card may have been reconfigured during the decode: if a load of A.png
                    // finishes after Configure switched the card to B.png, the A bitmap is
                    // dropped.
                    if (!string.Equals(_reference?.SourcePath, thumbnailPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    ThumbnailImage.Source = bitmap;
                    ThumbnailImage.Visibility = Visibility.Visible;
                    PlaceholderIcon.Visibility = Visibility.Collapsed;
                }));
            });
        }

        private void UpdateActionsAvailability()
        {
            // Example: with actions enabled but batch mode on, the panel is disabled, so cards
            // cannot be hidden or deleted one by one during a batch selection.
            ActionsPanel.IsEnabled = _actionsEnabled && !_isBatchMode;
        }

        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from bubbling to the surrounding card.
            e.Handled = true;
            if (_reference is not null)
            {
                HideRequested?.Invoke(this, _reference);
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_reference is not null)
            {
                EditRequested?.Invoke(this, _reference);
            }
        }

        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_reference is null)
            {
                return;
            }

            var owner = Window.GetWindow(this);
            var language = LocalizationService.CurrentLanguage;
            // Text references are written as a .txt file; image references go through the export
            // service below.
            if (_reference.IsTextBox)
            {
                try
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = LocalizationService.Get("ReferenceMenu.SaveAsText", language),
                        FileName = "PhotoAny-text.txt",
                        DefaultExt = ".txt",
                        AddExtension = true,
                        OverwritePrompt = true,
                        Filter = "Text (*.txt)|*.txt"
                    };
                    if (dialog.ShowDialog(owner) == true)
                    {
                        // Encoding.UTF8 writes a byte-order mark at the start of the file.
                        File.WriteAllText(dialog.FileName, _reference.TextContent, System.Text.Encoding.UTF8);
                    }
                }
                catch (Exception ex)
                {
                    // Text save failures are only logged; unlike image saves, no toast is shown.
                    AppLogService.Error("Saving workspace text reference failed.", ex);
                }
                return;
            }

            // The full image is read from the source path rather than reusing the thumbnail, so
            // the export has the file's full resolution.
            var bitmap = ImageFileService.TryLoadBitmapSourceFromFile(_reference.SourcePath);
            if (bitmap is null)
            {
                UserNotificationService.ShowScreenToast(LocalizationService.Get("ReferenceStatus.SaveImageFailed", language),
                    UserNotificationType.Error, "reference-save-as-failed", owner);
                return;
            }

            var result = ReferenceImageExportService.Save(owner, bitmap, _reference.SourcePath);
            // Cancelling the dialog shows nothing.
            if (result == ReferenceImageExportResult.Cancelled)
            {
                return;
            }

            // Any result other than Saved is reported with the failure message and failure toast
            // key.
            UserNotificationService.ShowScreenToast(
                LocalizationService.Get(result == ReferenceImageExportResult.Saved
                    ? "ReferenceStatus.SaveImageDone"
                    : "ReferenceStatus.SaveImageFailed", language),
                result == ReferenceImageExportResult.Saved ? UserNotificationType.Success : UserNotificationType.Error,
                result == ReferenceImageExportResult.Saved ? "reference-save-as-done" : "reference-save-as-failed",
                owner);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_reference is not null)
            {
                DeleteRequested?.Invoke(this, _reference);
            }
        }

        private void LockButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_reference is not null)
            {
                LockRequested?.Invoke(this, _reference);
            }
        }

        private void BatchCheckBox_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Clicks that arrive while SetBatchMode is updating the checkbox are not forwarded.
            if (_reference is not null && !_isUpdatingSelection)
            {
                SelectionChanged?.Invoke(this, _reference);
            }
        }
    }
}
