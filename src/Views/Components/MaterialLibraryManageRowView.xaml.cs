/*
 * A row in a material-library management list that shows a folder name, count text, an optional
 * reorder handle, and rename and pin icon buttons. Configure stores the folder id and flags in
 * fields. The hover and resting-state methods read those fields each time the pointer enters or
 * leaves the card. Button clicks raise RenameRequested or PinRequested with the stored id, leaving
 * the actual rename and pin work to subscribers. Root and ReorderHandle expose inner elements to
 * the owning container.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoAny.Services;

namespace PhotoAny.Views.Components;

public partial class MaterialLibraryManageRowView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Stays empty until Configure runs, and the click handlers raise no event while it is blank.
    /// </summary>
    private string _folderId = string.Empty;
    private bool _isSelected;
    private bool _isPinned;
    private bool _showPinAction;

    public event System.Action<string>? RenameRequested;
    public event System.Action<string>? PinRequested;

    public MaterialLibraryManageRowView()
    {
        InitializeComponent();
        RootCard.MouseEnter += (_, _) => ApplyHoverState();
        RootCard.MouseLeave += (_, _) => ApplyNormalState();
    }

    public System.Windows.Controls.Border Root => RootCard;

    public System.Windows.FrameworkElement ReorderHandle => ReorderHandleHost;

    public void Configure(string folderId, string displayName, string countText, bool isSelected, bool isPinned, bool showPinAction = true, bool showReorderHandle = false)
    {
        _folderId = folderId;
        _isSelected = isSelected;
        _isPinned = isPinned;
        _showPinAction = showPinAction;

        TitleText.Text = displayName;
        TitleText.ToolTip = displayName;
        CountText.Text = countText;

        // A collapsed handle gets no tooltip, and a visible one gets a hint localized in the
        // current language.
        ReorderHandleHost.Visibility = showReorderHandle ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ReorderHandleHost.ToolTip = showReorderHandle
            ? LocalizationService.Get("MaterialLibrary.DragToReorder", LocalizationService.CurrentLanguage)
            : null;
        ActionHost.Visibility = _showPinAction ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SelectedStripe.Visibility = isSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Applies the resting look right away instead of waiting for a MouseLeave.
        ApplyNormalState();
    }

    private void ApplyHoverState()
    {
        // A selected row keeps its selected background while hovered.
        if (!_isSelected)
        {
            RootCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceSubtle");
        }

        SetButtonState(RenameButton, true);
        SetButtonState(PinButton, _showPinAction);
    }

    private void ApplyNormalState()
    {
        RootCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, _isSelected ? "ProjectSelectedBg" : "CardBg");
        SetButtonState(RenameButton, false);
        // At rest, rename is hidden and pin stays visible only for a pinned folder, so the pin
        // marker shows without hovering.
        SetButtonState(PinButton, _showPinAction && _isPinned);

        // With the pin action off, the style is left unchanged because the button stays hidden.
        if (!_showPinAction)
        {
            return;
        }

        if (_isPinned)
        {
            PinButton.Style = (System.Windows.Style)FindResource("WorkspaceManagePinnedIconButton");
        }
        else
        {
            PinButton.Style = (System.Windows.Style)FindResource("WorkspaceManageIconButton");
        }
    }

    private static void SetButtonState(System.Windows.Controls.Button button, bool visible)
    {
        // Opacity 0 keeps the button's layout space, so showing it on hover does not shift the
        // row. Turning hit testing off keeps the invisible button from taking clicks.
        button.Opacity = visible ? 1 : 0;
        button.IsHitTestVisible = visible;
    }

    private void RenameButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Marking the click handled stops it from bubbling to handlers on the row's ancestors.
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(_folderId))
        {
            RenameRequested?.Invoke(_folderId);
        }
    }

    private void PinButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(_folderId))
        {
            PinRequested?.Invoke(_folderId);
        }
    }
}
