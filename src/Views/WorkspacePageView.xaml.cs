/*
 * Keeps the workspace header usable at narrow widths and forwards the header's click, mouse and
 * drag events to the hosting MainWindow. Loaded, SizeChanged and several clicks queue
 * UpdateHeaderOverflow. That pass restores any elements it hid before, measures the visible header
 * candidates, and collapses them from the last one backwards until they fit. Each collapsed
 * element becomes one or more entries in the overflow context menu. _headerOverflowHiddenElements
 * carries the hidden elements and their old Visibility from one pass to the next. Both header
 * popups are closed when the view hides, unloads or its window minimizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using PhotoAny.Services;

namespace PhotoAny.Views;

public partial class WorkspacePageView : UserControl
{
    /// <summary>
    /// True only while UpdateHeaderOverflow runs, so a call arriving during a pass returns at once
    /// instead of working on half-changed visibilities.
    /// </summary>
    private bool _isUpdatingHeaderOverflow;
    /// <summary>
    /// Maps each element the overflow pass collapsed to the Visibility it had before, so the next
    /// pass can put it back before measuring; an element is keyed once, however many times it is
    /// hidden.
    /// </summary>
    private readonly Dictionary<FrameworkElement, Visibility> _headerOverflowHiddenElements = new();
    /// <summary>
    /// Remembers which window has our StateChanged handler, so the handler is removed from that
    /// same window on reload or unload.
    /// </summary>
    private Window? _menuHostWindow;

    public WorkspacePageView()
    {
        InitializeComponent();
        Loaded += WorkspacePageView_Loaded;
        Unloaded += WorkspacePageView_Unloaded;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                CloseHeaderMenus();
            }
        };
    }

    private void WorkspacePageView_Loaded(object sender, RoutedEventArgs e)
    {
        QueueHeaderOverflowRefresh();

        // Loaded can run more than once, so the handler is moved only when the owning window
        // actually differs; this keeps exactly one subscription per window.
        var ownerWindow = Window.GetWindow(this);
        if (!ReferenceEquals(_menuHostWindow, ownerWindow))
        {
            if (_menuHostWindow != null)
            {
                _menuHostWindow.StateChanged -= MenuHostWindow_StateChanged;
            }

            _menuHostWindow = ownerWindow;
            if (_menuHostWindow != null)
            {
                _menuHostWindow.StateChanged += MenuHostWindow_StateChanged;
            }
        }
    }

    private void WorkspacePageView_Unloaded(object sender, RoutedEventArgs e)
    {
        CloseHeaderMenus();

        if (_menuHostWindow != null)
        {
            _menuHostWindow.StateChanged -= MenuHostWindow_StateChanged;
            _menuHostWindow = null;
        }
    }

    private void MenuHostWindow_StateChanged(object? sender, EventArgs e)
    {
        // Only minimizing closes the menus; maximize and restore leave them as they are.
        if (_menuHostWindow?.WindowState == WindowState.Minimized)
        {
            CloseHeaderMenus();
        }
    }

    private void CloseHeaderMenus()
    {
        WorkspaceHeaderMoreMenu.IsOpen = false;
        WorkspaceHeaderOverflowMenu.IsOpen = false;
    }

    /// <summary>
    /// Lets code outside the view close both header popups.
    /// </summary>
    internal void CloseTransientMenus()
    {
        CloseHeaderMenus();
    }

    /// <summary>
    /// Uses the cached window first and falls back to a lookup when it is not set yet or was
    /// cleared by Unloaded; if the host is not a MainWindow this is null and every forwarding
    /// handler below does nothing.
    /// </summary>
    private MainWindow? OwnerWindow => _menuHostWindow as MainWindow ?? Window.GetWindow(this) as MainWindow;

    private void QueueHeaderOverflowRefresh()
    {
        // Header elements may still be measuring on first load/project switch.
        // Keep a slightly delayed pass so overflow only activates after real width is available.
        Dispatcher.BeginInvoke(UpdateHeaderOverflow, System.Windows.Threading.DispatcherPriority.Loaded);
        // Both passes always run; each one restores and recomputes from scratch, so the extra pass
        // costs time but cannot hide elements twice.
        Dispatcher.BeginInvoke(UpdateHeaderOverflow, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void WorkspaceHeaderRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueHeaderOverflowRefresh();
    }

    private void UpdateHeaderOverflow()
    {
        // A zero width means layout has not happened yet; the ContextIdle pass queued alongside
        // this one gets another chance.
        if (_isUpdatingHeaderOverflow || !IsLoaded || WorkspaceHeaderRoot.ActualWidth <= 0)
        {
            return;
        }

        try
        {
            _isUpdatingHeaderOverflow = true;
            // Restoring first lets every candidate be measured at its natural size, otherwise
            // elements hidden on a narrow header would stay hidden after the header widens.
            RestoreHeaderOverflowElements();
            WorkspaceHeaderOverflowMenu.Items.Clear();
            WorkspaceHeaderOverflowButton.Visibility = Visibility.Collapsed;

            // Candidates collapsed by other code stay out of both the width sum and the menu.
            var candidates = GetHeaderOverflowCandidates()
                .Where(item => item.Element.Visibility == Visibility.Visible)
                .ToList();
            var desiredWidth = candidates.Sum(item => GetElementDesiredWidth(item.Element));
            var availableWidth = Math.Max(0, WorkspaceHeaderRoot.ActualWidth - 2);
            // The button was just collapsed, so it is measured in that state to reserve its width
            // before it is shown.
            var overflowButtonWidth = GetElementDesiredWidth(WorkspaceHeaderOverflowButton, measureWhenCollapsed: true);
            if (desiredWidth <= availableWidth)
            {
                return;
            }

            WorkspaceHeaderOverflowButton.Visibility = Visibility.Visible;
            // Example: candidates sum to 500, header is 402 wide, so available is 400; with a
            // 40-wide overflow button it drops to 360, and trailing candidates are removed until
            // the remaining sum is 360 or less.
            availableWidth -= overflowButtonWidth;

            // Walks from the end of the candidate list, so the show/hide-all buttons move into the
            // menu first and the import button last.
            foreach (var candidate in candidates.AsEnumerable().Reverse())
            {
                if (desiredWidth <= availableWidth)
                {
                    break;
                }

                // Measured while still visible, so the subtracted width includes the element's
                // real size plus margins.
                desiredWidth -= GetElementDesiredWidth(candidate.Element);
                _headerOverflowHiddenElements[candidate.Element] = candidate.Element.Visibility;
                candidate.Element.Visibility = Visibility.Collapsed;
                AddHeaderOverflowMenuItems(candidate);
            }

            if (WorkspaceHeaderOverflowMenu.Items.Count == 0)
            {
                WorkspaceHeaderOverflowButton.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            // Cleared in finally so an exception during measuring does not block every later pass.
            _isUpdatingHeaderOverflow = false;
        }
    }

    private void RestoreHeaderOverflowElements()
    {
        foreach (var item in _headerOverflowHiddenElements)
        {
            // Puts back the saved Visibility rather than forcing Visible.
            item.Key.Visibility = item.Value;
        }
        _headerOverflowHiddenElements.Clear();
    }

    /// <summary>
    /// The yielded order is the order in which elements are kept; the overflow pass collapses from
    /// the end. Titles are read each pass, so menu text follows the current language and label
    /// text.
    /// </summary>
    private IEnumerable<HeaderOverflowCandidate> GetHeaderOverflowCandidates()
    {
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderImportButton,
            LocalizationService.Get("Workspace.ImportImages", LocalizationService.CurrentLanguage),
            ImportReferenceButton_Click,
            "IconImportGeometry");
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderScreenshotButton,
            LocalizationService.Get("Workspace.Screenshot", LocalizationService.CurrentLanguage),
            CaptureScreenshotButton_Click,
            "IconScreenshotGeometry");
        yield return new HeaderOverflowCandidate(
            CreateFromClipboardButton,
            LocalizationService.Get("Workspace.PasteImport", LocalizationService.CurrentLanguage),
            CreateFromClipboardButton_Click,
            "IconCreateReferenceGeometry");
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderWebImageImportHost,
            LocalizationService.Get("Workspace.WebImageImport", LocalizationService.CurrentLanguage),
            WebImageImportButton_Click,
            "IconWebImageImportGeometry");
        // The empty title is never shown, because the lock group is replaced by separate lock and
        // unlock entries.
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderLockGroup,
            string.Empty,
            LockAllReferencesButton_Click,
            "IconLockGeometry");
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderMoreButton,
            LocalizationService.Get("Common.More", LocalizationService.CurrentLanguage),
            WorkspaceHeaderMoreButton_Click,
            "IconMoreGeometry");
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderShowAllReferencesButton,
            WorkspaceHeaderShowAllReferencesLabel.Text,
            ShowAllReferencesButton_Click,
            "IconVisibleGeometry");
        yield return new HeaderOverflowCandidate(
            WorkspaceHeaderHideAllReferencesButton,
            WorkspaceHeaderHideAllReferencesLabel.Text,
            HideAllReferencesButton_Click,
            "IconInvisibleGeometry");
    }

    private void AddHeaderOverflowMenuItems(HeaderOverflowCandidate candidate)
    {
        // The lock group expands into two entries, each tied to its own button so it is enabled
        // exactly when that button is.
        if (candidate.Element == WorkspaceHeaderLockGroup)
        {
            AddHeaderOverflowMenuItem(
                WorkspaceHeaderLockAllLabel.Text,
                LockAllReferencesButton_Click,
                "IconLockGeometry",
                isEnabled: WorkspaceHeaderLockAllButton.IsEnabled,
                availabilitySource: WorkspaceHeaderLockAllButton);
            AddHeaderOverflowMenuItem(
                WorkspaceHeaderUnlockAllLabel.Text,
                UnlockAllReferencesButton_Click,
                "IconUnlockGeometry",
                isEnabled: WorkspaceHeaderUnlockAllButton.IsEnabled,
                availabilitySource: WorkspaceHeaderUnlockAllButton);
            return;
        }

        // The More button is replaced by three direct actions. They have no availability source,
        // so they are always enabled and call their handlers directly.
        if (candidate.Element == WorkspaceHeaderMoreButton)
        {
            AddHeaderOverflowMenuItem(LocalizationService.Get("LayoutTools.Dock", LocalizationService.CurrentLanguage), DockReferencesToRightEdgeButton_Click, "IconDockLayoutGeometry");
            AddHeaderOverflowMenuItem(LocalizationService.Get("ReferenceSelection.BoxSelect", LocalizationService.CurrentLanguage), BoxSelectReferencesButton_Click, "IconReferenceBoxSelectGeometry");
            AddHeaderOverflowMenuItem(LocalizationService.Get("Workspace.ToolbarClearReferences", LocalizationService.CurrentLanguage), ClearCurrentProjectReferencesButton_Click, "IconClearReferencesGeometry");
            return;
        }

        // Only a Button can act as availability source. For any other element the item calls
        // candidate.Click, and its enabled state is a snapshot taken at this moment.
        AddHeaderOverflowMenuItem(
            candidate.Title,
            candidate.Click,
            candidate.IconResourceKey,
            isEnabled: candidate.Element.IsEnabled,
            availabilitySource: candidate.Element as Button);
    }

    private void AddHeaderOverflowMenuItem(
        string title,
        RoutedEventHandler click,
        string iconResourceKey,
        bool isEnabled = true,
        Button? availabilitySource = null)
    {
        var icon = new Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            Data = TryFindResource(iconResourceKey) as Geometry
        };

        var item = new MenuItem
        {
            Header = title,
            IsEnabled = isEnabled,
            Padding = new Thickness(12, 8, 28, 8),
            Icon = icon
        };
        // The icon fill follows the item's Foreground, so it changes colour with the text under
        // whatever the menu style sets.
        icon.SetBinding(Shape.FillProperty, new Binding("Foreground")
        {
            Source = item
        });
        if (availabilitySource != null)
        {
            // This binding replaces the isEnabled value passed in and then tracks the button's
            // IsEnabled for as long as the item exists.
            item.SetBinding(IsEnabledProperty, new Binding("IsEnabled")
            {
                Source = availabilitySource
            });
        }

        if (availabilitySource != null)
        {
            // Raises Click on the real button, so its XAML handler and any others on it run with
            // the button as source, as on a direct click; the click argument is ignored here.
            item.Click += (_, _) => availabilitySource.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, availabilitySource));
        }
        else
        {
            item.Click += click;
        }
        WorkspaceHeaderOverflowMenu.Items.Add(item);
    }

    /// <summary>
    /// Returns just the margins for a collapsed element, since it takes no layout space. With
    /// measureWhenCollapsed, it briefly switches the element to Hidden so Measure yields a real
    /// size, and restores it in finally. Otherwise it takes the larger of the unconstrained desired
    /// width and the actual width. Example: desired 80, actual 84, margins 4 and 4 give 92.
    /// </summary>
    private static double GetElementDesiredWidth(FrameworkElement element, bool measureWhenCollapsed = false)
    {
        var horizontalMargin = element.Margin.Left + element.Margin.Right;
        if (element.Visibility == Visibility.Collapsed && !measureWhenCollapsed)
        {
            return horizontalMargin;
        }

        var originalVisibility = element.Visibility;
        if (measureWhenCollapsed && originalVisibility == Visibility.Collapsed)
        {
            element.Visibility = Visibility.Hidden;
        }
        try
        {
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Max(element.DesiredSize.Width, element.ActualWidth) + horizontalMargin;
        }
        finally
        {
            element.Visibility = originalVisibility;
        }
    }

    /// <summary>
    /// Title and Click are used only for candidates other than the lock group and the More button.
    /// </summary>
    private sealed record HeaderOverflowCandidate(FrameworkElement Element, string Title, RoutedEventHandler Click, string IconResourceKey);

    private void WorkspaceHeaderOverflowButton_Click(object sender, RoutedEventArgs e)
    {
        // Recomputed right before opening, so the entries match the current width and labels;
        // nothing opens when everything fits.
        UpdateHeaderOverflow();
        if (WorkspaceHeaderOverflowMenu.Items.Count == 0)
        {
            return;
        }

        WorkspaceHeaderOverflowMenu.PlacementTarget = WorkspaceHeaderOverflowButton;
        WorkspaceHeaderOverflowMenu.Placement = PlacementMode.Bottom;
        WorkspaceHeaderOverflowMenu.IsOpen = true;
        e.Handled = true;
    }

    private void WorkspaceHeaderOverflowButton_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A context menu has its own modal popup loop. Closing it first then letting
        // the button-click handler reopen it makes the same click look ignored.
        if (WorkspaceHeaderOverflowMenu.IsOpen)
        {
            WorkspaceHeaderOverflowMenu.IsOpen = false;
            // Handling the press suppresses the following Click, so this click only closes the
            // menu.
            e.Handled = true;
        }
    }

    // ----- XAML Click handlers -----

    private void CaptureScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        // Each handler from here down passes the original sender and arguments to the MainWindow
        // method of the same name; if there is no MainWindow host, the event is dropped.
        OwnerWindow?.CaptureScreenshotButton_Click(sender, e);
    }

    private void ClearCurrentProjectReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ClearCurrentProjectReferencesButton_Click(sender, e);
    }

    private void CreateFromClipboardButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.CreateFromClipboardButton_Click(sender, e);
    }

    private void DockReferencesToRightEdgeButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.DockReferencesToRightEdgeButton_Click(sender, e);
    }

    private void BoxSelectReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.BoxSelectReferencesButton_Click(sender, e);
    }

    private void ImportReferenceButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ImportReferenceButton_Click(sender, e);
    }

    private void WebImageImportButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.WebImageImportButton_Click(sender, e);
    }

    private void NewWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.NewWorkspaceButton_Click(sender, e);
    }

    private void OpenWorkspaceFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenWorkspaceFolderButton_Click(sender, e);
    }

    private void ReferenceImport_PreviewDragEnter(object sender, DragEventArgs e)
    {
        // Drag arguments are passed through unchanged, so anything MainWindow sets on them, such
        // as Effects or Handled, applies to this drag.
        OwnerWindow?.ReferenceImport_PreviewDragEnter(sender, e);
    }

    private void ReferenceImport_PreviewDragLeave(object sender, DragEventArgs e)
    {
        OwnerWindow?.ReferenceImport_PreviewDragLeave(sender, e);
    }

    private void ReferenceImport_PreviewDragOver(object sender, DragEventArgs e)
    {
        OwnerWindow?.ReferenceImport_PreviewDragOver(sender, e);
    }

    private void ReferenceImport_PreviewDrop(object sender, DragEventArgs e)
    {
        OwnerWindow?.ReferenceImport_PreviewDrop(sender, e);
    }

    private void SaveWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.SaveWorkspaceButton_Click(sender, e);
    }

    private void ToggleWorkspaceHiddenButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ToggleWorkspaceHiddenButton_Click(sender, e);
    }

    private void ShowAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ShowAllReferencesButton_Click(sender, e);
        // The overflow is recomputed after this action because the pass reads header visibility
        // and label text.
        QueueHeaderOverflowRefresh();
    }

    private void HideAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.HideAllReferencesButton_Click(sender, e);
        QueueHeaderOverflowRefresh();
    }

    private void ToggleReferenceBatchModeButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ToggleReferenceBatchModeButton_Click(sender, e);
        QueueHeaderOverflowRefresh();
    }

    private void HideSelectedReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.HideSelectedReferencesButton_Click(sender, e);
        QueueHeaderOverflowRefresh();
    }

    private void DeleteSelectedReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.DeleteSelectedReferencesButton_Click(sender, e);
        QueueHeaderOverflowRefresh();
    }

    private void CancelReferenceBatchModeButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.CancelReferenceBatchModeButton_Click(sender, e);
        QueueHeaderOverflowRefresh();
    }

    private void LockAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        // No refresh is queued here; the overflow entries for lock and unlock follow their
        // buttons' IsEnabled through bindings.
        OwnerWindow?.LockAllReferencesButton_Click(sender, e);
    }

    private void UnlockAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.UnlockAllReferencesButton_Click(sender, e);
    }

    private void WorkspaceHeaderMoreButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.WorkspaceHeaderMoreButton_Click(sender, e);
    }

    // The More ContextMenu is a modal popup, so keep the same preview fix as the overflow button.
    private void WorkspaceHeaderMoreButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press keeps the button's Click from reaching MainWindow and reopening the
        // menu.
        if (WorkspaceHeaderMoreMenu.IsOpen)
        {
            WorkspaceHeaderMoreMenu.IsOpen = false;
            e.Handled = true;
        }
    }

    private void WorkspaceHeaderProjectNameText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Forwarded on mouse-up, with the original mouse arguments.
        OwnerWindow?.WorkspaceHeaderProjectNameText_MouseLeftButtonUp(sender, e);
    }

    private void WorkspaceTutorialCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Forwarded like the other clicks; it is not tied to the header overflow logic.
        OwnerWindow?.WorkspaceTutorialCloseButton_Click(sender, e);
    }
}
