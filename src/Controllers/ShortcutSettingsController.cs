/*
 * Lets the user rebind the app's shortcuts by capturing keys, extra mouse buttons or wheel turns
 * while a target action is pending. A Start method records the target and shows the capture panel.
 * The preview input handlers then collect normalized tokens until a key that is not a hold key, an
 * extra mouse button or a wheel turn completes the combination. ApplyShortcut checks the result
 * with KeyBindingConflictService, writes it into the settings obtained through the delegates, and
 * then saves, refreshes the buttons and restarts the global input hook. Every handler does nothing
 * while no target is pending, so input passes through normally outside capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Controllers
{
    /// <summary>
    /// Holds no settings of its own: every read and write goes through the delegates, so the owner
    /// decides where the live InputSettings instance lives.
    /// </summary>
    internal sealed class ShortcutSettingsController
    {
        /// <summary>
        /// Callbacks supplied by the owner. _showShortcutPage runs each time a capture starts, and
        /// _restartGlobalInputHook runs after settings are saved or reset.
        /// </summary>
        private readonly Func<InputSettings> _getSettings;
        private readonly Action<InputSettings> _setSettings;
        private readonly Func<AppLanguage> _getLanguage;
        private readonly Action _showShortcutPage;
        private readonly Action _restartGlobalInputHook;

        /// <summary>
        /// Bind buttons whose displayed text SetShortcutButtonText rewrites from the current
        /// settings. The capture panel and its text are shown during capture and also reused for
        /// validation messages.
        /// </summary>
        private readonly Button _createBindButton;
        private readonly Button _copyBindButton;
        private readonly Button _lockBindButton;
        private readonly Button _hideWorkspaceBindButton;
        private readonly Button _screenshotBindButton;
        private readonly Button _webImageImportBindButton;
        private readonly Button _previousWorkspaceBindButton;
        private readonly Button _nextWorkspaceBindButton;
        private readonly Button _toggleShortcutDockBindButton;
        private readonly Button _opacityIncreaseBindButton;
        private readonly Button _opacityDecreaseBindButton;
        private readonly TextBlock _shortcutStatusText;
        private readonly Border _bindingCapturePanel;
        private readonly TextBlock _bindingCaptureText;

        /// <summary>
        /// None means no capture is in progress; all input handlers, ApplyShortcut and
        /// UpdateCapturePrompt return early in that state.
        /// </summary>
        private BindingTarget _pendingBindingTarget = BindingTarget.None;
        /// <summary>
        /// Tokens in the order they were captured, normalized and without case-insensitive
        /// duplicates; they are joined with '+' to form the shortcut.
        /// </summary>
        private readonly List<string> _capturedTokens = new List<string>();

        /// <summary>
        /// Only stores the references; no control is touched until RefreshSettingsPanel or a Start
        /// method runs.
        /// </summary>
        public ShortcutSettingsController(
            Func<InputSettings> getSettings,
            Action<InputSettings> setSettings,
            Func<AppLanguage> getLanguage,
            Action showShortcutPage,
            Action restartGlobalInputHook,
            Button createBindButton,
            Button copyBindButton,
            Button lockBindButton,
            Button hideWorkspaceBindButton,
            Button screenshotBindButton,
            Button webImageImportBindButton,
            Button previousWorkspaceBindButton,
            Button nextWorkspaceBindButton,
            Button toggleShortcutDockBindButton,
            Button opacityIncreaseBindButton,
            Button opacityDecreaseBindButton,
            TextBlock shortcutStatusText,
            Border bindingCapturePanel,
            TextBlock bindingCaptureText)
        {
            _getSettings = getSettings;
            _setSettings = setSettings;
            _getLanguage = getLanguage;
            _showShortcutPage = showShortcutPage;
            _restartGlobalInputHook = restartGlobalInputHook;
            _createBindButton = createBindButton;
            _copyBindButton = copyBindButton;
            _lockBindButton = lockBindButton;
            _hideWorkspaceBindButton = hideWorkspaceBindButton;
            _screenshotBindButton = screenshotBindButton;
            _webImageImportBindButton = webImageImportBindButton;
            _previousWorkspaceBindButton = previousWorkspaceBindButton;
            _nextWorkspaceBindButton = nextWorkspaceBindButton;
            _toggleShortcutDockBindButton = toggleShortcutDockBindButton;
            _opacityIncreaseBindButton = opacityIncreaseBindButton;
            _opacityDecreaseBindButton = opacityDecreaseBindButton;
            _shortcutStatusText = shortcutStatusText;
            _bindingCapturePanel = bindingCapturePanel;
            _bindingCaptureText = bindingCaptureText;
        }

        /// <summary>
        /// Each value other than None maps to one InputSettings property in ApplyShortcut and
        /// GetCurrentShortcut, to a label in GetBindingTargetName and to an action key in
        /// GetBindingTargetActionKey, so a new target must be added to all four switches.
        /// </summary>
        private enum BindingTarget
        {
            None,
            Create,
            WebImageImport,
            Lock,
            HideWorkspace,
            Screenshot,
            PreviousWorkspace,
            NextWorkspace,
            ToggleShortcutDock,
            OpacityIncrease,
            OpacityDecrease
        }

        /// <summary>
        /// Each read calls the owner's getter again, so callers that need a consistent object
        /// across several steps copy it to a local first.
        /// </summary>
        private InputSettings Settings
        {
            get => _getSettings();
            set => _setSettings(value);
        }

        /// <summary>
        /// The language is read on every lookup, so text built later reflects a language change
        /// without recreating the controller.
        /// </summary>
        private string L(string key) => LocalizationService.Get(key, _getLanguage());

        private string FormatShortcutDisplayName(string? shortcut)
        {
            return InputSettings.FormatShortcutDisplayName(shortcut, L);
        }

        /// <summary>
        /// Reads the settings once and writes each bound shortcut's display name onto its button.
        /// </summary>
        public void RefreshSettingsPanel()
        {
            var settings = Settings;
            SetShortcutButtonText(_createBindButton, FormatShortcutDisplayName(settings.CreateReferenceShortcut));
            SetShortcutButtonText(_copyBindButton, FormatShortcutDisplayName(settings.CopyReferenceImageKey));
            SetShortcutButtonText(_lockBindButton, FormatShortcutDisplayName(settings.ToggleTraceAssistShortcut));
            SetShortcutButtonText(_hideWorkspaceBindButton, FormatShortcutDisplayName(settings.ToggleWorkspaceHiddenShortcut));
            SetShortcutButtonText(_screenshotBindButton, FormatShortcutDisplayName(settings.CaptureScreenshotShortcut));
            SetShortcutButtonText(_webImageImportBindButton, FormatShortcutDisplayName(settings.WebImageImportShortcut));
            SetShortcutButtonText(_previousWorkspaceBindButton, FormatShortcutDisplayName(settings.PreviousWorkspaceShortcut));
            SetShortcutButtonText(_nextWorkspaceBindButton, FormatShortcutDisplayName(settings.NextWorkspaceShortcut));
            SetShortcutButtonText(_toggleShortcutDockBindButton, FormatShortcutDisplayName(settings.ToggleShortcutDockShortcut));
            SetShortcutButtonText(_opacityIncreaseBindButton, FormatShortcutDisplayName(settings.OpacityIncreaseShortcut));
            SetShortcutButtonText(_opacityDecreaseBindButton, FormatShortcutDisplayName(settings.OpacityDecreaseShortcut));
            RefreshWorkspaceShortcutSummary();
        }

        /// <summary>
        /// Supports two layouts: a TextBlock as the button's content, or a sibling TextBlock in the
        /// parent Panel named after the button plus "Text". For example, a button named
        /// "CreateBindButton" updates "CreateBindButtonText". If neither is found, nothing changes.
        /// </summary>
        private static void SetShortcutButtonText(Button button, string text)
        {
            if (button.Content is TextBlock textBlock)
            {
                textBlock.Text = text;
                // Both paths set the NoLocalizeTag marker along with the text.
                textBlock.Tag = LocalizationService.NoLocalizeTag;
                return;
            }

            if (button.Parent is Panel parent)
            {
                var targetName = button.Name + "Text";
                foreach (var child in parent.Children.OfType<TextBlock>())
                {
                    if (string.Equals(child.Name, targetName, StringComparison.Ordinal))
                    {
                        child.Text = text;
                        child.Tag = LocalizationService.NoLocalizeTag;
                        return;
                    }
                }
            }
        }

        public void RefreshWorkspaceShortcutSummary()
        {
        }

        /// <summary>
        /// Each Start method passes its target and the same localization key that
        /// GetBindingTargetName uses for that target, so the capture prompt and later messages show
        /// the same label.
        /// </summary>
        public void StartCreateBinding()
        {
            StartBinding(BindingTarget.Create, L("Shortcuts.CreateReference"));
        }

        public void StartCopyBinding()
        {
        }

        public void StartTraceModeBinding()
        {
            StartBinding(BindingTarget.Lock, L("Shortcuts.TraceMode"));
        }

        public void StartToggleWorkspaceBinding()
        {
            StartBinding(BindingTarget.HideWorkspace, L("Shortcuts.ToggleWorkspace"));
        }

        public void StartScreenshotBinding()
        {
            StartBinding(BindingTarget.Screenshot, L("Shortcuts.Screenshot"));
        }

        public void StartWebImageImportBinding()
        {
            StartBinding(BindingTarget.WebImageImport, L("Workspace.WebImageImport"));
        }

        public void StartPreviousWorkspaceBinding()
        {
            StartBinding(BindingTarget.PreviousWorkspace, L("Shortcuts.PreviousWorkspace"));
        }

        public void StartNextWorkspaceBinding()
        {
            StartBinding(BindingTarget.NextWorkspace, L("Shortcuts.NextWorkspace"));
        }

        public void StartToggleShortcutDockBinding()
        {
            StartBinding(BindingTarget.ToggleShortcutDock, L("Shortcuts.ToggleShortcutDock"));
        }

        public void StartOpacityIncreaseBinding()
        {
            StartBinding(BindingTarget.OpacityIncrease, L("Shortcuts.OpacityIncrease"));
        }

        public void StartOpacityDecreaseBinding()
        {
            StartBinding(BindingTarget.OpacityDecrease, L("Shortcuts.OpacityDecrease"));
        }

        /// <summary>
        /// Escape is reserved for cancelling, so it can never be captured as a shortcut key.
        /// </summary>
        public void HandlePreviewKeyDown(KeyEventArgs e)
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            if (e.Key == Key.Escape)
            {
                CancelPendingBinding();
                e.Handled = true;
                return;
            }

            // WPF reports keys pressed with Alt as Key.System and puts the real key in SystemKey;
            // taking SystemKey keeps Alt combinations capturable.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Keys consumed by dead-key or IME composition are ignored and left unhandled, leaving
            // the capture open.
            if (key == Key.None || key == Key.DeadCharProcessed || key == Key.ImeProcessed)
                return;

            var bindingName = ConvertKeyToBindingName(key);
            if (string.IsNullOrWhiteSpace(bindingName))
                return;

            // Held modifiers repeat KeyDown, but AddCapturedToken drops case-insensitive
            // duplicates, so holding Ctrl still yields a single token.
            AddCapturedToken(bindingName);

            // A hold key only extends the combination and refreshes the prompt. For example, if
            // normalization keeps the names, LeftCtrl then A gives tokens ["LeftCtrl", "A"], and A
            // completes the shortcut "LeftCtrl+A".
            if (IsCombinationHoldKey(bindingName))
            {
                UpdateCapturePrompt();
                e.Handled = true;
                return;
            }

            // Any other key finishes the capture immediately with every token gathered so far.
            ApplyShortcut(BuildCapturedShortcut());
            e.Handled = true;
        }

        /// <summary>
        /// The extra side buttons complete a shortcut, and any other button cancels the capture.
        /// The event is marked handled in every case, so the click does not reach the control
        /// underneath.
        /// </summary>
        public void HandlePreviewMouseDown(MouseButtonEventArgs e)
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            if (e.ChangedButton == MouseButton.XButton1)
            {
                AddCapturedToken("Mouse4");
                ApplyShortcut(BuildCapturedShortcut());
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.XButton2)
            {
                AddCapturedToken("Mouse5");
                ApplyShortcut(BuildCapturedShortcut());
                e.Handled = true;
                return;
            }

            CancelPendingBinding();
            e.Handled = true;
        }

        public void HandlePreviewMouseWheel(MouseWheelEventArgs e)
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            // A zero delta counts as WheelUp. The wheel token is appended to any held modifiers,
            // so Ctrl plus wheel down becomes a two-token shortcut.
            AddCapturedToken(e.Delta >= 0 ? "WheelUp" : "WheelDown");
            ApplyShortcut(BuildCapturedShortcut());
            e.Handled = true;
        }

        /// <summary>
        /// Returns early when idle. Otherwise it clears the target and tokens and hides the panel,
        /// leaving the saved settings untouched.
        /// </summary>
        public void CancelPendingBinding()
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            _pendingBindingTarget = BindingTarget.None;
            _capturedTokens.Clear();
            _bindingCapturePanel.Visibility = Visibility.Collapsed;
        }

        public void ResetToDefaults(Window owner)
        {
            // Any capture in progress is dropped before the dialog, even if the user then declines
            // the reset.
            CancelPendingBinding();

            if (!AppDialogService.ShowConfirm(
                    owner,
                    LocalizationService.Get("Shortcuts.ResetConfirmTitle", _getLanguage()),
                    LocalizationService.Get("Shortcuts.ResetConfirmMessage", _getLanguage()),
                    LocalizationService.Get("Shortcuts.ResetConfirmButton", _getLanguage()),
                    LocalizationService.Get("Buttons.Cancel", _getLanguage()),
                    false))
            {
                return;
            }

            // The defaults are assigned through the setter, saved, shown on the buttons, and then
            // the global hook is restarted so it uses the new bindings.
            Settings = InputSettings.CreateDefault();
            InputSettingsService.Save(Settings);
            RefreshSettingsPanel();
            _restartGlobalInputHook();
        }

        /// <summary>
        /// Starting a new capture replaces any pending one and discards its tokens.
        /// </summary>
        private void StartBinding(BindingTarget target, string displayName)
        {
            _pendingBindingTarget = target;
            _capturedTokens.Clear();

            // The shortcut page is shown before the panel is made visible, so the prompt appears
            // on that page even when the capture starts elsewhere.
            _showShortcutPage();

            _bindingCapturePanel.Visibility = Visibility.Visible;
            _bindingCaptureText.Text = string.Format(L("Shortcuts.CaptureEditingFormat"), displayName);
        }

        /// <summary>
        /// Tokens that normalize to blank are skipped. A token matching an existing one ignoring
        /// case is not added again, so the order of first presses is kept.
        /// </summary>
        private void AddCapturedToken(string token)
        {
            var normalized = InputSettings.NormalizeBindingName(token, string.Empty);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (_capturedTokens.Any(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _capturedTokens.Add(normalized);
        }

        /// <summary>
        /// For example, tokens ["LeftShift", "Mouse4"] are joined to "LeftShift+Mouse4" and passed
        /// to NormalizeShortcut with an empty second argument.
        /// </summary>
        private string BuildCapturedShortcut()
        {
            return InputSettings.NormalizeShortcut(string.Join('+', _capturedTokens), string.Empty);
        }

        /// <summary>
        /// Rebuilds the prompt from the pending target's label so it shows the editing message
        /// again after a modifier press.
        /// </summary>
        private void UpdateCapturePrompt()
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            _bindingCaptureText.Text = string.Format(
                L("Shortcuts.CaptureEditingFormat"),
                GetBindingTargetName(_pendingBindingTarget));
        }

        /// <summary>
        /// The checks run in order: a preview check for this action, then writing the property,
        /// then a check of the whole set, and only then save and hook restart.
        /// </summary>
        private void ApplyShortcut(string shortcut)
        {
            if (_pendingBindingTarget == BindingTarget.None)
                return;

            var settings = Settings;
            // The target's current shortcut is passed as the second argument here, where
            // BuildCapturedShortcut passed an empty string.
            shortcut = InputSettings.NormalizeShortcut(shortcut, GetCurrentShortcut(_pendingBindingTarget));
            // The snapshot is taken before the switch writes into settings, so it still holds the
            // pre-edit values if the full validation later rejects the set.
            var previousSettings = CloneSettings(settings);
            var actionKey = GetBindingTargetActionKey(_pendingBindingTarget);
            var validation = KeyBindingConflictService.ValidateActionBindingPreview(settings, actionKey, shortcut, _getLanguage());
            // A rejected preview shows the message in the capture panel and clears the tokens, but
            // keeps the target pending, so the user can try another combination right away.
            if (!validation.IsAllowed)
            {
                _bindingCaptureText.Text = validation.Message;
                _capturedTokens.Clear();
                return;
            }

            // Each case writes only the property that GetCurrentShortcut reads for the same
            // target; None matches no case and was already excluded above.
            switch (_pendingBindingTarget)
            {
                case BindingTarget.Create:
                    settings.CreateReferenceShortcut = shortcut;
                    break;
                case BindingTarget.Lock:
                    settings.ToggleTraceAssistShortcut = shortcut;
                    break;
                case BindingTarget.HideWorkspace:
                    settings.ToggleWorkspaceHiddenShortcut = shortcut;
                    break;
                case BindingTarget.Screenshot:
                    settings.CaptureScreenshotShortcut = shortcut;
                    break;
                case BindingTarget.WebImageImport:
                    settings.WebImageImportShortcut = shortcut;
                    break;
                case BindingTarget.PreviousWorkspace:
                    settings.PreviousWorkspaceShortcut = shortcut;
                    break;
                case BindingTarget.NextWorkspace:
                    settings.NextWorkspaceShortcut = shortcut;
                    break;
                case BindingTarget.ToggleShortcutDock:
                    settings.ToggleShortcutDockShortcut = shortcut;
                    break;
                case BindingTarget.OpacityIncrease:
                    settings.OpacityIncreaseShortcut = shortcut;
                    break;
                case BindingTarget.OpacityDecrease:
                    settings.OpacityDecreaseShortcut = shortcut;
                    break;
            }

            // The target and its label are saved before the pending state is cleared, because the
            // status message below still needs them.
            var capturedTarget = _pendingBindingTarget;
            var capturedTargetName = GetBindingTargetName(capturedTarget);
            _pendingBindingTarget = BindingTarget.None;
            _capturedTokens.Clear();
            _bindingCapturePanel.Visibility = Visibility.Collapsed;

            // This second check covers all bindings together and runs after the capture state has
            // been cleared.
            var bindingValidation = KeyBindingConflictService.ValidateActionBindings(settings, _getLanguage());
            if (!bindingValidation.IsAllowed)
            {
                // On rejection the snapshot is restored and the message is shown in the panel
                // again. The pending target is already None, so further input is ignored until a
                // Start method runs.
                Settings = previousSettings;
                _bindingCapturePanel.Visibility = Visibility.Visible;
                _bindingCaptureText.Text = bindingValidation.Message;
                RefreshSettingsPanel();
                return;
            }

            // Saved before being assigned back and before the hook restarts, so the hook starts
            // with the bindings already written to storage.
            InputSettingsService.Save(settings);
            Settings = settings;
            RefreshSettingsPanel();
            _restartGlobalInputHook();

            _shortcutStatusText.Text = string.Format(
                L("Shortcuts.BindingUpdatedFormat"),
                capturedTargetName,
                GetCurrentShortcutDisplayName(capturedTarget));
            _shortcutStatusText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads from Settings at call time, so right after ApplyShortcut it shows the newly saved
        /// value.
        /// </summary>
        private string GetCurrentShortcutDisplayName(BindingTarget target)
        {
            return FormatShortcutDisplayName(GetCurrentShortcut(target));
        }

        /// <summary>
        /// Returns an empty string for None. ApplyShortcut passes this value to NormalizeShortcut
        /// for the pending target.
        /// </summary>
        private string GetCurrentShortcut(BindingTarget target)
        {
            var settings = Settings;
            return target switch
            {
                BindingTarget.Create => settings.CreateReferenceShortcut,
                BindingTarget.WebImageImport => settings.WebImageImportShortcut,
                BindingTarget.Lock => settings.ToggleTraceAssistShortcut,
                BindingTarget.HideWorkspace => settings.ToggleWorkspaceHiddenShortcut,
                BindingTarget.Screenshot => settings.CaptureScreenshotShortcut,
                BindingTarget.PreviousWorkspace => settings.PreviousWorkspaceShortcut,
                BindingTarget.NextWorkspace => settings.NextWorkspaceShortcut,
                BindingTarget.ToggleShortcutDock => settings.ToggleShortcutDockShortcut,
                BindingTarget.OpacityIncrease => settings.OpacityIncreaseShortcut,
                BindingTarget.OpacityDecrease => settings.OpacityDecreaseShortcut,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Copies each listed property into a new instance. Any InputSettings property not listed
        /// keeps its initializer value in the copy, so it would not survive a rollback in
        /// ApplyShortcut.
        /// </summary>
        private static InputSettings CloneSettings(InputSettings settings)
        {
            return new InputSettings
            {
                PrefixKey = settings.PrefixKey,
                CreateFromClipboardKey = settings.CreateFromClipboardKey,
                CopyReferenceImageKey = settings.CopyReferenceImageKey,
                ToggleGlobalLockKey = settings.ToggleGlobalLockKey,
                ToggleWorkspaceHiddenKey = settings.ToggleWorkspaceHiddenKey,
                CaptureScreenshotKey = settings.CaptureScreenshotKey,
                SwitchToPreviousWorkspaceKey = settings.SwitchToPreviousWorkspaceKey,
                SwitchToNextWorkspaceKey = settings.SwitchToNextWorkspaceKey,
                CreateReferenceShortcut = settings.CreateReferenceShortcut,
                CaptureScreenshotShortcut = settings.CaptureScreenshotShortcut,
                WebImageImportShortcut = settings.WebImageImportShortcut,
                ToggleTraceAssistShortcut = settings.ToggleTraceAssistShortcut,
                ToggleWorkspaceHiddenShortcut = settings.ToggleWorkspaceHiddenShortcut,
                PreviousWorkspaceShortcut = settings.PreviousWorkspaceShortcut,
                NextWorkspaceShortcut = settings.NextWorkspaceShortcut,
                ToggleShortcutDockShortcut = settings.ToggleShortcutDockShortcut,
                OpacityIncreaseShortcut = settings.OpacityIncreaseShortcut,
                OpacityDecreaseShortcut = settings.OpacityDecreaseShortcut,
                OpacityStep = settings.OpacityStep,
                SuppressPrefixKeyInput = settings.SuppressPrefixKeyInput
            };
        }

        /// <summary>
        /// Falls back to the unknown-target label for None, so formatting the prompt never receives
        /// a missing value.
        /// </summary>
        private string GetBindingTargetName(BindingTarget target)
        {
            return target switch
            {
                BindingTarget.Create => L("Shortcuts.CreateReference"),
                BindingTarget.WebImageImport => L("Workspace.WebImageImport"),
                BindingTarget.Lock => L("Shortcuts.TraceMode"),
                BindingTarget.HideWorkspace => L("Shortcuts.ToggleWorkspace"),
                BindingTarget.Screenshot => L("Shortcuts.Screenshot"),
                BindingTarget.PreviousWorkspace => L("Shortcuts.PreviousWorkspace"),
                BindingTarget.NextWorkspace => L("Shortcuts.NextWorkspace"),
                BindingTarget.ToggleShortcutDock => L("Shortcuts.ToggleShortcutDock"),
                BindingTarget.OpacityIncrease => L("Shortcuts.OpacityIncrease"),
                BindingTarget.OpacityDecrease => L("Shortcuts.OpacityDecrease"),
                _ => L("Shortcuts.UnknownTarget")
            };
        }

        /// <summary>
        /// The strings repeat the enum names and are the action identifiers passed to
        /// KeyBindingConflictService. None gives an empty string.
        /// </summary>
        private static string GetBindingTargetActionKey(BindingTarget target)
        {
            return target switch
            {
                BindingTarget.Create => "Create",
                BindingTarget.WebImageImport => "WebImageImport",
                BindingTarget.Lock => "Lock",
                BindingTarget.HideWorkspace => "HideWorkspace",
                BindingTarget.Screenshot => "Screenshot",
                BindingTarget.PreviousWorkspace => "PreviousWorkspace",
                BindingTarget.NextWorkspace => "NextWorkspace",
                BindingTarget.ToggleShortcutDock => "ToggleShortcutDock",
                BindingTarget.OpacityIncrease => "OpacityIncrease",
                BindingTarget.OpacityDecrease => "OpacityDecrease",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Returns "LeftAlt" for Key.System and "None" for ImeProcessed. Any other key goes through
        /// NormalizeBindingName with "None" as its second argument.
        /// </summary>
        private static string ConvertKeyToBindingName(Key key)
        {
            if (key == Key.System)
            {
                return Key.LeftAlt.ToString();
            }

            if (key == Key.ImeProcessed)
            {
                return Key.None.ToString();
            }

            return InputSettings.NormalizeBindingName(key.ToString(), Key.None.ToString());
        }

        /// <summary>
        /// Nine names, compared ignoring case, are treated as hold keys that extend a combination
        /// instead of completing it. CapsLock is included alongside the Ctrl, Alt, Shift and
        /// Windows keys.
        /// </summary>
        private static bool IsCombinationHoldKey(string bindingName)
        {
            return string.Equals(bindingName, "CapsLock", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "LeftCtrl", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "RightCtrl", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "LeftAlt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "RightAlt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "LeftShift", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "RightShift", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "LWin", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "RWin", StringComparison.OrdinalIgnoreCase);
        }
    }
}
