/*
 * Shows a modal dialog where the user types a five-part activation code into separate boxes and,
 * when license settings are supplied, submits it for activation before closing with a true result.
 * ShowAndActivate moves onto the UI dispatcher, builds the window and reports whether ShowDialog
 * came back true. Inside the window, input, text-change, key and paste handlers keep each box
 * limited to its allowed characters and length, and move focus between boxes. ConfirmAsync checks
 * that the code is complete, joins the segments with dashes and awaits LicenseService. A
 * generation counter and a per-attempt cancellation source let OnClosed or a newer attempt make a
 * pending result be ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PhotoAny.Models;
using PhotoAny.Views.Components;

namespace PhotoAny.Services
{
    /// <summary>
    /// Entry point that callers use instead of constructing the nested window directly.
    /// </summary>
    internal static class ActivationCodeDialogService
    {
        /// <summary>
        /// Returns true only when the dialog set DialogResult to true: after an Active or Grace
        /// activation, or after a complete code when the settings passed through are null. Closing,
        /// Cancel, Escape or a failed activation all yield false.
        /// </summary>
        internal static bool ShowAndActivate(Window? owner, LicenseSettings settings)
        {
            // When no Application exists, the dispatcher check is skipped and the window is built
            // on the current thread.
            if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
            {
                // Re-enters this method synchronously on the UI thread, so a background caller
                // blocks until the dialog closes and receives the same bool.
                return d.Invoke(() => ShowAndActivate(owner, settings));
            }

            var dialog = new ActivationCodeDialogWindow(settings);
            WindowBoundsService.PrepareDialog(dialog, owner);
            // ShowDialog returns a nullable bool, so both null and false map to false here.
            return dialog.ShowDialog() == true;
        }

        private sealed class ActivationCodeDialogWindow : Window
        {
            /// <summary>
            /// The code layout is 2-4-4-4-4: eighteen characters across five boxes, or 22 with the
            /// joining dashes. This array drives each box's MaxLength, cleaning, the completeness
            /// check and how pasted text is split.
            /// </summary>
            private static readonly int[] SegmentLengths = [2, 4, 4, 4, 4];
            private static int SegmentCount => SegmentLengths.Length;
            /// <summary>
            /// Boxes in display order; a box's position here equals its Tag and its index into
            /// SegmentLengths.
            /// </summary>
            private readonly List<TextBox> _segments = [];
            private readonly TextBlock _errorText;
            private readonly LicenseSettings? _activationSettings;
            private Button? _confirmButton;
            /// <summary>
            /// True while a paste writes every box, so OnSegmentTextChanged neither re-cleans nor
            /// jumps focus box by box.
            /// </summary>
            private bool _isFilling;
            private CancellationTokenSource? _activationCts;
            /// <summary>
            /// Bumped for each activation attempt and on close; a finishing attempt compares its
            /// captured value to tell whether it has been superseded.
            /// </summary>
            private long _activationGeneration;
            /// <summary>
            /// Guards ConfirmAsync against running twice. Enter triggers the default confirm button
            /// again while an await is pending.
            /// </summary>
            private bool _activationInProgress;
            private bool _isClosed;

            /// <summary>
            /// With null activationSettings, no Purchase button is added and a complete code closes
            /// the dialog with true without any activation call.
            /// </summary>
            public ActivationCodeDialogWindow(
                string title,
                string description,
                string cancelText,
                string confirmText,
                LicenseSettings? activationSettings = null)
            {
                _activationSettings = activationSettings;
                Title = title;
                Width = 568;
                SizeToContent = SizeToContent.Height;
                MinHeight = 230;
                ResizeMode = ResizeMode.NoResize;
                WindowStyle = WindowStyle.None;
                // WPF only permits AllowsTransparency with WindowStyle.None, so both are set
                // together. The visible frame, corners and shadow come from the Border built in
                // CreateContent.
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                ShowInTaskbar = false;
                ShowActivated = true;
                FontFamily = PhotoAnyTypography.CreateFontFamily();
                SnapsToDevicePixels = true;
                UseLayoutRounding = true;
                ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
                // errorText is returned through an out parameter because the readonly field can
                // only be assigned in the constructor. CreateContent also fills _segments and
                // _confirmButton as side effects.
                Content = CreateContent(title, description, cancelText, confirmText, out _errorText);

                // Focus is deferred to ApplicationIdle so it is requested after the newly loaded
                // window finishes its pending layout and activation work, rather than during
                // Loaded itself.
                Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    if (_segments.Count > 0)
                    {
                        _segments[0].Focus();
                        Keyboard.Focus(_segments[0]);
                    }
                }, DispatcherPriority.ApplicationIdle);
                // Escape is handled at window level, so it closes the dialog whichever box has
                // focus.
                KeyDown += OnKeyDown;
            }

            /// <summary>
            /// The localized strings are resolved once, in the current language at construction;
            /// they do not change if the language changes while the dialog is open.
            /// </summary>
            public ActivationCodeDialogWindow(LicenseSettings settings)
                : this(
                    LocalizationService.Get("Access.ActivationTitle", LocalizationService.CurrentLanguage),
                    LocalizationService.Get("Access.ActivationDescription", LocalizationService.CurrentLanguage),
                    LocalizationService.Get("Buttons.Cancel", LocalizationService.CurrentLanguage),
                    LocalizationService.Get("Access.Activate", LocalizationService.CurrentLanguage),
                    settings)
            {
            }

            /// <summary>
            /// Builds a title bar row above a content grid whose four rows hold the description,
            /// the code boxes, the status or error line and the buttons. Colours use resource
            /// references, so they follow the theme resources instead of being copied once.
            /// </summary>
            private Border CreateContent(
                string title,
                string description,
                string cancelText,
                string confirmText,
                out TextBlock errorText)
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(24)
                };
                border.SetResourceReference(Border.BackgroundProperty, "CardElevatedBg");
                border.SetResourceReference(Border.BorderBrushProperty, "BorderStrong");
                border.SetResourceReference(UIElement.EffectProperty, "DialogShadow");

                var outerGrid = new Grid();
                outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                outerGrid.Children.Add(new DialogTitleBar { Title = title });

                var contentGrid = new Grid
                {
                    Margin = new Thickness(24, 18, 24, 20)
                };
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var descriptionText = new TextBlock
                {
                    Text = description,
                    FontSize = 13,
                    LineHeight = 20,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0)
                };
                descriptionText.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
                contentGrid.Children.Add(descriptionText);

                var codePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 18, 0, 0)
                };
                Grid.SetRow(codePanel, 1);

                // One dash is inserted between neighbouring boxes, giving four dashes for five
                // boxes.
                for (var i = 0; i < SegmentCount; i++)
                {
                    var segment = CreateSegmentTextBox(i);
                    _segments.Add(segment);
                    codePanel.Children.Add(segment);

                    if (i < SegmentCount - 1)
                    {
                        var dash = new TextBlock
                        {
                            Text = "-",
                            FontSize = 14,
                            FontWeight = FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(7, 0, 7, 0)
                        };
                        dash.SetResourceReference(TextBlock.ForegroundProperty, "TextWeak");
                        codePanel.Children.Add(dash);
                    }
                }

                contentGrid.Children.Add(codePanel);

                // This line starts collapsed and shows either validation errors, in the Danger
                // colour, or the activation progress message.
                errorText = new TextBlock
                {
                    Text = string.Empty,
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    Visibility = Visibility.Collapsed,
                    TextWrapping = TextWrapping.Wrap
                };
                errorText.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                Grid.SetRow(errorText, 2);
                contentGrid.Children.Add(errorText);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                Grid.SetRow(buttonPanel, 3);

                var cancelButton = CreateButton(cancelText, isPrimary: false);
                // IsCancel lets the Escape key press this button as well as the window-level
                // handler.
                cancelButton.IsCancel = true;
                cancelButton.Click += (_, _) =>
                {
                    DialogResult = false;
                    Close();
                };

                var confirmButton = CreateButton(confirmText, isPrimary: true);
                _confirmButton = confirmButton;
                confirmButton.IsDefault = true;
                // IsDefault makes Enter invoke this handler, which is why ConfirmAsync checks
                // _activationInProgress first.
                confirmButton.Click += async (_, _) => await ConfirmAsync();

                buttonPanel.Children.Add(cancelButton);

                // Purchase appears only with settings, because opening the product page needs
                // them. It sits between Cancel and Confirm.
                if (_activationSettings is not null)
                {
                    var purchaseButton = CreateButton(LocalizationService.Get("Access.Purchase", LocalizationService.CurrentLanguage), isPrimary: false);
                    purchaseButton.Click += (_, _) =>
                    {
                        TelemetryService.Track("purchase_clicked", "source", "activation_dialog");
                        UpdateCheckService.OpenProductPage(_activationSettings!);
                    };
                    buttonPanel.Children.Add(purchaseButton);
                }

                buttonPanel.Children.Add(confirmButton);
                contentGrid.Children.Add(buttonPanel);

                Grid.SetRow(contentGrid, 1);
                outerGrid.Children.Add(contentGrid);

                border.Child = outerGrid;
                return border;
            }

            /// <summary>
            /// The first box is narrower (48) because it holds two characters. MaxLength caps typed
            /// input and CharacterCasing upper-cases it as typed. Tag carries the index that every
            /// handler reads back.
            /// </summary>
            private TextBox CreateSegmentTextBox(int index)
            {
                var textBox = new TextBox
                {
                    Width = index == 0 ? 48 : 62,
                    Height = 42,
                    MaxLength = SegmentLengths[index],
                    Tag = index,
                    TextAlignment = TextAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    CharacterCasing = CharacterCasing.Upper,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 0, 6, 0)
                };
                textBox.SetResourceReference(Control.ForegroundProperty, "TextMain");
                textBox.SetResourceReference(Control.BackgroundProperty, "CardBg");
                textBox.SetResourceReference(Control.BorderBrushProperty, "BorderSoft");
                textBox.PreviewTextInput += OnSegmentPreviewTextInput;
                textBox.TextChanged += OnSegmentTextChanged;
                textBox.PreviewKeyDown += OnSegmentPreviewKeyDown;
                // Pasting is intercepted so a full code copied from elsewhere is spread across all
                // boxes instead of being cut off by one box's MaxLength.
                DataObject.AddPastingHandler(textBox, OnSegmentPaste);
                return textBox;
            }

            private Button CreateButton(string text, bool isPrimary)
            {
                return new Button
                {
                    Content = text,
                    MinWidth = 86,
                    Height = 34,
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(16, 0, 16, 0),
                    BorderThickness = new Thickness(1),
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    Cursor = Cursors.Hand,
                    Style = FindButtonStyle(isPrimary ? "PhotoAny.Button.Primary" : "PhotoAny.Button.Secondary")
                };
            }

            /// <summary>
            /// Yields null when there is no Application or no matching resource, and the button
            /// then keeps its default style.
            /// </summary>
            private static Style? FindButtonStyle(string key)
            {
                return Application.Current?.TryFindResource(key) as Style;
            }

            /// <summary>
            /// Rejects a typed character the box does not accept. For example, a digit typed into
            /// the first box is dropped because that box takes letters only. A sender without an
            /// int Tag has all input blocked.
            /// </summary>
            private void OnSegmentPreviewTextInput(object sender, TextCompositionEventArgs e)
            {
                if (sender is not TextBox { Tag: int index })
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = string.IsNullOrEmpty(e.Text) ||
                    e.Text.Any(character => !IsAcceptedCharacterForSegment(character, index));
            }

            /// <summary>
            /// Catches text that reached a box without passing the preview filter and normalises
            /// it. For example, "A1" in the first box becomes "A" with the caret kept within the
            /// new length.
            /// </summary>
            private void OnSegmentTextChanged(object sender, TextChangedEventArgs e)
            {
                if (_isFilling || sender is not TextBox textBox)
                {
                    return;
                }

                // The direct cast relies on every box created by CreateSegmentTextBox carrying an
                // int Tag.
                var cleaned = CleanSegment(textBox.Text, (int)textBox.Tag);
                if (!string.Equals(cleaned, textBox.Text, StringComparison.Ordinal))
                {
                    var caretIndex = Math.Min(cleaned.Length, textBox.CaretIndex);
                    textBox.Text = cleaned;
                    textBox.CaretIndex = caretIndex;
                    // Assigning Text raises TextChanged again. That nested call sees clean text
                    // and performs the error hiding and auto-advance, so this pass stops here.
                    return;
                }

                // Any real edit hides a previous error or status message.
                _errorText.Visibility = Visibility.Collapsed;

                // A full box moves focus to the next one and selects its text, so typing continues
                // there and overwrites. For example, the fourth character in box 2 jumps to box 3.
                // The last box never advances.
                if (textBox.Tag is int index && cleaned.Length >= SegmentLengths[index] && index < _segments.Count - 1)
                {
                    _segments[index + 1].Focus();
                    _segments[index + 1].SelectAll();
                }
            }

            /// <summary>
            /// Lets the caret cross box boundaries. Backspace in an empty box moves to the end of
            /// the previous box without deleting anything there. Right at the end of a box and Left
            /// at its start move to the neighbouring box.
            /// </summary>
            private void OnSegmentPreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (sender is not TextBox { Tag: int index } textBox)
                {
                    return;
                }

                if (e.Key == Key.Back && string.IsNullOrEmpty(textBox.Text) && index > 0)
                {
                    _segments[index - 1].Focus();
                    _segments[index - 1].CaretIndex = _segments[index - 1].Text.Length;
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Right && textBox.CaretIndex >= textBox.Text.Length && index < _segments.Count - 1)
                {
                    _segments[index + 1].Focus();
                    _segments[index + 1].CaretIndex = 0;
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Left && textBox.CaretIndex <= 0 && index > 0)
                {
                    _segments[index - 1].Focus();
                    _segments[index - 1].CaretIndex = _segments[index - 1].Text.Length;
                    e.Handled = true;
                }
            }

            private void OnSegmentPaste(object sender, DataObjectPastingEventArgs e)
            {
                // Non-text or whitespace-only data is not cancelled, so the normal paste runs and
                // OnSegmentTextChanged then cleans the result.
                if (!e.DataObject.GetDataPresent(DataFormats.Text))
                {
                    return;
                }

                if (e.DataObject.GetData(DataFormats.Text) is not string text ||
                    string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                FillFromRawCode(text);
                // Cancelling the command stops the default insertion into the focused box, since
                // FillFromRawCode has already written every box.
                e.CancelCommand();
            }

            /// <summary>
            /// Keeps only letters and digits, so dashes and spaces vanish. It upper-cases the rest
            /// and slices it at fixed offsets 0, 2, 6, 10 and 14. "ab-1234-5678-9abc-def0" becomes
            /// AB, 1234, 5678, 9ABC and DEF0. Slices are not realigned after cleaning: "A1B2C3"
            /// gives "A1", which is cleaned to "A", then "B2C3". Characters past the eighteenth are
            /// ignored, and boxes past the end of the source are cleared.
            /// </summary>
            private void FillFromRawCode(string raw)
            {
                var source = new string(raw
                    .Where(char.IsLetterOrDigit)
                    .Select(char.ToUpperInvariant)
                    .ToArray());

                if (string.IsNullOrWhiteSpace(source))
                {
                    return;
                }

                // The finally block resets the flag even if an assignment throws, so later typing
                // is still cleaned and auto-advanced.
                _isFilling = true;
                try
                {
                    var readIndex = 0;
                    for (var i = 0; i < _segments.Count; i++)
                    {
                        var length = SegmentLengths[i];
                        var segment = readIndex >= source.Length
                            ? string.Empty
                            : source.Substring(readIndex, Math.Min(length, source.Length - readIndex));
                        _segments[i].Text = CleanSegment(segment, i);
                        readIndex += length;
                    }
                }
                finally
                {
                    _isFilling = false;
                }

                // Focus goes to the first box that is not full, or to the last box when all are
                // full, with the caret at its end.
                var focusIndex = 0;
                for (var i = 0; i < _segments.Count; i++)
                {
                    focusIndex = i;
                    if (_segments[i].Text.Length < SegmentLengths[i])
                    {
                        break;
                    }
                }

                _segments[focusIndex].Focus();
                _segments[focusIndex].CaretIndex = _segments[focusIndex].Text.Length;
                _errorText.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// Each attempt owns a new CancellationTokenSource and generation number. Every step
            /// after the await checks that both are still current, so a result arriving after close
            /// or after a newer attempt never touches the window.
            /// </summary>
            private async Task ConfirmAsync()
            {
                if (_activationInProgress || _isClosed)
                {
                    return;
                }

                if (!IsCompleteActivationCode())
                {
                    _errorText.Text = LocalizationService.Get("License.EnterCompleteCode", LocalizationService.CurrentLanguage);
                    _errorText.Visibility = Visibility.Visible;
                    // Focuses the first incomplete box; the fallback to the first box applies only
                    // when none is found.
                    var firstEmptySegment = _segments
                        .Select((segment, index) => new { Segment = segment, Index = index })
                        .FirstOrDefault(item => item.Segment.Text.Length < SegmentLengths[item.Index])?.Segment
                        ?? _segments.FirstOrDefault();
                    firstEmptySegment?.Focus();
                    return;
                }

                if (_activationSettings is not null)
                {
                    TelemetryService.Track("activation_started");

                    _activationInProgress = true;
                    // Cancels and disposes any earlier source before replacing it; under the
                    // in-progress guard this is normally already null.
                    _activationCts?.Cancel();
                    _activationCts?.Dispose();
                    var operationCts = new CancellationTokenSource();
                    _activationCts = operationCts;
                    var generation = Interlocked.Increment(ref _activationGeneration);
                    // SetCurrentValue changes IsEnabled without replacing a style or binding that
                    // may set it.
                    _confirmButton?.SetCurrentValue(IsEnabledProperty, false);
                    // Progress text uses the subdued colour; the failure path switches back to
                    // Danger.
                    _errorText.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
                    _errorText.Text = LocalizationService.Get("License.Activating", LocalizationService.CurrentLanguage);
                    _errorText.Visibility = Visibility.Visible;

                    try
                    {
                        var result = await LicenseService.Instance.ActivateAsync(
                            _activationSettings,
                            BuildActivationCode(),
                            operationCts.Token);
                        // After the await, the window may have closed or a newer attempt may have
                        // started. In that case the result is dropped without touching the UI.
                        if (!IsCurrentActivation(generation, operationCts))
                        {
                            return;
                        }

                        // Both an active and a grace status count as success.
                        if (result.Status is LicenseStatus.Active or LicenseStatus.Grace)
                        {
                            TelemetryService.Track("activation_succeeded");
                            // Setting DialogResult to true is what makes ShowAndActivate return
                            // true.
                            DialogResult = true;
                            Close();
                            return;
                        }

                        _errorText.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                        // Failure keeps the dialog open so the user can correct the code or retry.
                        // The telemetry code comes from NormalizeActivationFailure and the message
                        // text from GetLocalizedActivationFailure.
                        TelemetryService.Track("activation_failed", "error_code", NormalizeActivationFailure(result.Status));
                        _errorText.Text = GetLocalizedActivationFailure(result.Status);
                    }
                    catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
                    {
                    }
                    finally
                    {
                        // Cancellation is swallowed only when this attempt's own source was
                        // cancelled; other exceptions propagate after this cleanup. Cleanup runs
                        // only for the current attempt, because OnClosed has already disposed and
                        // cleared the source otherwise.
                        if (IsCurrentActivation(generation, operationCts))
                        {
                            _activationInProgress = false;
                            _confirmButton?.SetCurrentValue(IsEnabledProperty, true);
                            _activationCts = null;
                            operationCts.Dispose();
                        }
                    }

                    return;
                }

                // Without settings, a complete code is accepted as-is and the dialog closes with
                // true.
                DialogResult = true;
                Close();
            }

            /// <summary>
            /// Re-cleans every box and joins with dashes, for example "AB-1234-5678-9ABC-DEF0".
            /// Empty segments are dropped, but ConfirmAsync calls this only after
            /// IsCompleteActivationCode has passed, so all five are present.
            /// </summary>
            private string BuildActivationCode()
            {
                var values = _segments.Select((segment, index) => CleanSegment(segment.Text, index))
                    .Where(segment => !string.IsNullOrWhiteSpace(segment))
                    .ToArray();

                return string.Join("-", values);
            }

            /// <summary>
            /// True only when every cleaned box has exactly its length from SegmentLengths.
            /// </summary>
            private bool IsCompleteActivationCode()
            {
                return _segments.Select((segment, index) => CleanSegment(segment.Text, index).Length == SegmentLengths[index])
                    .All(isComplete => isComplete);
            }

            /// <summary>
            /// Null becomes empty. Characters are filtered by the box's rule, upper-cased
            /// invariantly and truncated to the box length. For example, "a-b7" for index 0 yields
            /// "AB".
            /// </summary>
            private static string CleanSegment(string? value, int index)
            {
                var characters = (value ?? string.Empty)
                    .Where(character => IsAcceptedCharacterForSegment(character, index))
                    .Select(char.ToUpperInvariant)
                    .Take(SegmentLengths[index])
                    .ToArray();
                return new string(characters);
            }

            private static bool IsAcceptedCharacterForSegment(char character, int index)
            {
                // char.IsLetter also accepts non-ASCII letters, so the first box is not limited to
                // A to Z.
                return index == 0 ? char.IsLetter(character) : char.IsLetterOrDigit(character);
            }

            /// <summary>
            /// Maps a status to a fixed telemetry code. Revoked has no case here and reports as
            /// "rejected", though its user message is distinct.
            /// </summary>
            private static string NormalizeActivationFailure(LicenseStatus status)
            {
                return status switch
                {
                    LicenseStatus.Expired => "expired",
                    LicenseStatus.InvalidDevice => "invalid_device",
                    LicenseStatus.InvalidSignature => "invalid_signature",
                    LicenseStatus.DeviceLimitExceeded => "device_limit",
                    LicenseStatus.ServerUnavailable => "network_unavailable",
                    LicenseStatus.Missing => "missing",
                    _ => "rejected"
                };
            }

            /// <summary>
            /// Picks the localized failure message. Missing is shown as an invalid-code message;
            /// unlisted statuses fall back to the generic rejected text.
            /// </summary>
            private static string GetLocalizedActivationFailure(LicenseStatus status)
            {
                var key = status switch
                {
                    LicenseStatus.Missing => "License.ActivateInvalidCode",
                    LicenseStatus.Expired => "License.ActivateExpired",
                    LicenseStatus.Revoked => "License.ActivateRevoked",
                    LicenseStatus.InvalidDevice => "License.ActivateInvalidDevice",
                    LicenseStatus.InvalidSignature => "License.ActivateInvalidSignature",
                    LicenseStatus.DeviceLimitExceeded => "License.ActivateDeviceLimit",
                    LicenseStatus.ServerUnavailable => "License.ActivateServerUnavailable",
                    _ => "License.ActivateRejected"
                };
                return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
            }

            /// <summary>
            /// Marks the window closed and bumps the generation, so a pending activation fails
            /// IsCurrentActivation when it resumes. The cancelled source's attempt then ends in the
            /// filtered catch.
            /// </summary>
            protected override void OnClosed(EventArgs e)
            {
                _isClosed = true;
                Interlocked.Increment(ref _activationGeneration);
                _activationCts?.Cancel();
                _activationCts?.Dispose();
                _activationCts = null;
                base.OnClosed(e);
            }

            /// <summary>
            /// An attempt may touch the window only while it is open and loaded, the dispatcher is
            /// not shutting down, and both its generation and source are the latest ones.
            /// </summary>
            private bool IsCurrentActivation(long generation, CancellationTokenSource operationCts)
            {
                return !_isClosed &&
                       IsLoaded &&
                       !Dispatcher.HasShutdownStarted &&
                       generation == _activationGeneration &&
                       ReferenceEquals(_activationCts, operationCts);
            }

            private void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Handled so the key does not travel further once the dialog is closing with a
                // false result.
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    e.Handled = true;
                    Close();
                }
            }
        }
    }
}
