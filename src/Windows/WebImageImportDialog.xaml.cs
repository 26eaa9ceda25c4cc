/*
 * Hosts a WebView2 browser in a dialog where the user opens a page, collects the image URLs it
 * references and imports chosen images into the workspace or a material-library folder. Every
 * top-level navigation is cancelled in NavigationStarting, its target is validated asynchronously
 * against PublicNetworkAccessPolicy, and then it is re-issued with a one-shot approval, while each
 * subresource request is held by a deferral until its host passes the same policy. After
 * DOMContentLoaded and NavigationCompleted, an injected script returns candidate URLs, which are
 * resolved, validated, deduplicated and shown with thumbnails loaded four at a time. Page scans,
 * imports, copies and saves share one slot made of _operationCts and _operationGeneration. Each
 * starts with CancelCurrentOperation, captures both values, and checks IsOperationCurrent after
 * every await before touching the UI.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using PhotoAny.Models;
using PhotoAny.Services;
using Microsoft.Win32;

namespace PhotoAny.Windows
{
    public partial class WebImageImportDialog : Window
    {
        /// <summary>
        /// Kinds of work that can occupy the single operation slot. Importing, Copying and Saving
        /// block user input through IsBlockingUserAction, but PageNavigation and
        /// CandidateExtraction do not, so a new URL or a rescan can supersede them. None means the
        /// slot is idle.
        /// </summary>
        private enum WebImageOperationKind
        {
            None,
            PageNavigation,
            CandidateExtraction,
            Importing,
            Copying,
            Saving
        }

        /// <summary>
        /// Shape of each object in the JSON array the injected script returns ({ url, kind }); the
        /// case-insensitive JsonOptions map the script's lowercase keys onto these properties.
        /// </summary>
        private sealed record BrowserImageCandidateDto(string Url, string? Kind);

        /// <summary>
        /// Upper bound on how many selected candidates one import click may process; a larger
        /// selection is refused with a status message instead of being truncated.
        /// </summary>
        private const int MaxImportSelectionCount = 10;
        /// <summary>
        /// Cap on resource requests per top-level navigation. The counter resets in
        /// NavigateToPageAsync and on each non-redirect NavigationStarting, so the 601st request of
        /// a page receives the blocked 403 response.
        /// </summary>
        private const int MaxWebResourceRequests = 600;
        /// <summary>
        /// At most six policy validations for subresource requests run at once; further requests
        /// wait on _webResourceValidationGate while their deferrals stay open.
        /// </summary>
        private const int MaxWebResourceValidationConcurrency = 6;
        /// <summary>
        /// Wait before the second, merging scan that follows a completed navigation, so images
        /// inserted after load by page scripts can still be picked up.
        /// </summary>
        private const int DelayedScanMilliseconds = 1200;
        /// <summary>
        /// Case-insensitive property matching lets the script's "url" and "kind" keys bind to the
        /// DTO's Url and Kind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly WebImageCrawlerService _crawlerService = new();
        private readonly AppLanguage _language;
        private readonly WebImageImportTarget _target;
        /// <summary>
        /// Queried at import time, not at construction, so the folder selected at the moment of
        /// import is used. A null provider or a blank result stops the import with a prompt to pick
        /// a folder.
        /// </summary>
        private readonly Func<string?>? _materialLibraryFolderProvider;
        /// <summary>
        /// Cancelled only in OnClosed. Navigation validation, the delayed scan and subresource
        /// validation all observe it, so closing the dialog stops work that is not tied to a single
        /// operation.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();
        /// <summary>
        /// Shared across all WebResourceRequested calls for the dialog's lifetime; initial and
        /// maximum count are both six.
        /// </summary>
        private readonly SemaphoreSlim _webResourceValidationGate = new(
            MaxWebResourceValidationConcurrency,
            MaxWebResourceValidationConcurrency);
        /// <summary>
        /// Absolute URIs already reached in the current navigation and its redirect chain. Adding
        /// one that is already present is treated as a redirect loop and blocks the navigation.
        /// Case-insensitive comparison makes case variants count as repeats.
        /// </summary>
        private readonly HashSet<string> _navigationVisited = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ensures the missing-runtime dialog appears at most once per dialog instance, even though
        /// InitializeWebViewAsync runs again on every fetch attempt.
        /// </summary>
        private bool _webViewRuntimePromptShown;
        /// <summary>
        /// Token source of whichever operation currently owns the slot. Each operation replaces it,
        /// and CancelCurrentOperation cancels, disposes and nulls it.
        /// </summary>
        private CancellationTokenSource? _operationCts;
        private WebImageOperationKind _operationKind;
        private bool _isWebViewReady;
        /// <summary>
        /// True while a delayed scan is waiting, so repeated NavigationCompleted events queue at
        /// most one.
        /// </summary>
        private bool _pendingDelayedScan;
        /// <summary>
        /// Base URI for resolving relative candidate URLs. It is updated from user input and
        /// SourceChanged, and falls back to the browser's Source when null.
        /// </summary>
        private Uri? _currentPageUri;
        /// <summary>
        /// Incremented by every CancelCurrentOperation. Async work captures the value it started
        /// with and stops updating the UI once the two differ.
        /// </summary>
        private long _operationGeneration;
        private bool _isClosed;
        /// <summary>
        /// Redirects seen since the last non-redirect navigation start; compared against
        /// PublicNetworkAccessPolicy.MaxRedirects.
        /// </summary>
        private int _navigationRedirectCount;
        /// <summary>
        /// NavigationId of the last navigation that was let through. Redirects must carry this id,
        /// and DOMContentLoaded or NavigationCompleted events for other ids are ignored.
        /// </summary>
        private ulong _activeNavigationId;
        /// <summary>
        /// The approval triple (generation, URI, redirect flag) is written by
        /// ValidateAndApproveNavigationAsync and read once by TryConsumeApprovedNavigation. -1
        /// marks "no approval" and can never equal a real generation, which starts at 0 and only
        /// grows.
        /// </summary>
        private long _approvedNavigationGeneration = -1;
        private string? _approvedNavigationUri;
        private bool _approvedNavigationContinuesRedirect;
        private Task _navigationValidationTask = Task.CompletedTask;
        /// <summary>
        /// Per-navigation request counter, changed only through Interlocked so increments and
        /// resets are atomic.
        /// </summary>
        private int _webResourceRequestCount;

        /// <summary>
        /// Bound by the XAML through DataContext = this; every mutation happens on the UI thread.
        /// </summary>
        public ObservableCollection<WebImageCandidate> Candidates { get; } = new();
        /// <summary>
        /// Replaced only after a workspace import in which at least one image loaded; it stays
        /// empty on cancel or total failure.
        /// </summary>
        public IReadOnlyList<BitmapSource> ImportedImages { get; private set; } = Array.Empty<BitmapSource>();
        public event Action<IReadOnlyList<BitmapSource>>? ImportCompleted;
        public event Action<int, int>? MaterialLibraryImportCompleted;
        private bool IsBusy => _operationKind != WebImageOperationKind.None;
        /// <summary>
        /// Only these three kinds disable the URL box, buttons and card clicks; navigation and
        /// extraction leave them usable so the user can interrupt.
        /// </summary>
        private bool IsBlockingUserAction => _operationKind is WebImageOperationKind.Importing
            or WebImageOperationKind.Copying
            or WebImageOperationKind.Saving;

        /// <summary>
        /// InitializeComponent must run before any named control is touched. DataContext = this
        /// exposes Candidates to the bindings, and the WebView2 setup is deferred to Loaded because
        /// it awaits and needs a live window for its prompt.
        /// </summary>
        public WebImageImportDialog(
            AppLanguage language,
            WebImageImportTarget target = WebImageImportTarget.Workspace,
            Func<string?>? materialLibraryFolderProvider = null)
        {
            _language = language;
            _target = target;
            _materialLibraryFolderProvider = materialLibraryFolderProvider;
            InitializeComponent();
            ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
            UrlTextBox.Text = string.Empty;
            DataContext = this;
            ImportedImages = Array.Empty<BitmapSource>();
            ApplyLocalizedText();
            RefreshUrlPlaceholder();
            RefreshUiState();
            Loaded += WebImageImportDialog_Loaded;
        }

        private string L(string key)
        {
            return LocalizationService.Get(key, _language);
        }

        private void ApplyLocalizedText()
        {
            Title = L("WebImageImport.WindowTitle");
            DialogTitleText.Text = L("WebImageImport.Title");
            DialogDescText.Text = L("WebImageImport.Desc");
            UsageNoticeText.Text = L("WebImageImport.UsageNotice");
            FetchButton.Content = L("WebImageImport.FetchButton");
            RescanButton.Content = L("WebImageImport.RescanButton");
            StatusText.Text = L("WebImageImport.Ready");
            SelectAllButton.Content = L("WebImageImport.SelectAll");
            ClearSelectionButton.Content = L("WebImageImport.ClearSelection");
            EmptyStateText.Text = L("WebImageImport.EmptyState");
            // The limit hint is formatted with the same 200 cap applied to candidates and with the
            // per-import selection maximum.
            LimitHintText.Text = string.Format(L("WebImageImport.LimitHint"), 200, MaxImportSelectionCount);
            // The footer hint depends on the import target chosen at construction; the target
            // never changes afterwards.
            FooterHintText.Text = _target == WebImageImportTarget.MaterialLibrary
                ? L("WebImageImport.MaterialLibraryContextHint")
                : L("WebImageImport.ContextHint");
            BrowserFallbackText.Text = L("WebImageImport.BrowserInitializing");
            CancelButton.Content = L("Buttons.Cancel");
            ImportSelectedButton.Content = L("WebImageImport.ImportSelected");
        }


        /// <summary>
        /// async void because it is an event handler; InitializeWebViewAsync catches its own
        /// failures, so nothing escapes to the dispatcher.
        /// </summary>
        private async void WebImageImportDialog_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();
        }

        private async void FetchButton_Click(object sender, RoutedEventArgs e)
        {
            await NavigateFromInputAsync();
        }

        private async void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            await ExtractCandidatesFromBrowserAsync();
        }

        /// <summary>
        /// Only Enter starts navigation. Marking it handled stops the key from propagating further
        /// after the fetch starts.
        /// </summary>
        private async void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            await NavigateFromInputAsync();
        }

        private void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshUrlPlaceholder();
        }

        /// <summary>
        /// Shows the placeholder only when the box is empty or whitespace; called from the
        /// constructor and on every text change.
        /// </summary>
        private void RefreshUrlPlaceholder()
        {
            UrlPlaceholderText.Visibility = string.IsNullOrWhiteSpace(UrlTextBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Idempotent: returns at once once ready, so callers can await it before every navigation.
        /// On a missing runtime or a failed setup it leaves _isWebViewReady false, and callers
        /// check that flag and stop. It logs the error and shows the fallback text.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            if (_isWebViewReady)
            {
                return;
            }

            BrowserFallbackText.Visibility = Visibility.Visible;
            StatusText.Text = L("WebImageImport.BrowserInitializing");

            // Runtime missing: the dialog stays usable but browser-dependent buttons remain
            // disabled through _isWebViewReady in RefreshUiState.
            if (!WebView2RuntimeService.IsAvailable(out string runtimeError))
            {
                _isWebViewReady = false;
                BrowserFallbackText.Text = L("WebImageImport.BrowserUnavailable");
                BrowserFallbackText.Visibility = Visibility.Visible;
                StatusText.Text = L("WebImageImport.BrowserUnavailable");
                AppLogService.Error($"WebView2 Runtime is unavailable. Detail={runtimeError}");

                if (!_webViewRuntimePromptShown)
                {
                    _webViewRuntimePromptShown = true;
                    // Each option carries a string key; only the "Primary" key leads to opening
                    // the download page, and any other result, including closing the prompt, does
                    // nothing further.
                    var choice = AppDialogService.ShowOptions(
                        this,
                        L("WebView2.MissingTitle"),
                        L("WebView2.MissingMessage"),
                        new[]
                        {
                            new AppDialogService.DialogOption(L("WebView2.OpenDownload"), "Primary", AppDialogService.DialogButtonRole.Primary, true),
                            new AppDialogService.DialogOption(L("Buttons.Cancel"), "Cancel", AppDialogService.DialogButtonRole.Secondary, true)
                        });
                    if (string.Equals(choice, "Primary", StringComparison.Ordinal))
                    {
                        try
                        {
                            // A failure to open the page is logged and otherwise ignored, so the
                            // dialog continues in its unavailable state.
                            WebView2RuntimeService.OpenOfficialDownloadPage();
                        }
                        catch (Exception ex)
                        {
                            AppLogService.Error("Failed to open the official WebView2 download page.", ex);
                        }
                    }
                }

                RefreshUiState();
                return;
            }

            try
            {
                // Browser profile data goes under the user's local application data folder;
                // CreateDirectory does nothing if the folder already exists.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PhotoAny",
                    "WebView2");
                Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
                await BrowserView.EnsureCoreWebView2Async(environment);

                // Status bar, context menus, dev tools, zoom, accelerator keys and autofill are
                // all switched off, leaving only page display and link navigation.
                BrowserView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                BrowserView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                BrowserView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                BrowserView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                BrowserView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                BrowserView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                BrowserView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // Handlers are attached only after EnsureCoreWebView2Async, since CoreWebView2 is
                // null before it. OnClosed detaches the same set.
                BrowserView.CoreWebView2.SourceChanged += BrowserView_SourceChanged;
                BrowserView.CoreWebView2.NavigationCompleted += BrowserView_NavigationCompleted;
                BrowserView.CoreWebView2.DOMContentLoaded += BrowserView_DOMContentLoaded;
                BrowserView.CoreWebView2.NavigationStarting += BrowserView_NavigationStarting;
                BrowserView.CoreWebView2.NewWindowRequested += BrowserView_NewWindowRequested;
                BrowserView.CoreWebView2.DownloadStarting += BrowserView_DownloadStarting;
                BrowserView.CoreWebView2.PermissionRequested += BrowserView_PermissionRequested;
                // The "*" filter with context All routes every request of every type through
                // BrowserView_WebResourceRequested.
                BrowserView.CoreWebView2.AddWebResourceRequestedFilter(
                    "*",
                    CoreWebView2WebResourceContext.All);
                BrowserView.CoreWebView2.WebResourceRequested += BrowserView_WebResourceRequested;

                // Set only after all handlers are attached, so no navigation can start without the
                // NavigationStarting gate in place.
                _isWebViewReady = true;
                BrowserFallbackText.Visibility = Visibility.Collapsed;
                StatusText.Text = L("WebImageImport.Ready");
                RefreshUiState();
            }
            catch (Exception ex)
            {
                _isWebViewReady = false;
                BrowserFallbackText.Text = L("WebImageImport.BrowserUnavailable");
                BrowserFallbackText.Visibility = Visibility.Visible;
                StatusText.Text = L("WebImageImport.BrowserUnavailable");
                AppLogService.Error("WebView2 初始化失败。", ex);
                RefreshUiState();
            }
        }

        private async Task NavigateFromInputAsync()
        {
            if (IsBlockingUserAction)
            {
                return;
            }

            await InitializeWebViewAsync();
            if (!_isWebViewReady)
            {
                return;
            }

            if (!TryCreateSafeHttpUri(NormalizeUrlInput(UrlTextBox.Text), out Uri? pageUri) || pageUri is null)
            {
                StatusText.Text = L("WebImageImport.InvalidUrl");
                return;
            }

            await NavigateToPageAsync(pageUri);
        }

        /// <summary>
        /// Resets all per-navigation state before navigating. The Navigate call does not load the
        /// page directly: NavigationStarting cancels it, validates the address and re-issues it
        /// with an approval.
        /// </summary>
        private async Task NavigateToPageAsync(Uri pageUri)
        {
            await InitializeWebViewAsync();
            if (!_isWebViewReady || BrowserView.CoreWebView2 is null)
            {
                return;
            }

            // Bumps the generation and clears any pending approval, so an in-flight validation for
            // an earlier address can no longer navigate.
            CancelCurrentOperation();
            Candidates.Clear();
            _navigationRedirectCount = 0;
            _navigationVisited.Clear();
            Interlocked.Exchange(ref _webResourceRequestCount, 0);
            _currentPageUri = pageUri;
            UrlTextBox.Text = pageUri.ToString();
            // Marks the slot busy as PageNavigation; it is cleared when NavigationCompleted fails,
            // when the address is blocked, or when the following extraction finishes.
            SetBusy(true, L("WebImageImport.BrowserNavigating"), WebImageOperationKind.PageNavigation);
            RefreshUiState();

            try
            {
                // Failures thrown synchronously here are logged and reported; failures during
                // loading arrive through NavigationCompleted instead.
                BrowserView.CoreWebView2.Navigate(pageUri.ToString());
            }
            catch (Exception ex)
            {
                SetBusy(false, L("WebImageImport.BrowserNavigateFailed"));
                AppLogService.Error("WebView2 导航失败。", ex);
            }
        }

        /// <summary>
        /// Mirrors the browser's address into the URL box and the candidate base URI only when it
        /// passes the syntactic policy; other sources leave both unchanged.
        /// </summary>
        private void BrowserView_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (TryCreateSafeHttpUri(BrowserView.CoreWebView2?.Source, out Uri? currentUri) && currentUri is not null)
            {
                _currentPageUri = currentUri;
                UrlTextBox.Text = currentUri.ToString();
            }
        }

        /// <summary>
        /// Two-pass gate. The first NavigationStarting for any address is cancelled and handed to
        /// ValidateAndApproveNavigationAsync, which navigates again once the host passes the
        /// policy. The second NavigationStarting finds the matching approval and is allowed
        /// through. The NavigationId of that second pass becomes the active id used for redirects
        /// and load events.
        /// </summary>
        private void BrowserView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancel first so every early return below leaves the navigation blocked.
            e.Cancel = true;
            // An approval is consumed whether it matches or not, so a stale approval can never
            // admit a later, different navigation.
            if (TryConsumeApprovedNavigation(e.Uri, out bool approvedContinuesRedirect))
            {
                _activeNavigationId = e.NavigationId;
                e.Cancel = false;
                return;
            }

            // A navigation started by the page itself, such as a link click, also supersedes any
            // running extraction or earlier validation.
            CancelCurrentOperation();
            SetBusy(true, L("WebImageImport.BrowserNavigating"), WebImageOperationKind.PageNavigation);

            if (!TryCreateSafeHttpUri(e.Uri, out Uri? uri) || uri is null)
            {
                SetBusy(false, L("WebImageImport.BlockedAddress"));
                return;
            }

            bool isRedirect = e.IsRedirected;
            if (isRedirect)
            {
                // A redirect is allowed only when it continues the navigation that was let
                // through; a redirect for any other navigation id is blocked.
                if (e.NavigationId != _activeNavigationId)
                {
                    SetBusy(false, L("WebImageImport.BlockedAddress"));
                    return;
                }

                _navigationRedirectCount++;
            }
            else
            {
                // A fresh navigation restarts the redirect chain, the loop detection and the
                // per-page request budget.
                _navigationRedirectCount = 0;
                _navigationVisited.Clear();
                Interlocked.Exchange(ref _webResourceRequestCount, 0);
            }

            // Blocks once the redirect count exceeds the policy maximum or when a URI repeats
            // within the chain, e.g. A redirecting to B and B back to A fails the Add for A.
            if (_navigationRedirectCount > PublicNetworkAccessPolicy.MaxRedirects || !_navigationVisited.Add(uri.AbsoluteUri))
            {
                SetBusy(false, L("WebImageImport.BlockedAddress"));
                return;
            }

            // The validation gets its own token source and becomes the current operation, so a
            // newer navigation or extraction cancels it through CancelCurrentOperation.
            CancellationTokenSource validationCts = new();
            _operationCts = validationCts;
            long generation = _operationGeneration;
            // The approval is recorded against AbsoluteUri. NavigationStarting compares it with the
            // raw URI after both take the IDN host form. Navigating to this exact string keeps the
            // two comparable.
            Uri navigationUri = new(uri.AbsoluteUri, UriKind.Absolute);
            _navigationValidationTask = ValidateAndApproveNavigationAsync(
                navigationUri,
                isRedirect,
                generation,
                validationCts);
        }

        /// <summary>
        /// Runs the asynchronous policy check, which can take time, outside NavigationStarting.
        /// ConfigureAwait(false) lets the continuation resume off the UI thread, so all state and
        /// browser access is marshalled back through Dispatcher.InvokeAsync. The generation and
        /// token-source check there drops approvals for superseded navigations.
        /// </summary>
        private async Task ValidateAndApproveNavigationAsync(
            Uri navigationUri,
            bool continuesRedirect,
            long generation,
            CancellationTokenSource validationCts)
        {
            try
            {
                // Cancels when either this navigation is superseded or the dialog closes.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    validationCts.Token,
                    _lifetimeCts.Token);
                await PublicNetworkAccessPolicy
                    .ValidateUriAsync(navigationUri, linkedCts.Token)
                    .ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsOperationCurrent(generation, validationCts) || BrowserView.CoreWebView2 is null)
                    {
                        return;
                    }

                    // Approval is recorded immediately before Navigate, so the NavigationStarting
                    // that Navigate raises can consume it.
                    _approvedNavigationUri = navigationUri.AbsoluteUri;
                    _approvedNavigationGeneration = generation;
                    _approvedNavigationContinuesRedirect = continuesRedirect;
                    BrowserView.CoreWebView2.Navigate(navigationUri.AbsoluteUri);
                });
            }
            catch (OperationCanceledException)
            {
                // A newer operation or dialog shutdown superseded this navigation.
            }
            catch (Exception ex)
            {
                try
                {
                    AppLogService.Info(
                        $"WebView navigation rejected. Type={ex.GetType().Name}");
                    // Skips the UI update once the dialog or dispatcher is shutting down, because
                    // there is no window left to update.
                    if (_isClosed || Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (IsOperationCurrent(generation, validationCts))
                        {
                            SetBusy(false, L("WebImageImport.BlockedAddress"));
                        }
                    });
                }
                catch (Exception resultEx)
                {
                    AppLogService.Info(
                        $"WebView navigation rejection UI skipped. Type={resultEx.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// One-shot check used by NavigationStarting. It succeeds only when the approval belongs to
        /// the current generation and the incoming URI compares equal after IDN normalization.
        /// Every call clears the approval, so at most one NavigationStarting can use it.
        /// </summary>
        private bool TryConsumeApprovedNavigation(string rawUri, out bool continuesRedirect)
        {
            continuesRedirect = false;
            if (_approvedNavigationUri is null)
            {
                return false;
            }

            // An unparsable raw URI yields null, and the approved URI is always absolute, so null
            // never equals it and the navigation stays blocked.
            bool approved = _approvedNavigationGeneration == _operationGeneration
                && string.Equals(
                    ToComparableNavigationUri(_approvedNavigationUri),
                    ToComparableNavigationUri(rawUri),
                    StringComparison.Ordinal);
            if (approved)
            {
                continuesRedirect = _approvedNavigationContinuesRedirect;
            }
            ClearApprovedNavigation();
            return approved;
        }

        /// <summary>
        /// Rebuilds an absolute URI with its host in IdnHost (ASCII) form, so a Unicode host and
        /// its ASCII-encoded form produce the same string. Returns null when the input is not an
        /// absolute URI.
        /// </summary>
        private static string? ToComparableNavigationUri(string? rawUri)
        {
            if (!Uri.TryCreate(rawUri, UriKind.Absolute, out Uri? parsed))
            {
                return null;
            }

            return new UriBuilder(parsed) { Host = parsed.IdnHost }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Resets to the "no approval" state that TryConsumeApprovedNavigation recognises by the
        /// null URI.
        /// </summary>
        private void ClearApprovedNavigation()
        {
            _approvedNavigationUri = null;
            _approvedNavigationGeneration = -1;
            _approvedNavigationContinuesRedirect = false;
        }

        /// <summary>
        /// Marking the request handled without supplying a new window stops pages from opening
        /// popups or separate windows.
        /// </summary>
        private static void BrowserView_NewWindowRequested(
            object? sender,
            CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Every download the page starts is cancelled; images are fetched through the crawler
        /// service instead.
        /// </summary>
        private static void BrowserView_DownloadStarting(
            object? sender,
            CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Every permission request (camera, location, notifications and the like) is denied
        /// without prompting.
        /// </summary>
        private static void BrowserView_PermissionRequested(
            object? sender,
            CoreWebView2PermissionRequestedEventArgs e)
        {
            e.State = CoreWebView2PermissionState.Deny;
        }

        /// <summary>
        /// Every request the page makes, subresources included, is deferred until its host passes
        /// the public-address policy. Any exception while the dialog is open turns the
        /// request into a 403.
        /// </summary>
        private async void BrowserView_WebResourceRequested(
            object? sender,
            CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The deferral keeps WebView2 waiting for a response decision until Complete is called
            // in finally, which runs on every path.
            CoreWebView2Deferral deferral = e.GetDeferral();
            bool acquired = false;
            try
            {
                // The increment happens before any check, so every request counts towards the
                // per-page budget, including requests rejected for other reasons.
                if (Interlocked.Increment(ref _webResourceRequestCount)
                    > MaxWebResourceRequests)
                {
                    e.Response = CreateBlockedWebResourceResponse();
                    return;
                }
                // Requests whose URL fails the syntactic policy, such as non-HTTP schemes, are
                // answered with 403 without any network validation.
                if (!TryCreateSafeHttpUri(e.Request.Uri, out Uri? uri) || uri is null)
                {
                    e.Response = CreateBlockedWebResourceResponse();
                    return;
                }

                // Set only after WaitAsync returns, so a wait cancelled by dialog close never
                // releases a slot it did not take.
                await _webResourceValidationGate.WaitAsync(_lifetimeCts.Token);
                acquired = true;
                // On success e.Response stays unset, and WebView2 performs the original request
                // normally.
                await PublicNetworkAccessPolicy.ValidateUriAsync(uri, _lifetimeCts.Token);
            }
            catch
            {
                // Any failure, including policy rejection, gate cancellation or lifetime
                // cancellation, blocks the request. The response is not built once the dialog is
                // closed, because CreateBlockedWebResourceResponse reads the browser's
                // environment.
                if (!_isClosed)
                {
                    e.Response = CreateBlockedWebResourceResponse();
                }
            }
            finally
            {
                if (acquired)
                {
                    _webResourceValidationGate.Release();
                }
                deferral.Complete();
            }
        }

        /// <summary>
        /// 403 with no body; the no-store header keeps the blocked result out of the browser cache.
        /// </summary>
        private CoreWebView2WebResourceResponse CreateBlockedWebResourceResponse()
        {
            return BrowserView.CoreWebView2.Environment.CreateWebResourceResponse(
                Content: null,
                StatusCode: 403,
                ReasonPhrase: "Blocked",
                Headers: "Content-Type: text/plain\r\nCache-Control: no-store");
        }

        /// <summary>
        /// Scans as soon as the DOM is ready, before all images finish loading, but only for the
        /// navigation that passed the gate.
        /// </summary>
        private async void BrowserView_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (e.NavigationId != _activeNavigationId)
            {
                return;
            }
            await ExtractCandidatesFromBrowserAsync();
        }

        /// <summary>
        /// A failed load ends the busy state with an error. A successful one runs a full scan and
        /// then queues a merging rescan after DelayedScanMilliseconds.
        /// </summary>
        private async void BrowserView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.NavigationId != _activeNavigationId)
            {
                return;
            }
            if (!e.IsSuccess)
            {
                SetBusy(false, L("WebImageImport.BrowserNavigateFailed"));
                return;
            }

            await ExtractCandidatesFromBrowserAsync();
            QueueDelayedScan();
        }

        /// <summary>
        /// Only one delayed scan can wait at a time; the flag is cleared in RunDelayedScanAsync's
        /// finally.
        /// </summary>
        private void QueueDelayedScan()
        {
            if (_pendingDelayedScan)
            {
                return;
            }

            _pendingDelayedScan = true;
            // Captures the generation after the awaited extraction, so any later operation, such
            // as a rescan, new navigation or import, makes the delayed scan stale and it is
            // dropped.
            _ = RunDelayedScanAsync(_operationGeneration);
        }

        /// <summary>
        /// Waits 1200 ms, then re-checks closure and generation both before and inside the
        /// dispatcher callback, since either can change while the delay or dispatch is pending. The
        /// rescan merges into existing candidates instead of clearing them.
        /// </summary>
        private async Task RunDelayedScanAsync(long generation)
        {
            try
            {
                await Task.Delay(DelayedScanMilliseconds, _lifetimeCts.Token);
                if (_isClosed || generation != _operationGeneration)
                {
                    return;
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!_isClosed && generation == _operationGeneration)
                    {
                        // Fire-and-forget: ExtractCandidatesFromBrowserAsync handles its own
                        // exceptions and status updates.
                        _ = ExtractCandidatesFromBrowserAsync(mergeWithExisting: true);
                    }
                });
            }
            catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
            {
            }
            finally
            {
                _pendingDelayedScan = false;
            }
        }

        /// <summary>
        /// Starts a new operation and runs the collection script. The script's result is
        /// JSON-encoded twice, so it is deserialized to a string and then to a DTO list. Each URL
        /// is resolved against the page, checked by the policy, deduplicated and added in a batch.
        /// Thumbnails then load for every candidate still lacking one. With mergeWithExisting the
        /// existing list and its thumbnails are kept, and only new URLs are added.
        /// </summary>
        private async Task ExtractCandidatesFromBrowserAsync(bool mergeWithExisting = false)
        {
            if (!_isWebViewReady || BrowserView.CoreWebView2 is null)
            {
                return;
            }
            // Never interrupts an import, copy or save; the scan is simply skipped.
            if (IsBlockingUserAction)
            {
                return;
            }

            CancelCurrentOperation();
            var operationCts = new CancellationTokenSource();
            _operationCts = operationCts;
            long operationGeneration = _operationGeneration;
            SetBusy(true, L("WebImageImport.BrowserExtracting"), WebImageOperationKind.CandidateExtraction);
            // A full scan empties the list first and refreshes the UI so the empty state shows
            // during the scan.
            if (!mergeWithExisting)
            {
                Candidates.Clear();
                RefreshUiState();
            }

            try
            {
                Uri? pageUri = GetCurrentPageUri();
                if (pageUri is null)
                {
                    StatusText.Text = L("WebImageImport.InvalidUrl");
                    return;
                }

                string json = await BrowserView.CoreWebView2.ExecuteScriptAsync(
                    BuildCollectImageCandidatesScript());
                // ExecuteScriptAsync returns the script value as JSON, and the script itself
                // returns JSON.stringify(...), so the first pass yields the array text, e.g.
                // "\"[{\\\"url\\\":...}]\"" becomes "[{\"url\":...}]".
                string? serializedCandidates = JsonSerializer.Deserialize<string>(json, JsonOptions);
                List<BrowserImageCandidateDto> rawCandidates = string.IsNullOrWhiteSpace(serializedCandidates)
                    ? new List<BrowserImageCandidateDto>()
                    : JsonSerializer.Deserialize<
                        List<BrowserImageCandidateDto>>(
                        serializedCandidates,
                        JsonOptions) ?? new List<BrowserImageCandidateDto>();
                // Seeded from candidates already shown, so a merge scan skips URLs that are
                // already listed.
                HashSet<string> existing = new(
                    Candidates.Select(candidate => BuildDedupeKey(candidate.ImageUri)),
                    StringComparer.OrdinalIgnoreCase);
                List<WebImageCandidate> addedCandidates = new();

                // The total stays at 200: with 150 candidates already listed, a merge scan adds at
                // most 50 more before the count check breaks the loop.
                foreach (BrowserImageCandidateDto item in rawCandidates.Take(200))
                {
                    operationCts.Token.ThrowIfCancellationRequested();
                    if (!IsOperationCurrent(operationGeneration, operationCts)
                        || Candidates.Count + addedCandidates.Count >= 200)
                    {
                        break;
                    }
                    if (!TryNormalizeCandidateUri(
                        pageUri,
                        item.Url,
                        out Uri? imageUri) || imageUri is null)
                    {
                        continue;
                    }

                    try
                    {
                        // Only HttpRequestException is treated as a policy rejection for a single
                        // URL. Cancellation ends the scan through the outer catch, and any other
                        // exception fails the whole scan.
                        await PublicNetworkAccessPolicy.ValidateUriAsync(
                            imageUri,
                            operationCts.Token);
                    }
                    catch (HttpRequestException)
                    {
                        AppLogService.Info(
                            $"Web image candidate blocked by public-address policy. Host={imageUri.Host}");
                        continue;
                    }

                    // The key keeps scheme through query, so "x.png?w=1" and "x.png?w=2" are
                    // distinct, while the case-insensitive set treats case-only differences as
                    // duplicates.
                    string dedupeKey = BuildDedupeKey(imageUri);
                    if (!existing.Add(dedupeKey))
                    {
                        continue;
                    }

                    // Records where the URL came from, e.g. kind "srcset" becomes
                    // "webview:srcset", and a missing kind becomes plain "webview".
                    string sourceKind = string.IsNullOrWhiteSpace(item.Kind)
                        ? "webview"
                        : $"webview:{item.Kind.Trim()}";
                    var candidate = new WebImageCandidate(imageUri, sourceKind, pageUri)
                    {
                        StatusText = L("WebImageImport.ThumbnailWaiting")
                    };
                    addedCandidates.Add(candidate);
                }

                // Candidates are added only after validation finishes. The per-item check stops a
                // superseded scan from adding them to a list that a newer operation now owns.
                foreach (WebImageCandidate candidate in addedCandidates)
                {
                    if (!IsOperationCurrent(operationGeneration, operationCts))
                    {
                        return;
                    }
                    Candidates.Add(candidate);
                }

                StatusText.Text = string.Format(L("WebImageImport.CandidateCountFormat"), Candidates.Count);
                RefreshUiState();

                // Also picks up older candidates from earlier scans that never got a thumbnail,
                // while skipping ones already marked as failed.
                WebImageCandidate[] pendingThumbnailCandidates = Candidates
                    .Where(candidate => candidate.Thumbnail is null && !candidate.HasError)
                    .ToArray();
                await LoadThumbnailsAsync(
                    pendingThumbnailCandidates,
                    operationCts.Token,
                    operationGeneration);
                // The status is refreshed after thumbnails finish only if no newer operation has
                // taken over in the meantime.
                if (!IsOperationCurrent(operationGeneration, operationCts))
                {
                    return;
                }
                StatusText.Text = string.Format(L("WebImageImport.CandidateCountFormat"), Candidates.Count);
            }
            catch (OperationCanceledException)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.Cancelled");
                }
            }
            catch (Exception ex)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.FetchFailed");
                }
                AppLogService.Error("WebView2 DOM 图片识别失败。", ex);
            }
            finally
            {
                // Busy state is cleared only by the operation that still owns the slot; a
                // superseded scan leaves it to its successor.
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    SetBusy(false);
                    RefreshUiState();
                }
            }
        }

        /// <summary>
        /// Loads thumbnails with at most four downloads at a time. WhenAll rethrows the first
        /// failure, such as cancellation, to ExtractCandidatesFromBrowserAsync. The semaphore is
        /// disposed only after all loads have finished.
        /// </summary>
        private async Task LoadThumbnailsAsync(
            IReadOnlyList<WebImageCandidate> candidates,
            CancellationToken cancellationToken,
            long operationGeneration)
        {
            if (candidates.Count == 0)
            {
                return;
            }

            using var semaphore = new SemaphoreSlim(4);
            await Task.WhenAll(candidates.Take(200).Select(candidate =>
                LoadSingleThumbnailAsync(candidate, semaphore, cancellationToken, operationGeneration)));
        }

        /// <summary>
        /// Loads one 260-pixel-wide thumbnail. Candidate changes are marshalled to the dispatcher
        /// and dropped once the generation has moved on. The finally clears the loading flag even
        /// on failure or cancellation, unless the dialog is closing.
        /// </summary>
        private async Task LoadSingleThumbnailAsync(
            WebImageCandidate candidate,
            SemaphoreSlim semaphore,
            CancellationToken cancellationToken,
            long operationGeneration)
        {
            bool acquired = false;
            try
            {
                await semaphore.WaitAsync(cancellationToken);
                acquired = true;
                await Dispatcher.InvokeAsync(() =>
                {
                    // Only the generation is compared here, because this callback does not receive
                    // the extraction's token source.
                    if (!IsOperationCurrent(operationGeneration))
                    {
                        return;
                    }
                    candidate.IsLoadingThumbnail = true;
                    candidate.StatusText = L("WebImageImport.ThumbnailLoading");
                });

                WebImageLoadResult result = await _crawlerService.LoadImageAsync(
                    candidate.ImageUri,
                    thumbnailDecodeWidth: 260,
                    sourcePageUri: candidate.SourcePageUri,
                    cancellationToken: cancellationToken);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsOperationCurrent(operationGeneration))
                    {
                        return;
                    }
                    if (result.Image is not null)
                    {
                        candidate.Thumbnail = result.Image;
                        // A freshly loaded thumbnail leaves the candidate unselected; failed
                        // candidates are also deselected and flagged, which excludes them from
                        // Select All and card toggling.
                        candidate.IsSelected = false;
                        candidate.StatusText = L("WebImageImport.ThumbnailLoaded");
                        candidate.HasError = false;
                    }
                    else
                    {
                        candidate.HasError = true;
                        candidate.IsSelected = false;
                        candidate.StatusText = BuildImageFailureText(result.Status);
                    }
                });
            }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
                // InvokeAsync is skipped once the window or dispatcher is shutting down, since
                // there is nothing left to update.
                if (!_isClosed && !Dispatcher.HasShutdownStarted)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (IsOperationCurrent(operationGeneration))
                        {
                            candidate.IsLoadingThumbnail = false;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Validates the selection (non-empty, at most 10) and then sends it to either the material
        /// library or the workspace. For the workspace, each image is downloaded at full size one
        /// after another. Successes are collected and published through ImportedImages and
        /// ImportCompleted, and failures are flagged on their cards.
        /// </summary>
        private async void ImportSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsBlockingUserAction)
            {
                return;
            }

            List<WebImageCandidate> selectedCandidates = Candidates
                .Where(candidate => candidate.IsSelected)
                .ToList();

            if (selectedCandidates.Count == 0)
            {
                StatusText.Text = L("WebImageImport.NoSelection");
                return;
            }

            if (selectedCandidates.Count > MaxImportSelectionCount)
            {
                StatusText.Text = string.Format(
                    L("WebImageImport.MaxImportSelectionFormat"),
                    MaxImportSelectionCount);
                return;
            }

            if (_target == WebImageImportTarget.MaterialLibrary)
            {
                await ImportSelectedToMaterialLibraryAsync(selectedCandidates);
                return;
            }

            AppLogService.WebImageImportSelectionCount(selectedCandidates.Count);
            // Taking the slot as Importing cancels any running scan or thumbnail load and blocks
            // user actions until the loop ends.
            CancelCurrentOperation();
            var operationCts = new CancellationTokenSource();
            _operationCts = operationCts;
            long operationGeneration = _operationGeneration;
            SetBusy(true, string.Format(L("WebImageImport.ImportingFormat"), selectedCandidates.Count), WebImageOperationKind.Importing);
            List<BitmapSource> imported = new();
            List<WebImageCandidate> importedCandidates = new();

            try
            {
                foreach (WebImageCandidate candidate in selectedCandidates)
                {
                    operationCts.Token.ThrowIfCancellationRequested();
                    candidate.StatusText = L("WebImageImport.DownloadingOriginal");
                    // Sequential, with no decode width, so each image arrives at full size.
                    WebImageLoadResult result = await _crawlerService.LoadImageAsync(
                        candidate.ImageUri,
                        sourcePageUri: candidate.SourcePageUri,
                        cancellationToken: operationCts.Token);
                    if (!IsOperationCurrent(operationGeneration, operationCts))
                    {
                        return;
                    }

                    if (result.Image is not null)
                    {
                        imported.Add(result.Image);
                        importedCandidates.Add(candidate);
                        candidate.HasError = false;
                        candidate.StatusText = L("WebImageImport.DownloadedOriginal");
                    }
                    else
                    {
                        candidate.HasError = true;
                        candidate.IsSelected = false;
                        candidate.StatusText = BuildImageFailureText(result.Status);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.Cancelled");
                }
                return;
            }
            finally
            {
                // Busy is cleared here so the checks below run with the UI unlocked, but only by
                // the owning operation.
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    SetBusy(false, null);
                }
            }

            // A superseded import reports nothing and raises no event, even if some images loaded.
            if (!IsOperationCurrent(operationGeneration, operationCts))
            {
                return;
            }
            if (imported.Count == 0)
            {
                StatusText.Text = L("WebImageImport.ImportFailedAll");
                return;
            }

            // Only successfully loaded images are published; failures were deselected in the loop,
            // and successes are deselected below.
            ImportedImages = imported;
            foreach (WebImageCandidate candidate in importedCandidates)
            {
                candidate.IsSelected = false;
            }

            StatusText.Text = string.Format(L("WebImageImport.ImportDoneFormat"), imported.Count);
            RefreshUiState();
            ImportCompleted?.Invoke(imported);
        }

        /// <summary>
        /// Same download loop as the workspace import, but each image is written through
        /// MaterialLibraryStore into the folder the provider returns. A non-null AddBitmap result
        /// counts as saved. The final counts go to the status text and to
        /// MaterialLibraryImportCompleted.
        /// </summary>
        private async Task ImportSelectedToMaterialLibraryAsync(IReadOnlyList<WebImageCandidate> selectedCandidates)
        {
            string? folderId = _materialLibraryFolderProvider?.Invoke();
            if (string.IsNullOrWhiteSpace(folderId))
            {
                StatusText.Text = L("MaterialLibrary.SelectFolderFirst");
                return;
            }

            CancelCurrentOperation();
            var operationCts = new CancellationTokenSource();
            _operationCts = operationCts;
            long operationGeneration = _operationGeneration;
            SetBusy(true, string.Format(L("WebImageImport.ImportingFormat"), selectedCandidates.Count), WebImageOperationKind.Importing);
            int imported = 0;
            var materialLibraryStore = new MaterialLibraryStore();

            try
            {
                foreach (WebImageCandidate candidate in selectedCandidates)
                {
                    operationCts.Token.ThrowIfCancellationRequested();
                    candidate.StatusText = L("WebImageImport.DownloadingOriginal");
                    WebImageLoadResult result = await _crawlerService.LoadImageAsync(
                        candidate.ImageUri,
                        sourcePageUri: candidate.SourcePageUri,
                        cancellationToken: operationCts.Token);
                    if (!IsOperationCurrent(operationGeneration, operationCts))
                    {
                        return;
                    }

                    // The store is called only when the download produced an image.
                    if (result.Image is not null &&
                        materialLibraryStore.AddBitmap(result.Image, folderId, candidate.DisplayUrl) is not null)
                    {
                        imported++;
                        candidate.IsSelected = false;
                        candidate.HasError = false;
                        candidate.StatusText = L("WebImageImport.SavedToMaterialLibrary");
                    }
                    else
                    {
                        candidate.HasError = true;
                        candidate.IsSelected = false;
                        candidate.StatusText = BuildImageFailureText(result.Status);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.Cancelled");
                }
                return;
            }
            finally
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    SetBusy(false, null);
                }
            }

            if (!IsOperationCurrent(operationGeneration, operationCts))
            {
                return;
            }
            // Every selected candidate that was not saved counts as failed, e.g. 5 selected and 3
            // saved gives the partial message with 3 and 2. With 0 saved the all-failed message is
            // shown.
            int failed = selectedCandidates.Count - imported;
            StatusText.Text = imported == 0
                ? L("WebImageImport.ImportFailedAll")
                : failed > 0
                    ? string.Format(L("MaterialLibrary.WebImportPartialFormat"), imported, failed)
                    : string.Format(L("MaterialLibrary.WebImportDoneFormat"), imported);
            RefreshUiState();
            MaterialLibraryImportCompleted?.Invoke(imported, failed);
        }

        /// <summary>
        /// Failed candidates are skipped, so Select All never selects an item that cannot be
        /// imported.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (WebImageCandidate candidate in Candidates.Where(candidate => !candidate.HasError))
            {
                candidate.IsSelected = true;
            }
        }

        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (WebImageCandidate candidate in Candidates)
            {
                candidate.IsSelected = false;
            }
        }

        /// <summary>
        /// Clicking a card toggles its selection unless the click landed inside the card's check
        /// box, which updates selection through its own binding, or unless a blocking operation is
        /// running.
        /// </summary>
        private void CandidateCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsBlockingUserAction)
            {
                return;
            }

            if (IsInsideCheckBox(e.OriginalSource as DependencyObject))
            {
                return;
            }

            if (sender is FrameworkElement element && element.DataContext is WebImageCandidate candidate && !candidate.HasError)
            {
                candidate.IsSelected = !candidate.IsSelected;
            }
        }

        /// <summary>
        /// Right-click opens the copy and save menu for the card's candidate, including failed
        /// ones, whose URL can still be copied.
        /// </summary>
        private void CandidateCard_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not WebImageCandidate candidate)
            {
                return;
            }

            e.Handled = true;
            ShowCandidateContextMenu(candidate, element);
        }

        /// <summary>
        /// A new menu is built for each right-click. Localization and theme are applied when it
        /// opens, and setting IsOpen shows it at the card.
        /// </summary>
        private void ShowCandidateContextMenu(WebImageCandidate candidate, FrameworkElement placementTarget)
        {
            var contextMenu = new ContextMenu
            {
                PlacementTarget = placementTarget
            };

            var copyUrlItem = new MenuItem
            {
                Header = L("WebImageImport.CopyImageUrl")
            };
            copyUrlItem.Click += (_, _) => CopyCandidateUrl(candidate);

            var copyImageItem = new MenuItem
            {
                Header = L("WebImageImport.CopyImage")
            };
            copyImageItem.Click += async (_, _) => await CopyCandidateImageAsync(candidate);

            var saveAsItem = new MenuItem
            {
                Header = L("WebImageImport.SaveImageAs")
            };
            saveAsItem.Click += async (_, _) => await SaveCandidateAsAsync(candidate);

            contextMenu.Items.Add(copyUrlItem);
            contextMenu.Items.Add(copyImageItem);
            contextMenu.Items.Add(saveAsItem);
            contextMenu.Opened += (_, _) =>
            {
                LocalizationService.ApplyToContextMenu(contextMenu, _language);
                ThemeService.ApplyToContextMenu(contextMenu, GeneralSettingsService.Load().ThemeMode);
            };
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Copies the candidate's full image URL synchronously; it does not use the operation slot.
        /// </summary>
        private void CopyCandidateUrl(WebImageCandidate candidate)
        {
            Clipboard.SetText(candidate.ImageUri.ToString());
            StatusText.Text = L("WebImageImport.CopyUrlDone");
        }

        /// <summary>
        /// Takes the slot as Copying, downloads the full image and places it on the clipboard. Load
        /// failures show the specific failure text, and a superseded copy writes nothing.
        /// </summary>
        private async Task CopyCandidateImageAsync(WebImageCandidate candidate)
        {
            if (IsBlockingUserAction)
            {
                return;
            }
            CancelCurrentOperation();
            var operationCts = new CancellationTokenSource();
            _operationCts = operationCts;
            long operationGeneration = _operationGeneration;
            SetBusy(true, L("WebImageImport.CopyingImage"), WebImageOperationKind.Copying);

            try
            {
                WebImageLoadResult result = await _crawlerService.LoadImageAsync(
                    candidate.ImageUri,
                    sourcePageUri: candidate.SourcePageUri,
                    cancellationToken: operationCts.Token);
                if (!IsOperationCurrent(operationGeneration, operationCts))
                {
                    return;
                }
                if (result.Image is null)
                {
                    StatusText.Text = BuildImageFailureText(result.Status);
                    return;
                }

                Clipboard.SetImage(result.Image);
                StatusText.Text = L("WebImageImport.CopyImageDone");
            }
            catch (OperationCanceledException)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.Cancelled");
                }
            }
            finally
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Downloads the raw bytes instead of a decoded bitmap, so the saved file keeps the
        /// server's original encoding. The save dialog opens only after the download succeeds.
        /// Cancelling the dialog restores the candidate-count status without writing anything.
        /// </summary>
        private async Task SaveCandidateAsAsync(WebImageCandidate candidate)
        {
            if (IsBlockingUserAction)
            {
                return;
            }
            CancelCurrentOperation();
            var operationCts = new CancellationTokenSource();
            _operationCts = operationCts;
            long operationGeneration = _operationGeneration;
            SetBusy(true, L("WebImageImport.SavingImage"), WebImageOperationKind.Saving);

            try
            {
                WebImageBytesResult downloadResult = await _crawlerService.DownloadImageBytesAsync(
                    candidate.ImageUri,
                    candidate.SourcePageUri,
                    operationCts.Token);
                if (!IsOperationCurrent(operationGeneration, operationCts))
                {
                    return;
                }
                if (!downloadResult.IsSuccess || downloadResult.Bytes is null)
                {
                    StatusText.Text = BuildImageFailureText(downloadResult.Status);
                    return;
                }

                // The file name comes from the URL path, with the content type used to choose an
                // extension when the path has none.
                string defaultFileName = BuildDefaultImageFileName(candidate.ImageUri, downloadResult.ContentType);
                var saveFileDialog = new SaveFileDialog
                {
                    Title = L("WebImageImport.SaveImageAs"),
                    FileName = defaultFileName,
                    Filter = L("FileDialog.ImageFiles") + "|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp|" + L("FileDialog.AllFiles") + "|*.*",
                    OverwritePrompt = true,
                    AddExtension = true
                };

                // The modal dialog runs while the slot is held as Saving, so card clicks and
                // buttons stay blocked until the write finishes.
                if (saveFileDialog.ShowDialog(this) != true)
                {
                    StatusText.Text = string.Format(L("WebImageImport.CandidateCountFormat"), Candidates.Count);
                    return;
                }

                await File.WriteAllBytesAsync(saveFileDialog.FileName, downloadResult.Bytes, operationCts.Token);
                if (!IsOperationCurrent(operationGeneration, operationCts))
                {
                    return;
                }
                StatusText.Text = L("WebImageImport.SaveImageDone");
            }
            catch (OperationCanceledException)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.Cancelled");
                }
            }
            catch (Exception ex)
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    StatusText.Text = L("WebImageImport.SaveImageFailed");
                }
                AppLogService.Error("网页图片另存为失败。", ex);
            }
            finally
            {
                if (IsOperationCurrent(operationGeneration, operationCts))
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element; a CheckBox ancestor means the click
        /// belongs to the check box and not to the card.
        /// </summary>
        private static bool IsInsideCheckBox(DependencyObject? source)
        {
            DependencyObject? current = source;
            while (current is not null)
            {
                if (current is CheckBox)
                {
                    return true;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Marks the check box click handled so the routed event goes no further up the tree.
        /// </summary>
        private void CandidateCheckBox_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelCurrentOperation();
            Close();
        }

        /// <summary>
        /// _isClosed is set first so continuations that resume later see it, and SetBusy,
        /// RefreshUiState and the response builder do nothing. The lifetime source is cancelled
        /// before the browser is disposed, and handlers are detached only when CoreWebView2 was
        /// created.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _isClosed = true;
            _lifetimeCts.Cancel();
            CancelCurrentOperation();
            if (BrowserView.CoreWebView2 is not null)
            {
                BrowserView.CoreWebView2.SourceChanged -= BrowserView_SourceChanged;
                BrowserView.CoreWebView2.NavigationCompleted -= BrowserView_NavigationCompleted;
                BrowserView.CoreWebView2.DOMContentLoaded -= BrowserView_DOMContentLoaded;
                BrowserView.CoreWebView2.NavigationStarting -= BrowserView_NavigationStarting;
                BrowserView.CoreWebView2.NewWindowRequested -= BrowserView_NewWindowRequested;
                BrowserView.CoreWebView2.DownloadStarting -= BrowserView_DownloadStarting;
                BrowserView.CoreWebView2.PermissionRequested -= BrowserView_PermissionRequested;
                BrowserView.CoreWebView2.WebResourceRequested -= BrowserView_WebResourceRequested;
            }
            BrowserView.Dispose();
            _lifetimeCts.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Sets or clears the operation kind and re-applies control enablement. Clearing always
        /// sets None, whatever kind is passed. A null or blank status leaves the current status
        /// text unchanged. Does nothing after close, because the controls may already be torn down.
        /// </summary>
        private void SetBusy(
            bool busy,
            string? status = null,
            WebImageOperationKind operationKind = WebImageOperationKind.CandidateExtraction)
        {
            if (_isClosed)
            {
                return;
            }
            _operationKind = busy ? operationKind : WebImageOperationKind.None;
            bool blockUserAction = IsBlockingUserAction;
            UrlTextBox.IsEnabled = !blockUserAction;
            FetchButton.IsEnabled = !blockUserAction && _isWebViewReady;
            RescanButton.IsEnabled = !blockUserAction && _isWebViewReady;
            SelectAllButton.IsEnabled = !blockUserAction && Candidates.Count > 0;
            ClearSelectionButton.IsEnabled = !blockUserAction && Candidates.Count > 0;
            ApplyFooterImportButtonState(blockUserAction);

            if (!string.IsNullOrWhiteSpace(status))
            {
                StatusText.Text = status;
            }
        }

        /// <summary>
        /// Same enablement rules as SetBusy, plus switching between the empty-state text and the
        /// candidate list.
        /// </summary>
        private void RefreshUiState()
        {
            if (_isClosed)
            {
                return;
            }
            EmptyStateText.Visibility = Candidates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CandidateItemsControl.Visibility = Candidates.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            bool blockUserAction = IsBlockingUserAction;
            UrlTextBox.IsEnabled = !blockUserAction;
            FetchButton.IsEnabled = !blockUserAction && _isWebViewReady;
            RescanButton.IsEnabled = !blockUserAction && _isWebViewReady;
            SelectAllButton.IsEnabled = !blockUserAction && Candidates.Count > 0;
            ClearSelectionButton.IsEnabled = !blockUserAction && Candidates.Count > 0;
            ApplyFooterImportButtonState(blockUserAction);
        }

        /// <summary>
        /// IsEnabled depends only on whether candidates exist. During blocking operations, hit
        /// testing and focus are turned off, so the button cannot be clicked or focused while its
        /// enabled look is unchanged.
        /// </summary>
        private void ApplyFooterImportButtonState(bool blockUserAction)
        {
            bool hasCandidates = Candidates.Count > 0;
            ImportSelectedButton.IsEnabled = hasCandidates;
            ImportSelectedButton.IsHitTestVisible = hasCandidates && !blockUserAction;
            ImportSelectedButton.Focusable = hasCandidates && !blockUserAction;
        }

        /// <summary>
        /// Invalidates everything started earlier: the generation bump makes captured values stale,
        /// the approval is cleared, and the current token source is cancelled, disposed and
        /// released. Every operation calls this before installing its own token source.
        /// </summary>
        private void CancelCurrentOperation()
        {
            Interlocked.Increment(ref _operationGeneration);
            ClearApprovedNavigation();
            _operationCts?.Cancel();
            _operationCts?.Dispose();
            _operationCts = null;
        }

        /// <summary>
        /// True only while the window is open and loaded, the dispatcher is running, the generation
        /// is unchanged and, when given, the token source is still the installed one. Thumbnail
        /// callbacks pass only the generation.
        /// </summary>
        private bool IsOperationCurrent(
            long generation,
            CancellationTokenSource? operationCts = null)
        {
            return !_isClosed
                && IsLoaded
                && !Dispatcher.HasShutdownStarted
                && generation == _operationGeneration
                && (operationCts is null || ReferenceEquals(_operationCts, operationCts));
        }

        /// <summary>
        /// Prefers the tracked page URI and otherwise reads the browser's current Source, returning
        /// null when that is missing or fails the syntactic policy.
        /// </summary>
        private Uri? GetCurrentPageUri()
        {
            if (_currentPageUri is not null)
            {
                return _currentPageUri;
            }

            return TryCreateSafeHttpUri(BrowserView.CoreWebView2?.Source, out Uri? currentUri)
                ? currentUri
                : null;
        }

        private string BuildImageFailureText(WebImageLoadStatus status)
        {
            return status switch
            {
                WebImageLoadStatus.Timeout => L("WebImageImport.ImageTimeout"),
                WebImageLoadStatus.TooLarge => string.Format(L("WebImageImport.ImageTooLarge"), 20L),
                WebImageLoadStatus.UnsupportedFormat => L("WebImageImport.ImageUnsupported"),
                WebImageLoadStatus.DecodeFailed => L("WebImageImport.ImageDecodeFailed"),
                _ => L("WebImageImport.ImageFailed")
            };
        }

        private static string NormalizeUrlInput(string rawUrl)
        {
            string value = rawUrl.Trim();
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return string.IsNullOrWhiteSpace(value) ? value : $"https://{value}";
        }

        private static bool TryNormalizeCandidateUri(Uri pageUri, string? rawValue, out Uri? imageUri)
        {
            imageUri = null;
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            string value = rawValue.Trim().Trim('"', '\'');
            if (string.IsNullOrWhiteSpace(value)
                || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            // Relative resolution also covers protocol-relative values such as "//cdn.host/a.png",
            // which take the page's scheme.
            if (!Uri.TryCreate(pageUri, value, out Uri? absolute) || absolute is null || !IsSafeHttpUri(absolute))
            {
                return false;
            }

            var builder = new UriBuilder(absolute)
            {
                Fragment = string.Empty
            };
            imageUri = builder.Uri;
            return true;
        }

        /// <summary>
        /// Accepts only an absolute URI that passes the policy's syntactic check after trimming;
        /// null or whitespace input fails without parsing.
        /// </summary>
        private static bool TryCreateSafeHttpUri(string? rawUrl, out Uri? uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out Uri? candidate)
                || !IsSafeHttpUri(candidate))
            {
                return false;
            }

            uri = candidate;
            return true;
        }

        /// <summary>
        /// Only the synchronous syntactic check; the network validation (ValidateUriAsync) is done
        /// separately by callers that need it.
        /// </summary>
        private static bool IsSafeHttpUri(Uri uri)
        {
            return PublicNetworkAccessPolicy.IsSyntacticallyAllowed(uri);
        }

        private static string BuildDedupeKey(Uri uri)
        {
            return uri.GetLeftPart(UriPartial.Query);
        }

        /// <summary>
        /// Uses the last path segment when it has an extension, e.g. "/a/b/photo.jpg" gives
        /// "photo.jpg". Otherwise, as with "/a/b/", it falls back to "photoany-web-image" plus an
        /// extension guessed from the content type. Characters invalid in file names are then
        /// replaced with '_'.
        /// </summary>
        private static string BuildDefaultImageFileName(Uri imageUri, string? contentType)
        {
            string fileName = Path.GetFileName(imageUri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(fileName) || !Path.HasExtension(fileName))
            {
                fileName = $"photoany-web-image{GuessExtension(contentType)}";
            }

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            return fileName;
        }

        /// <summary>
        /// Matches the whole lowercased content type, so a value with parameters such as
        /// "image/jpeg; q=1", an unknown type or null all fall back to ".png".
        /// </summary>
        private static string GuessExtension(string? contentType)
        {
            return contentType?.ToLowerInvariant() switch
            {
                "image/jpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "image/bmp" => ".bmp",
                "image/webp" => ".webp",
                _ => ".png"
            };
        }

        /// <summary>
        /// Builds the script run by ExecuteScriptAsync. It gathers image URLs from og:image and
        /// twitter:image meta tags, image_src and image-preload links, img elements (current
        /// source, src and common lazy-load data attributes), srcset entries, picture sources and
        /// computed CSS background images.
        /// </summary>
        private static string BuildCollectImageCandidatesScript()
        {
            // The $$ raw string leaves single braces literal for JavaScript. In the script, each
            // srcset entry contributes its first token, values that fail to parse are silently
            // skipped, only http(s) URLs survive, fragments are dropped before de-duplication, and
            // output stops at 200 entries. The result is returned as a JSON string, which is why
            // the caller deserializes twice.
            return $$"""
(() => {
  const result = [];
  const seen = new Set();
  const maxCandidates = 200;
  const add = (rawUrl, kind) => {
    try {
      if (result.length >= maxCandidates) return;
      if (!rawUrl || typeof rawUrl !== 'string') return;
      const trimmed = rawUrl.trim();
      if (!trimmed || trimmed.startsWith('data:') || trimmed.startsWith('blob:') || trimmed.startsWith('javascript:')) return;
      const absoluteUrl = new URL(trimmed, document.baseURI).href;
      if (!/^https?:/i.test(absoluteUrl)) return;
      const key = absoluteUrl.split('#')[0];
      if (seen.has(key)) return;
      seen.add(key);
      result.push({ url: key, kind: kind || 'dom' });
    } catch (_) { }
  };

  const addSrcSet = (srcset, kind) => {
    if (!srcset || typeof srcset !== 'string') return;
    for (const part of srcset.split(',')) {
      const token = part.trim().split(/\s+/)[0];
      add(token, kind || 'srcset');
    }
  };

  for (const meta of document.querySelectorAll('meta[property="og:image"], meta[name="twitter:image"], meta[property="twitter:image"]')) {
    add(meta.getAttribute('content'), 'meta');
  }

  for (const link of document.querySelectorAll('link[rel="image_src"], link[rel="preload"][as="image"]')) {
    add(link.getAttribute('href'), 'link');
    addSrcSet(link.getAttribute('imagesrcset'), 'link-srcset');
  }

  for (const image of document.images) {
    add(image.currentSrc || image.src, 'img');
    add(image.getAttribute('src'), 'img-src');
    add(image.getAttribute('data-src'), 'data-src');
    add(image.getAttribute('data-original'), 'data-original');
    add(image.getAttribute('data-lazy-src'), 'data-lazy-src');
    add(image.getAttribute('data-actualsrc'), 'data-actualsrc');
    addSrcSet(image.getAttribute('srcset'), 'srcset');
  }

  for (const source of document.querySelectorAll('picture source, source[srcset]')) {
    addSrcSet(source.getAttribute('srcset'), 'source-srcset');
  }

  for (const element of document.querySelectorAll('[style], img, div, a, section, article, figure')) {
    const background = getComputedStyle(element).backgroundImage;
    if (!background || background === 'none') continue;
    for (const match of background.matchAll(/url\((['\"]?)(.*?)\1\)/g)) {
      add(match[2], 'background');
    }
  }

  return JSON.stringify(result);
})()
""";
        }
    }
}
