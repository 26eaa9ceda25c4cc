/*
 * A row in the workspace management list that shows a WorkspaceSummary's name and reference count
 * and marks the selected row with a stripe. It also offers a rename button on hover and a chip
 * that either labels the current workspace or offers to switch to the selected one. Configure
 * stores the summary and the current and selected flags, sets the chip, and then applies the
 * resting look. The hover handlers read those flags afterwards. Clicks raise RenameRequested or
 * SwitchRequested with the stored summary, leaving the work to subscribers. Root, TitleHost and
 * TitleBlock expose inner elements to the owner.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoAny.Models;

namespace PhotoAny.Views.Components;

public partial class WorkspaceManageRowView : System.Windows.Controls.UserControl
{
    private WorkspaceSummary? _summary;
    private bool _isCurrent;
    private bool _isSelected;

    public event System.EventHandler<WorkspaceSummary>? RenameRequested;
    public event System.EventHandler<WorkspaceSummary>? SwitchRequested;

    public WorkspaceManageRowView()
    {
        InitializeComponent();
        RootCard.MouseEnter += (_, _) => ApplyHoverState();
        RootCard.MouseLeave += (_, _) => ApplyNormalState();
    }

    public System.Windows.Controls.Border Root => RootCard;

    public System.Windows.Controls.Panel TitleHost => TitleRowPanel;

    public System.Windows.Controls.TextBlock TitleBlock => TitleText;

    public void Configure(WorkspaceSummary summary, string displayName, string referenceCountText, bool isSelected, string currentChipText, string switchChipText)
    {
        _summary = summary;
        // IsCurrent is copied here, so later changes to the summary show only after another
        // Configure call.
        _isCurrent = summary.IsCurrent;
        _isSelected = isSelected;

        TitleText.Text = displayName;
        TitleText.ToolTip = displayName;
        CountText.Text = referenceCountText;
        SelectedStripe.Visibility = _isSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        ConfigureChip(currentChipText, switchChipText);
        ApplyNormalState();
    }

    /// <summary>
    /// Checks run in priority order. The current workspace gets a disabled, filled chip with the
    /// current label even when it is also selected. A selected, non-current row gets an enabled,
    /// soft switch chip. Any other row hides the chip.
    /// </summary>
    private void ConfigureChip(string currentChipText, string switchChipText)
    {
        if (_isCurrent)
        {
            ChipButton.Content = currentChipText;
            ChipButton.IsEnabled = false;
            ChipButton.Visibility = System.Windows.Visibility.Visible;
            // SetResourceReference keeps these brushes tracking changes to the named resources,
            // such as a theme switch.
            ChipButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "OnAccent");
            ChipButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Brand");
            ChipButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Brand");
            return;
        }

        if (_isSelected)
        {
            ChipButton.Content = switchChipText;
            ChipButton.IsEnabled = true;
            ChipButton.Visibility = System.Windows.Visibility.Visible;
            ChipButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brand");
            ChipButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BrandSoft");
            ChipButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "BrandBorder");
            return;
        }

        // A hidden chip keeps its earlier content and brushes; only its visibility and enabled
        // state change.
        ChipButton.Visibility = System.Windows.Visibility.Collapsed;
        ChipButton.IsEnabled = false;
    }

    private void ApplyHoverState()
    {
        if (!_isSelected)
        {
            RootCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceSubtle");
        }

        // Rename appears on hover whether or not the row is selected. Opacity rather than
        // Visibility keeps its layout space.
        RenameButton.Opacity = 1;
        RenameButton.IsHitTestVisible = true;
    }

    private void ApplyNormalState()
    {
        RootCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, _isSelected ? "ProjectSelectedBg" : "CardBg");
        RenameButton.Opacity = 0;
        RenameButton.IsHitTestVisible = false;
    }

    private void RenameButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Marking the click handled stops it from bubbling to handlers on the row's ancestors.
        e.Handled = true;
        if (_summary != null)
        {
            RenameRequested?.Invoke(this, _summary);
        }
    }

    private void ChipButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        // The chip is disabled for the current workspace, and this check also blocks a switch to
        // it if a click still arrives.
        if (_summary != null && !_isCurrent)
        {
            SwitchRequested?.Invoke(this, _summary);
        }
    }
}
