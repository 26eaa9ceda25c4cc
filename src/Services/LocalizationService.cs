/*
 * Translates UI text among Chinese, English, Japanese and Korean, either by key through TextPairs
 * or by matching already-displayed text against every known translation. ApplyToVisualTree walks
 * an element's visual and logical children plus context menus, and rewrites text, headers, content
 * and tooltips in place. An element's Tag can carry a localization key, opt the element out with
 * NoLocalize, or mark a fixed language combo item. SetCurrentLanguage stores the language and
 * notifies subscribers through LanguageChanged.
 */
using PhotoAny.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhotoAny.Services;

public static partial class LocalizationService
{
    public const string NoLocalizeTag = "NoLocalize";
    public const string LocalizeKeyPrefix = "loc:";

    private static AppLanguage _currentLanguage;
    private static readonly Dictionary<string, TextPair> TextPairs;

    /// <summary>
    /// Keyed by the Chinese text of a pair; supplies Japanese and Korean strings for pairs whose
    /// own Ja or Ko is null.
    /// </summary>
    private static readonly Dictionary<string, (string Ja, string Ko)> CjkFallbackByZh;

    /// <summary>
    /// Built on first use, after TextPairs and LooseTextPairs are filled, mapping each non-empty
    /// translation back to its pair.
    /// </summary>
    private static readonly Lazy<Dictionary<string, TextPair>> ReverseTextLookup;

    private static readonly Dictionary<string, TextPair> LooseTextPairs;

    public static AppLanguage CurrentLanguage => _currentLanguage;

    public static event Action<AppLanguage>? LanguageChanged;

    /// <summary>
    /// Sets the language without raising LanguageChanged, unlike SetCurrentLanguage.
    /// </summary>
    public static void Initialize(AppLanguage language)
    {
        _currentLanguage = language;
    }

    public static void SetCurrentLanguage(AppLanguage language)
    {
        // Setting the same language again is a no-op, so subscribers fire only on a real change.
        if (_currentLanguage == language)
        {
            return;
        }

        _currentLanguage = language;
        LanguageChanged?.Invoke(_currentLanguage);
    }

    public static bool UsesEnglishFallback(AppLanguage language)
    {
        return language == AppLanguage.English;
    }

    public static string Get(string key, AppLanguage language)
    {
        // Unknown keys come back unchanged, so a missing entry shows the key itself.
        if (!TextPairs.TryGetValue(key, out var pair))
        {
            return key;
        }

        return ResolveText(key, pair, language);
    }

    /// <summary>
    /// Works for text in any of the four languages, so already-translated UI can be switched again;
    /// text with no match is returned as is.
    /// </summary>
    public static string TranslateKnownText(string? text, AppLanguage language)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text!;
        }

        if (!ReverseTextLookup.Value.TryGetValue(text, out var pair))
        {
            return text;
        }

        return ResolveText(null, pair, language);
    }

    private static Dictionary<string, TextPair> BuildReverseTextLookup()
    {
        var lookup = new Dictionary<string, TextPair>(StringComparer.Ordinal);
        // Pairs from TextPairs go in first; because AddReverseEntry uses TryAdd, the first pair
        // added for a given string wins over any later duplicate, including one from
        // LooseTextPairs.
        foreach (var pair in TextPairs.Values)
        {
            AddReverseEntry(lookup, pair.Zh, pair);
            AddReverseEntry(lookup, pair.En, pair);
            AddReverseEntry(lookup, pair.Ja, pair);
            AddReverseEntry(lookup, pair.Ko, pair);
        }

        foreach (var pair in LooseTextPairs.Values)
        {
            AddReverseEntry(lookup, pair.Zh, pair);
            AddReverseEntry(lookup, pair.En, pair);
            AddReverseEntry(lookup, pair.Ja, pair);
            AddReverseEntry(lookup, pair.Ko, pair);
        }

        return lookup;
    }

    private static void AddReverseEntry(
        Dictionary<string, TextPair> lookup,
        string? text,
        TextPair pair)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        lookup.TryAdd(text, pair);
    }

    private static string ResolveText(string? key, TextPair pair, AppLanguage language)
    {
        // Chinese and English read their own field directly; Japanese and Korean fall back when
        // their field is null.
        return language switch
        {
            AppLanguage.ChineseSimplified => pair.Zh,
            AppLanguage.Japanese => pair.Ja ?? ResolveCjkFallback(pair, true),
            AppLanguage.Korean => pair.Ko ?? ResolveCjkFallback(pair, false),
            _ => pair.En
        };
    }

    private static string ResolveCjkFallback(TextPair pair, bool japanese)
    {
        // For example, a pair with Ja null asked for Japanese finds its Zh text in CjkFallbackByZh
        // and returns that entry's Ja; if the Zh text is not there, the English text is used.
        return CjkFallbackByZh.TryGetValue(pair.Zh, out var fallback)
            ? (japanese ? fallback.Ja : fallback.Ko)
            : pair.En;
    }

    public static bool HasKey(string key)
    {
        return TextPairs.ContainsKey(key);
    }

    public static void ApplyToVisualTree(DependencyObject root, AppLanguage language)
    {
        // The visual and logical trees share many nodes, so this set keeps each object from being
        // processed more than once.
        var visitedDependencyObjects = new HashSet<DependencyObject>();
        ApplyToDependencyObject(root, language, visitedDependencyObjects);
    }

    private static void ApplyToDependencyObject(
        DependencyObject root,
        AppLanguage language,
        HashSet<DependencyObject> visited)
    {
        if (!visited.Add(root))
        {
            return;
        }

        // Tagged elements and language picker items keep their text, but their children are still
        // visited below.
        if (!IsNoLocalize(root) && !IsFixedLanguageComboItem(root))
        {
            ApplyToElement(root, language);
        }

        if (root is FrameworkElement fe)
        {
            // A context menu is not part of its owner's visual tree, so it is handled explicitly
            // here.
            ApplyToContextMenu(fe.ContextMenu, language);
        }

        int visualChildrenCount;
        try
        {
            // WPF throws for objects that are not Visual or Visual3D, such as content elements;
            // they are treated as having no visual children and reached only through the logical
            // tree.
            visualChildrenCount = VisualTreeHelper.GetChildrenCount(root);
        }
        catch (InvalidOperationException)
        {
            visualChildrenCount = 0;
        }

        for (var index = 0; index < visualChildrenCount; index++)
        {
            ApplyToDependencyObject(VisualTreeHelper.GetChild(root, index), language, visited);
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependencyObject)
            {
                ApplyToDependencyObject(dependencyObject, language, visited);
            }
        }
    }

    public static void ApplyToContextMenu(ContextMenu? contextMenu, AppLanguage language)
    {
        if (contextMenu is null)
        {
            return;
        }

        ApplyToItemCollection(contextMenu.Items, language);
    }

    private static void ApplyToElement(DependencyObject element, AppLanguage language)
    {
        // A Tag key that exists in TextPairs takes precedence; text matching below runs only when
        // there is no such key or no case matched it.
        if (TryGetLocalizationKey(element, out var explicitKey)
            && ApplyLocalizedValue(element, explicitKey, language))
        {
            return;
        }

        switch (element)
        {
            case TextBlock textBlock:
                textBlock.Text = TranslateKnownText(textBlock.Text, language);
                break;
            case Button button when button.Content is string buttonText:
                button.Content = TranslateKnownText(buttonText, language);
                break;
            // This case has to come before ContentControl because HeaderedContentControl derives
            // from it and the header, not the content, is the translated text.
            case HeaderedContentControl headeredControl when headeredControl.Header is string header:
                headeredControl.Header = TranslateKnownText(header, language);
                break;
            case ContentControl contentControl when contentControl.Content is string content:
                contentControl.Content = TranslateKnownText(content, language);
                break;
        }

        if (element is FrameworkElement frameworkElement)
        {
            if (frameworkElement.ToolTip is string tooltip)
            {
                frameworkElement.ToolTip = TranslateKnownText(tooltip, language);
            }
        }
    }

    /// <summary>
    /// Case order matters: the first matching type gets the localized string, and any other
    /// FrameworkElement with a key receives it as its ToolTip.
    /// </summary>
    private static bool ApplyLocalizedValue(DependencyObject element, string key, AppLanguage language)
    {
        var localized = Get(key, language);

        switch (element)
        {
            case TextBlock textBlock:
                textBlock.Text = localized;
                return true;
            case MenuItem menuItem:
                menuItem.Header = localized;
                return true;
            // Content that is some other object, such as a panel, is left alone and the element
            // falls through to later cases.
            case Button button when button.Content is null or string:
                button.Content = localized;
                return true;
            case HeaderedContentControl headeredControl:
                headeredControl.Header = localized;
                return true;
            case ContentControl contentControl when contentControl.Content is null or string:
                contentControl.Content = localized;
                return true;
            case FrameworkElement frameworkElement:
                frameworkElement.ToolTip = localized;
                return true;
        }

        return false;
    }

    /// <summary>
    /// Non-MenuItem entries such as separators are skipped, and submenus are walked even under a
    /// NoLocalize parent.
    /// </summary>
    private static void ApplyToItemCollection(ItemCollection items, AppLanguage language)
    {
        foreach (var item in items)
        {
            if (item is not MenuItem menuItem)
            {
                continue;
            }

            if (!IsNoLocalize(menuItem))
            {
                if (TryGetLocalizationKey(menuItem, out var contextMenuKey))
                {
                    menuItem.Header = Get(contextMenuKey, language);
                }
                else if (menuItem.Header is string header)
                {
                    menuItem.Header = TranslateKnownText(header, language);
                }
            }

            ApplyToItemCollection(menuItem.Items, language);
        }
    }

    private static bool IsFixedLanguageComboItem(DependencyObject element)
    {
        if (element is not ComboBoxItem { Tag: string tag })
        {
            return false;
        }

        // Culture tags are compared case-insensitively, so "EN-us" also counts as fixed.
        return tag.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("en-US", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("ja-JP", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("ko-KR", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNoLocalize(DependencyObject element)
    {
        return element is FrameworkElement { Tag: string tag }
            && string.Equals(tag, NoLocalizeTag, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetLocalizationKey(DependencyObject element, out string key)
    {
        key = string.Empty;
        if (element is not FrameworkElement { Tag: string tag })
        {
            return false;
        }

        // Both "loc:Save" and "Save" yield the candidate key "Save"; the prefix is optional and
        // matched case-sensitively.
        var candidate = tag.StartsWith(LocalizeKeyPrefix, StringComparison.Ordinal)
            ? tag[LocalizeKeyPrefix.Length..]
            : tag;
        // A Tag used for other purposes is not treated as a key unless it names an existing entry.
        if (!TextPairs.ContainsKey(candidate))
        {
            return false;
        }

        key = candidate;
        return true;
    }
}
