/*
 * Builds and shows the app's modal message and text-input dialogs in code, moving the call onto
 * the application dispatcher when it comes from another thread. ShowInfo and ShowConfirm wrap
 * ShowOptions, which shows an AppDialogWindow with one button per DialogOption and returns the
 * chosen option's Result string. ShowInput shows an InputDialog and returns its trimmed text or
 * null. Both windows are borderless and transparent, with their visible card built by
 * CreateDialogChrome, and are sized by ApplyAdaptiveWidth after WindowBoundsService.PrepareDialog
 * has run, since the width rules read the dialog's Owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PhotoAny.Views.Components;

namespace PhotoAny.Services;

public static class AppDialogService
{
    /// <summary>
    /// Results are compared with ordinal string equality; CancelResult also marks which Secondary
    /// option becomes the window's cancel button.
    /// </summary>
    public const string PrimaryResult = "Primary";
    public const string SecondaryResult = "Secondary";
    public const string CancelResult = "Cancel";

    private const double DialogMinWidth = 360;
    private const double DialogPreferredWidth = 520;
    /// <summary>
    /// Passed as preferredWidth, 364 makes ApplyAdaptiveWidth use a minimum width of 360, because
    /// the requested minimum is capped at DialogMinWidth.
    /// </summary>
    public const double ExitDialogPreferredWidth = 364;
    private const double DialogMaxWidth = 720;
    /// <summary>
    /// Margin left around the card inside the transparent window, giving the shadow effect room to
    /// draw; the same amount is subtracted from available widths in ApplyAdaptiveWidth.
    /// </summary>
    private const double ShadowSafePadding = 24;

    /// <summary>
    /// Stacks a title bar over the body in two Auto rows; background, border and shadow are
    /// resource references, so they follow theme resource changes while the dialog is open.
    /// </summary>
    private static Border CreateDialogChrome(string title, FrameworkElement body)
    {
        var chrome = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(ShadowSafePadding)
        };
        chrome.SetResourceReference(Border.BackgroundProperty, "CardElevatedBg");
        chrome.SetResourceReference(Border.BorderBrushProperty, "BorderStrong");
        chrome.SetResourceReference(UIElement.EffectProperty, "DialogShadow");

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new DialogTitleBar { Title = title });
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        chrome.Child = root;
        return chrome;
    }

    public enum DialogButtonRole
    {
        Primary,
        Danger,
        Secondary
    }

    /// <summary>
    /// Role chooses the button style and whether Enter activates it; a Secondary option whose
    /// Result is CancelResult also becomes the cancel button.
    /// </summary>
    public sealed record DialogOption(
        string Text,
        string Result,
        DialogButtonRole Role = DialogButtonRole.Secondary,
        bool IsEnabled = true);

    public static void ShowInfo(Window owner, string title, string message, string? okText = null)
    {
        okText ??= LocalizationService.Get("Buttons.OK", LocalizationService.CurrentLanguage);
        ShowOptions(owner, title, message,
            [new DialogOption(okText, PrimaryResult, DialogButtonRole.Primary)],
            PrimaryResult);
    }

    public static bool ShowConfirm(
        Window owner,
        string title,
        string message,
        string? confirmText = null,
        string? cancelText = null,
        bool danger = false,
        double? preferredWidth = null)
    {
        confirmText ??= LocalizationService.Get("Buttons.OK", LocalizationService.CurrentLanguage);
        cancelText ??= LocalizationService.Get("Buttons.Cancel", LocalizationService.CurrentLanguage);

        var result = ShowOptions(owner, title, message,
            [
                new DialogOption(confirmText, PrimaryResult, danger ? DialogButtonRole.Danger : DialogButtonRole.Primary),
                new DialogOption(cancelText, CancelResult)
            ],
            CancelResult,
            preferredWidth);

        // Only the confirm button gives true; Escape leaves CancelResult and so gives false.
        return string.Equals(result, PrimaryResult, StringComparison.Ordinal);
    }

    public static string? ShowInput(
        Window owner,
        string title,
        string label,
        string? initialValue,
        string confirmText,
        string cancelText)
    {
        // When called off the UI thread the method calls itself again synchronously through the
        // dispatcher; with no Application it runs on the calling thread.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => ShowInput(owner, title, label, initialValue, confirmText, cancelText));
        }

        var dialog = new InputDialog(title, label, initialValue, confirmText, cancelText);
        WindowBoundsService.PrepareDialog(dialog, owner);
        ApplyAdaptiveWidth(dialog);
        var result = dialog.ShowDialog();
        // Null means cancelled, so callers can tell it apart from a confirmed empty entry, which
        // comes back as an empty string.
        return result == true ? dialog.Value : null;
    }

    public static string ShowOptions(
        Window? owner,
        string title,
        string message,
        IReadOnlyList<DialogOption> options,
        string defaultResult = CancelResult,
        double? preferredWidth = null)
    {
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => ShowOptions(owner, title, message, options, defaultResult, preferredWidth));
        }

        var dialog = new AppDialogWindow(title, message, options, defaultResult);
        WindowBoundsService.PrepareDialog(dialog, owner);
        ApplyAdaptiveWidth(dialog, preferredWidth);
        dialog.ShowDialog();
        // Holds the clicked option's Result, or defaultResult when the window closed without a
        // click.
        return dialog.Result;
    }

    /// <summary>
    /// The minimum width is 360, or a requested width clamped to 300..360. The maximum is the
    /// owner's width minus 24, or the work area minus 24 when the owner is narrower than the
    /// minimum, capped at 720 and never below the minimum. With no preferred width the target is
    /// 62% of the owner's width, the minimum for owners under 360, or 520 without an owner. For
    /// example, an owner 1000 wide gives a maximum of 720 and a target of 620, so the width is 620.
    /// An owner 500 wide gives a maximum of 476 and a target of 310, which clamps up to 360.
    /// </summary>
    private static void ApplyAdaptiveWidth(Window dialog, double? preferredWidth = null)
    {
        var minWidth = preferredWidth is { } requestedMinimum ? Math.Min(DialogMinWidth, Math.Max(300, requestedMinimum)) : DialogMinWidth;
        var screenUsableWidth = Math.Max(minWidth, SystemParameters.WorkArea.Width - ShadowSafePadding);
        var ownerUsableWidth = dialog.Owner is { ActualWidth: > 0 } owner
            ? owner.ActualWidth - ShadowSafePadding
            : screenUsableWidth;
        var sessionUsableWidth = ownerUsableWidth >= minWidth ? ownerUsableWidth : screenUsableWidth;
        var maximumWidth = Math.Max(minWidth, Math.Min(DialogMaxWidth, sessionUsableWidth));
        var requestedWidth = preferredWidth ?? (dialog.Owner is { ActualWidth: > 0 } owner2
            ? owner2.ActualWidth < DialogMinWidth
                ? minWidth
                : owner2.ActualWidth * .62
            : DialogPreferredWidth);

        dialog.MinWidth = minWidth;
        dialog.MaxWidth = maximumWidth;
        // Math.Clamp throws when min exceeds max; maximumWidth was built with Math.Max against
        // minWidth, so that cannot happen here.
        dialog.Width = Math.Clamp(requestedWidth, dialog.MinWidth, maximumWidth);
    }

    /// <summary>
    /// Result starts at the default result, so closing without a button click still yields a
    /// defined answer.
    /// </summary>
    private sealed class AppDialogWindow : Window
    {
        private readonly string _defaultResult;

        public AppDialogWindow(string title, string message, IReadOnlyList<DialogOption> options, string defaultResult)
        {
            _defaultResult = defaultResult;
            Result = defaultResult;
            Title = title;
            // Only height follows content; ApplyAdaptiveWidth replaces this width before the
            // dialog is shown.
            Width = DialogPreferredWidth;
            SizeToContent = SizeToContent.Height;
            MinHeight = 216;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // WPF requires WindowStyle.None when AllowsTransparency is true, and the transparent
            // background lets the rounded card and its shadow show without a rectangular frame.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = true;
            FontFamily = PhotoAnyTypography.CreateFontFamily();
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            WindowBoundsService.AttachDialogSizing(this);
            Content = CreateContent(title, message, options);
            KeyDown += OnKeyDown;
        }

        public string Result { get; private set; }

        private FrameworkElement CreateContent(string title, string message, IReadOnlyList<DialogOption> options)
        {
            var root = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0) };

            var container = new Grid { Margin = new Thickness(22, 18, 22, 18) };
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The message area grows up to 360 pixels tall, then scrolls.
            var contentScrollViewer = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    LineHeight = 20,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0)
                },
                MaxHeight = DialogMinWidth,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            ((TextBlock)contentScrollViewer.Content).SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
            container.Children.Add(contentScrollViewer);

            // Buttons are added in the order of options, right-aligned, and wrap onto a new line
            // when the dialog is too narrow to fit them.
            var buttonPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(buttonPanel, 1);
            foreach (var option in options)
            {
                buttonPanel.Children.Add(CreateButton(option));
            }

            container.Children.Add(buttonPanel);
            var chrome = CreateDialogChrome(title, container);
            root.Children.Add(chrome);

            return root;
        }

        private Button CreateButton(DialogOption option)
        {
            var button = new Button
            {
                Content = option.Text,
                MinWidth = 88,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 0, 14, 0),
                BorderThickness = new Thickness(1),
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Cursor = Cursors.Hand,
                IsDefault = option.Role is DialogButtonRole.Primary or DialogButtonRole.Danger,
                IsCancel = option.Role == DialogButtonRole.Secondary && string.Equals(option.Result, CancelResult, StringComparison.Ordinal),
                IsEnabled = option.IsEnabled
            };
            ApplyButtonRole(button, option.Role);
            button.Click += (_, _) =>
            {
                // Result is set before DialogResult, because setting DialogResult closes the modal
                // window and ShowOptions reads Result right after ShowDialog returns.
                Result = option.Result;
                DialogResult = true;
            };

            return button;
        }

        private void ApplyButtonRole(Button button, DialogButtonRole role)
        {
            // If a style key is missing, TryFindResource yields null and the button keeps the
            // default WPF style.
            button.Style = role switch
            {
                DialogButtonRole.Primary => TryFindResource("PhotoAny.Button.Primary") as Style,
                DialogButtonRole.Danger => TryFindResource("PhotoAny.Button.Danger") as Style,
                _ => TryFindResource("PhotoAny.Button.Secondary") as Style
            };
        }

        /// <summary>
        /// Escape always reports the default result, even when it differs from CancelResult, and
        /// marks the key handled.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = _defaultResult;
                DialogResult = false;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// A single-line text prompt with the same card chrome, laid out as label, text box and buttons
    /// in three Auto rows, with Cancel placed before OK.
    /// </summary>
    private sealed class InputDialog : Window
    {
        private readonly TextBox _inputBox;

        public InputDialog(string title, string label, string? initialValue, string confirmText, string cancelText)
        {
            Title = title;
            Width = DialogPreferredWidth;
            SizeToContent = SizeToContent.Height;
            MinHeight = 238;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = PhotoAnyTypography.CreateFontFamily();
            FontSize = 13;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            WindowBoundsService.AttachDialogSizing(this);

            var root = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0) };

            var container = new Grid { Margin = new Thickness(22, 18, 22, 18) };
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = label,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
            container.Children.Add(labelText);

            var inputPanel = new StackPanel { Margin = new Thickness(0) };
            Grid.SetRow(inputPanel, 1);
            _inputBox = new TextBox
            {
                Text = initialValue,
                Height = 36,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                FontFamily = PhotoAnyTypography.CreateFontFamily(),
                FontSize = 13
            };
            // Styles come from application resources, not the window's own; a missing key leaves
            // the style null.
            _inputBox.Style = Application.Current?.TryFindResource("PlainTextBox") as Style;
            _inputBox.SetResourceReference(Control.BorderBrushProperty, "BorderSoft");
            _inputBox.SetResourceReference(Control.BackgroundProperty, "CardBg");
            _inputBox.SetResourceReference(Control.ForegroundProperty, "TextMain");
            inputPanel.Children.Add(_inputBox);
            container.Children.Add(inputPanel);

            var buttonPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(buttonPanel, 2);

            var cancelButton = CreateDialogButton(cancelText, false);
            cancelButton.Click += (_, _) => DialogResult = false;

            var okButton = CreateDialogButton(confirmText, true);
            okButton.Margin = new Thickness(8, 0, 0, 0);
            okButton.Click += (_, _) => DialogResult = true;

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(okButton);
            container.Children.Add(buttonPanel);

            var dialogChrome = CreateDialogChrome(title, container);
            root.Children.Add(dialogChrome);
            Content = root;

            // Focusing and selecting everything once loaded means typing replaces the initial
            // value.
            Loaded += (_, _) =>
            {
                _inputBox.Focus();
                _inputBox.SelectAll();
            };
            // PreviewKeyDown tunnels to the window before the TextBox receives the key, so Enter
            // confirms and Escape cancels even while typing.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    DialogResult = true;
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Read after ShowDialog returns; leading and trailing whitespace is dropped.
        /// </summary>
        public string Value => _inputBox.Text.Trim();

        private static Button CreateDialogButton(string text, bool isPrimary)
        {
            return new Button
            {
                Content = text,
                MinWidth = 88,
                Height = 36,
                Padding = new Thickness(14, 0, 14, 0),
                BorderThickness = new Thickness(1),
                FontFamily = PhotoAnyTypography.CreateFontFamily(),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Style = FindButtonStyle(isPrimary ? "PhotoAny.Button.Primary" : "PhotoAny.Button.Secondary")
            };
        }

        /// <summary>
        /// Looks the style up at application level and returns null when the key is absent.
        /// </summary>
        private static Style? FindButtonStyle(string key)
        {
            return Application.Current?.TryFindResource(key) as Style;
        }
    }
}
