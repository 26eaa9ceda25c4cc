/*
 * Picks a light or dark color palette from an AppThemeMode and writes its colors into WPF resource
 * dictionaries under fixed keys. When the mode is neither Light nor Dark, it follows the Windows
 * app theme setting. ApplyToWindow writes the application dictionary and then the window's own
 * dictionary, so DynamicResource lookups at either level see the new colors. ApplyToElement and
 * ApplyToContextMenu do the same for other resource scopes. Brushes and the shadow effect that are
 * already unfrozen are changed in place rather than replaced, so elements already holding them
 * repaint. EnsureSystemThemeWatcher subscribes once to Windows preference changes and re-raises
 * them as SystemThemeChanged, leaving the re-apply to subscribers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PhotoAny.Models;

namespace PhotoAny.Services;

public static class ThemeService
{
    /// <summary>
    /// Lock object that guards the one-time subscription to system preference events.
    /// </summary>
    private static readonly object SystemThemeWatcherSync = new();
    /// <summary>
    /// Read without the lock as a fast path and set only inside the lock after subscribing. It is
    /// never reset, so the handler stays attached for the life of the process.
    /// </summary>
    private static bool _systemThemeWatcherStarted;

    /// <summary>
    /// Carries no arguments. Subscribers must call IsDarkTheme or one of the Apply methods again to
    /// pick up the new system state.
    /// </summary>
    public static event Action? SystemThemeChanged;

    /// <summary>
    /// Uses double-checked locking, so repeated or concurrent calls attach the preference handler
    /// at most once.
    /// </summary>
    public static void EnsureSystemThemeWatcher()
    {
        // Fast path: once the watcher is started, no lock is taken.
        if (_systemThemeWatcherStarted) return;

        lock (SystemThemeWatcherSync)
        {
            // Checked again under the lock because another thread may have subscribed between the
            // first check and taking the lock. Without this check the handler could be added twice
            // and SystemThemeChanged would fire twice per change.
            if (_systemThemeWatcherStarted) return;

            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _systemThemeWatcherStarted = true;
        }
    }

    /// <summary>
    /// Forwards only General-category preference changes. That category is not specific to the
    /// theme, so subscribers may be asked to re-apply when the theme did not change.
    /// </summary>
    private static void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (e.Category == Microsoft.Win32.UserPreferenceCategory.General)
            SystemThemeChanged?.Invoke();
    }

    /// <summary>
    /// 判断指定主题在当前系统状态下是否处于暗色视觉方案。
    /// </summary>
    public static bool IsDarkTheme(AppThemeMode mode)
        => mode switch
        {
            AppThemeMode.Light => false,
            AppThemeMode.Dark => true,
            _ => IsWindowsAppThemeDark()
        };

    /// <summary>
    /// 根据主题和颜色 token 返回标准十六进制颜色。
    /// </summary>
    public static string ColorFor(AppThemeMode mode, string token)
        => GetPalette(mode).Get(token);

    /// <summary>
    /// 将主题资源写入窗口级和应用级资源字典，供动态资源绑定立即刷新。
    /// </summary>
    public static void ApplyToWindow(Window window, AppThemeMode mode)
    {
        // The palette is resolved once per call. For modes that follow the system, this reads the
        // registry.
        var palette = GetPalette(mode);
        // The application-level dictionary is updated even when window is null. When there is no
        // current Application, the null check inside ApplyPaletteToResourceDictionary skips this
        // step.
        ApplyPaletteToResourceDictionary(Application.Current?.Resources, palette);
        if (window is null)
            return;

        // Attached on every call, before the window-level resources are written.
        WindowBoundsService.AttachDialogSizing(window);
        // The window's own dictionary gets the same entries, so its local keys do not shadow the
        // application values with stale colors.
        ApplyPaletteToResourceDictionary(window.Resources, palette);
        // Transparent windows keep their background so transparency still works. Opaque windows
        // get the palette background, for example #10141C in dark mode.
        if (!window.AllowsTransparency)
            window.Background = Brush(palette.Background);
    }

    /// <summary>
    /// 将主题资源应用到非窗口浮层或嵌入内容的资源范围。
    /// </summary>
    public static void ApplyToElement(DependencyObject? root, AppThemeMode mode)
    {
        // A null root is ignored without any error.
        if (root is null)
            return;

        var palette = GetPalette(mode);
        // Only FrameworkElement and FrameworkContentElement expose a Resources dictionary. Any
        // other DependencyObject matches neither case and is left unchanged.
        switch (root)
        {
            case FrameworkElement frameworkElement:
                ApplyPaletteToResourceDictionary(frameworkElement.Resources, palette);
                break;
            case FrameworkContentElement frameworkContentElement:
                ApplyPaletteToResourceDictionary(frameworkContentElement.Resources, palette);
                break;
        }
    }

    /// <summary>
    /// 刷新上下文菜单及已创建的菜单项资源。
    /// </summary>
    public static void ApplyToContextMenu(ContextMenu? contextMenu, AppThemeMode mode)
    {
        if (contextMenu is null)
            return;

        // Resources are written first so that templates inside the menu resolve the new keys. The
        // menu's own brushes are then set directly as local values.
        var palette = GetPalette(mode);
        ApplyPaletteToResourceDictionary(contextMenu.Resources, palette);
        contextMenu.Background = Brush(palette.Surface);
        contextMenu.BorderBrush = Brush(palette.BorderStrong);
        contextMenu.Foreground = Brush(palette.TextPrimary);
        // Only items already in the Items collection are visited. Objects that are neither
        // MenuItem nor Separator are skipped by ApplyMenuItemTheme.
        foreach (var item in contextMenu.Items)
            ApplyMenuItemTheme(item, palette);
    }

    /// <summary>
    /// 创建指定颜色的画刷。
    /// </summary>
    public static SolidColorBrush Brush(string color)
        => new(ParseColor(color));

    /// <summary>
    /// Any mode other than Light or Dark goes through IsWindowsAppThemeDark.
    /// </summary>
    private static ThemePalette GetPalette(AppThemeMode mode)
        => IsDarkTheme(mode) ? ThemePalette.Dark : ThemePalette.Light;

    /// <summary>
    /// A null dictionary is skipped. Every key below is written on each call, so one call fully
    /// refreshes a scope. Most entries go through SetBrush, a few go through SetColor, and the last
    /// step is the card shadow.
    /// </summary>
    private static void ApplyPaletteToResourceDictionary(ResourceDictionary? resources, ThemePalette palette)
    {
        if (resources is null)
            return;

        // The same primary colors are stored under both the prefixed keys and the bare keys.
        // Lookups by either name therefore resolve to the same values.
        SetBrush(resources, "PhotoAny.Color.Primary", palette.Primary);
        SetBrush(resources, "PhotoAny.Color.PrimaryHover", palette.PrimaryHover);
        SetBrush(resources, "PhotoAny.Color.PrimaryPressed", palette.PrimaryPressed);
        SetBrush(resources, "PhotoAny.Color.PrimaryLight", palette.PrimaryLight);
        SetBrush(resources, "PhotoAny.Color.PrimarySubtle", palette.PrimarySubtle);
        SetBrush(resources, "PhotoAny.Color.PrimaryBorder", palette.PrimaryBorder);
        SetBrush(resources, "Primary", palette.Primary);
        SetBrush(resources, "PrimaryHover", palette.PrimaryHover);
        SetBrush(resources, "PrimaryPressed", palette.PrimaryPressed);
        SetBrush(resources, "PrimaryLight", palette.PrimaryLight);
        SetBrush(resources, "PrimarySubtle", palette.PrimarySubtle);
        SetBrush(resources, "PrimaryBorder", palette.PrimaryBorder);
        SetBrush(resources, "Background", palette.Background);
        SetBrush(resources, "Surface", palette.Surface);
        SetBrush(resources, "SurfaceSubtle", palette.SurfaceSubtle);
        SetBrush(resources, "Border", palette.Border);
        SetBrush(resources, "TextPrimary", palette.TextPrimary);
        SetBrush(resources, "TextSecondary", palette.TextSecondary);
        SetBrush(resources, "TextMuted", palette.TextMuted);

        // Alias keys from here on map several names onto one palette entry. For example, PageBg
        // and PanelBg both take Background, and CardBg and SidebarBg both take Surface.
        SetBrush(resources, "PageBg", palette.Background);
        SetBrush(resources, "PanelBg", palette.Background);
        SetBrush(resources, "SidebarBg", palette.Surface);
        SetBrush(resources, "CardBg", palette.Surface);
        SetBrush(resources, "CardElevatedBg", palette.Surface);
        SetBrush(resources, "TextMain", palette.TextPrimary);
        SetBrush(resources, "TextSub", palette.TextSecondary);
        SetBrush(resources, "TextWeak", palette.TextMuted);
        SetBrush(resources, "IconBrush", palette.TextPrimary);
        SetBrush(resources, "BorderSoft", palette.Border);
        SetBrush(resources, "BorderStrong", palette.BorderStrong);
        SetBrush(resources, "Brand", palette.Primary);
        SetBrush(resources, "BrandDark", palette.PrimaryPressed);
        SetBrush(resources, "BrandSoft", palette.PrimaryLight);
        SetBrush(resources, "ProjectSelectedBg", palette.PrimarySubtle);
        SetBrush(resources, "ProjectSelectedSubText", palette.TextSecondary);
        SetBrush(resources, "BrandMuted", palette.PrimarySubtle);
        // Stored as a Color struct rather than a brush, for consumers that need a Color value.
        // SetColor always replaces the entry.
        SetColor(resources, "BrandMutedColor", palette.PrimarySubtle);
        SetBrush(resources, "BrandBorder", palette.PrimaryBorder);
        SetBrush(resources, "Muted", palette.SurfaceSubtle);
        SetBrush(resources, "Green", palette.Green);
        SetBrush(resources, "Info", palette.Info);
        SetBrush(resources, "Orange", palette.Orange);
        SetBrush(resources, "Gold", palette.Gold);
        SetBrush(resources, "Danger", palette.Danger);
        SetBrush(resources, "DangerSoft", palette.DangerSoft);
        SetBrush(resources, "DangerBorder", palette.DangerBorder);
        // A fixed white in both palettes. It does not come from the palette.
        SetBrush(resources, "OnAccent", "#FFFFFF");
        SetBrush(resources, "DangerHover", palette.DangerHover);
        SetBrush(resources, "DangerPressed", palette.DangerPressed);
        SetBrush(resources, "DangerPressedSoft", palette.DangerPressedSoft);
        SetBrush(resources, "WarnBg", palette.WarnBg);
        SetColor(resources, "WarnBgColor", palette.WarnBg);
        SetBrush(resources, "WarnBorder", palette.WarnBorder);
        SetBrush(resources, "WarnText", palette.WarnText);
        SetBrush(resources, "ToastBg", palette.PrimarySubtle);
        SetColor(resources, "ToastBgColor", palette.PrimarySubtle);
        SetBrush(resources, "ToastBorder", palette.PrimaryBorder);
        SetBrush(resources, "ToastText", palette.PrimaryPressed);
        // ToastBackgroundBrush and ToastTextBrush repeat the ToastBg and ToastText values under
        // second names.
        SetBrush(resources, "ToastBackgroundBrush", palette.PrimarySubtle);
        SetBrush(resources, "ToastTextBrush", palette.PrimaryPressed);
        SetBrush(resources, "ToastSuccessAccent", palette.Green);
        SetBrush(resources, "ToastInfoAccent", palette.Info);
        SetBrush(resources, "ToastWarningAccent", palette.Orange);
        SetBrush(resources, "ToastErrorAccent", palette.Danger);
        SetBrush(resources, "SwitchOffBg", palette.SwitchOffBg);
        SetBrush(resources, "SwitchThumb", palette.SwitchThumb);
        SetBrush(resources, "ScrollThumb", palette.ScrollThumb);
        SetBrush(resources, "ScrollThumbHover", palette.ScrollThumbHover);
        SetBrush(resources, "CanvasDecorBg", palette.Surface);
        SetBrush(resources, "CanvasDecorSoft", palette.PrimarySubtle);
        SetBrush(resources, "OverlayDim", palette.OverlayDim);
        SetBrush(resources, "OverlayMaskBrush", palette.OverlayDim);
        SetBrush(resources, "OverlaySelectionStrokeBrush", palette.Primary);
        SetBrush(resources, "OverlaySelectionFillBrush", palette.PrimarySelectionFill);
        SetBrush(resources, "OverlayToolbarBackgroundBrush", palette.Surface);
        SetBrush(resources, "OverlayToolbarTextBrush", palette.TextPrimary);
        SetBrush(resources, "OverlayToolbarBorderBrush", palette.PrimaryBorder);
        SetBrush(resources, "ReferenceWindowBorderBrush", palette.Border);
        SetBrush(resources, "ReferenceWindowSelectedBorderBrush", palette.Primary);
        SetBrush(resources, "ReferenceWindowToolbarBackgroundBrush", palette.Surface);

        // The shadow follows the same update-in-place-or-replace rule as the brushes.
        SetShadowEffect(resources, palette);
    }

    /// <summary>
    /// If the key already holds an unfrozen SolidColorBrush, only its Color is changed. Every
    /// element using that brush instance then repaints, including those bound with StaticResource.
    /// Otherwise a new brush is stored. Only DynamicResource lookups see a replaced entry;
    /// StaticResource holders keep the old brush.
    /// </summary>
    private static void SetBrush(ResourceDictionary resources, string key, string color)
    {
        // Frozen brushes cannot be modified, so they fall through and are replaced. Brushes
        // created by Brush are not frozen, so after the first apply to a dictionary, later applies
        // mutate the same instance.
        if (resources.Contains(key) && resources[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            existing.Color = ParseColor(color);
            return;
        }

        resources[key] = Brush(color);
    }

    /// <summary>
    /// Color is a value type, so there is no instance to update in place and the entry is
    /// overwritten each time.
    /// </summary>
    private static void SetColor(ResourceDictionary resources, string key, string color)
        => resources[key] = ParseColor(color);

    private static void SetShadowEffect(ResourceDictionary resources, ThemePalette palette)
    {
        // An existing unfrozen DropShadowEffect has all four values updated so that elements
        // already using it change with the theme. A missing or frozen one is replaced by a new
        // effect.
        if (resources.Contains("CardShadow") && resources["CardShadow"] is System.Windows.Media.Effects.DropShadowEffect existing && !existing.IsFrozen)
        {
            existing.Color = ParseColor(palette.ShadowColor);
            existing.Opacity = palette.ShadowOpacity;
            existing.BlurRadius = palette.ShadowBlurRadius;
            existing.ShadowDepth = palette.ShadowDepth;
            return;
        }

        resources["CardShadow"] = CreateShadowEffect(palette);
    }

    /// <summary>
    /// Clears the local Foreground, Background and BorderBrush values so each item falls back to
    /// its style and the resource keys written above. The palette is only passed along to nested
    /// calls and is not read here.
    /// </summary>
    private static void ApplyMenuItemTheme(object item, ThemePalette palette)
    {
        switch (item)
        {
            case MenuItem menuItem:
                menuItem.ClearValue(Control.ForegroundProperty);
                menuItem.ClearValue(Control.BackgroundProperty);
                menuItem.ClearValue(Control.BorderBrushProperty);
                // Recurses into submenu items, so nested MenuItem and Separator entries at any
                // depth are reset.
                foreach (var nested in menuItem.Items)
                    ApplyMenuItemTheme(nested, palette);
                break;
            case Separator separator:
                // Separators have only their background cleared.
                separator.ClearValue(Control.BackgroundProperty);
                break;
        }
    }

    /// <summary>
    /// Builds a new unfrozen effect from the palette. In the light palette this is #111827 at
    /// opacity 0.06, blur 14 and depth 1.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect CreateShadowEffect(ThemePalette palette)
        => new()
        {
            Color = ParseColor(palette.ShadowColor),
            Opacity = palette.ShadowOpacity,
            BlurRadius = palette.ShadowBlurRadius,
            ShadowDepth = palette.ShadowDepth
        };

    /// <summary>
    /// Accepts #RRGGBB and #AARRGGBB text. For example, "#22FF6A1A" yields alpha 0x22 over RGB
    /// FF6A1A. Text the converter cannot parse makes it throw, and this method does not catch it.
    /// </summary>
    private static Color ParseColor(string color)
        => (Color)ColorConverter.ConvertFromString(color);

    /// <summary>
    /// Reads the per-user Personalize key. An AppsUseLightTheme value of integer 0 means dark.
    /// </summary>
    private static bool IsWindowsAppThemeDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key gives a null value through the null-conditional call.
            var value = key?.GetValue("AppsUseLightTheme");
            // A missing value, or one that is not an int, counts as light.
            return value is int lightTheme && lightTheme == 0;
        }
        catch
        {
            // Any failure while reading the registry also counts as light.
            return false;
        }
    }

    /// <summary>
    /// Holds every color as hex text plus the numeric shadow settings. The two static instances are
    /// built positionally, so their argument order must match this parameter list.
    /// </summary>
    private sealed record ThemePalette(
        string Primary,
        string PrimaryHover,
        string PrimaryPressed,
        string PrimaryLight,
        string PrimarySubtle,
        string PrimaryBorder,
        string PrimarySelectionFill,
        string Background,
        string Surface,
        string SurfaceSubtle,
        string TextPrimary,
        string TextSecondary,
        string TextMuted,
        string Border,
        string BorderStrong,
        string Green,
        string Info,
        string Orange,
        string Gold,
        string Danger,
        string DangerSoft,
        string DangerBorder,
        string DangerHover,
        string DangerPressed,
        string DangerPressedSoft,
        string WarnBg,
        string WarnBorder,
        string WarnText,
        string SwitchOffBg,
        string SwitchThumb,
        string ScrollThumb,
        string ScrollThumbHover,
        string OverlayDim,
        string ShadowColor,
        double ShadowOpacity,
        double ShadowBlurRadius,
        double ShadowDepth)
    {
        /// <summary>
        /// The light palette uses white surfaces and dark text, with a faint shadow: opacity 0.06,
        /// blur 14, depth 1.
        /// </summary>
        public static readonly ThemePalette Light = new(
            "#FF6A1A",
            "#E95B10",
            "#D84F08",
            "#FFF1E8",
            "#FFF7F2",
            "#FFD4BD",
            "#22FF6A1A",
            "#F6F7F9",
            "#FFFFFF",
            "#FAFBFC",
            "#111827",
            "#6B7280",
            "#9CA3AF",
            "#E5E7EB",
            "#D1D5DB",
            "#16A34A",
            "#2563EB",
            "#F59E0B",
            "#F5A300",
            "#DC2626",
            "#FEF2F2",
            "#FCA5A5",
            "#B91C1C",
            "#991B1B",
            "#FEE2E2",
            "#FFF8E1",
            "#FFE08A",
            "#8A5A00",
            "#E5E7EB",
            "#FFFFFF",
            "#D1D5DB",
            "#9CA3AF",
            "#66000000",
            "#111827",
            0.06,
            14,
            1);

        /// <summary>
        /// The dark palette keeps the same Primary color as the light one. It uses a black shadow
        /// at opacity 0.28 with blur 24 and depth 4, so the shadow stays visible on dark surfaces.
        /// </summary>
        public static readonly ThemePalette Dark = new(
            "#FF6A1A",
            "#F9823C",
            "#D84F08",
            "#331A10",
            "#211510",
            "#6A3417",
            "#33FF6A1A",
            "#10141C",
            "#1C2330",
            "#161B25",
            "#F3F6FB",
            "#B1BBCB",
            "#7F8BA0",
            "#30394A",
            "#465267",
            "#38D996",
            "#60A5FA",
            "#F59E0B",
            "#F5A300",
            "#FF6B66",
            "#3A2222",
            "#7A3737",
            "#EF4444",
            "#DC2626",
            "#4A2323",
            "#2A3040",
            "#725122",
            "#FFD58A",
            "#384354",
            "#F3F6FB",
            "#505C72",
            "#6B7890",
            "#99000000",
            "#000000",
            0.28,
            24,
            4);

        /// <summary>
        /// Maps a token name to a palette color, with case-sensitive matching. Alias names resolve
        /// to the same entries used in ApplyPaletteToResourceDictionary. Any name not listed falls
        /// back to Surface. For example, Get("Unknown") on the dark palette returns "#1C2330".
        /// </summary>
        public string Get(string token)
            => token switch
            {
                "Primary" => Primary,
                "PrimaryHover" => PrimaryHover,
                "PrimaryPressed" => PrimaryPressed,
                "PrimaryLight" => PrimaryLight,
                "PrimarySubtle" => PrimarySubtle,
                "PrimaryBorder" => PrimaryBorder,
                "PrimarySelectionFill" => PrimarySelectionFill,
                "Background" => Background,
                "Surface" => Surface,
                "SurfaceSubtle" => SurfaceSubtle,
                "Border" => Border,
                "TextPrimary" => TextPrimary,
                "TextSecondary" => TextSecondary,
                "TextMuted" => TextMuted,
                "PageBg" => Background,
                "PanelBg" => Background,
                "SidebarBg" => Surface,
                "CardBg" => Surface,
                "CardElevatedBg" => Surface,
                "TextMain" => TextPrimary,
                "TextSub" => TextSecondary,
                "TextWeak" => TextMuted,
                "BorderSoft" => Border,
                "BorderStrong" => BorderStrong,
                "Brand" => Primary,
                "BrandDark" => PrimaryPressed,
                "BrandSoft" => PrimaryLight,
                "ProjectSelectedBg" => PrimarySubtle,
                "ProjectSelectedSubText" => TextSecondary,
                "BrandMuted" => PrimarySubtle,
                "BrandBorder" => PrimaryBorder,
                "Muted" => SurfaceSubtle,
                "Green" => Green,
                "Info" => Info,
                "Orange" => Orange,
                "Gold" => Gold,
                "Danger" => Danger,
                "DangerSoft" => DangerSoft,
                "DangerBorder" => DangerBorder,
                "WarnBg" => WarnBg,
                "WarnBorder" => WarnBorder,
                "WarnText" => WarnText,
                "ToastBg" => PrimarySubtle,
                "ToastBorder" => PrimaryBorder,
                "ToastText" => PrimaryPressed,
                "SwitchOffBg" => SwitchOffBg,
                "SwitchThumb" => SwitchThumb,
                "ScrollThumb" => ScrollThumb,
                "ScrollThumbHover" => ScrollThumbHover,
                "CanvasDecorBg" => Surface,
                "CanvasDecorSoft" => PrimarySubtle,
                "OverlayDim" => OverlayDim,
                "OverlayMaskBrush" => OverlayDim,
                "OverlaySelectionStrokeBrush" => Primary,
                "OverlaySelectionFillBrush" => PrimarySelectionFill,
                "OverlayToolbarBackgroundBrush" => Surface,
                "OverlayToolbarTextBrush" => TextPrimary,
                "OverlayToolbarBorderBrush" => PrimaryBorder,
                "ReferenceWindowBorderBrush" => Border,
                "ReferenceWindowSelectedBorderBrush" => Primary,
                "ReferenceWindowToolbarBackgroundBrush" => Surface,
                "ToastBackgroundBrush" => PrimarySubtle,
                "ToastTextBrush" => PrimaryPressed,
                "IconBrush" => TextPrimary,
                _ => Surface
            };
    }
}
