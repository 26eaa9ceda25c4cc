/*
 * Checks LocalizationService lookups and that its tables cover the program. Get and
 * TranslateKnownText are tested across languages and with unknown input, which comes back
 * unchanged. The coverage test walks the source tree found by FindSourceRoot, gathers dotted key
 * literals from C# files and loc: tags from C# and XAML, and asks HasKey about each one. It then
 * reads the private TextPairs and LooseTextPairs tables by reflection and requires each entry's Ja
 * and Ko text to be non-blank with the same placeholders as En. Every gap goes into one sorted
 * set, so a single failure lists all the missing keys.
 */
using System.Text.RegularExpressions;
using PhotoAny.Models;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

public class LocalizationTests
{
    [Fact]
    public void Get_SwitchesWithTheLanguage_AndReturnsAnUnknownKey()
    {
        var zh = LocalizationService.Get("Buttons.Cancel", AppLanguage.ChineseSimplified);
        var en = LocalizationService.Get("Buttons.Cancel", AppLanguage.English);

        Assert.Equal("Cancel", en);
        Assert.NotEqual(en, zh);
        // Checking the Unicode block of the script avoids depending on exact translations.
        Assert.Matches(@"\p{IsCJKUnifiedIdeographs}", zh);
        Assert.Matches(@"\p{IsKatakana}", LocalizationService.Get("Buttons.Cancel", AppLanguage.Japanese));
        Assert.Matches(@"\p{IsHangulSyllables}", LocalizationService.Get("Buttons.Cancel", AppLanguage.Korean));
        // An unknown key comes back as the key itself, not as an empty string or an exception.
        Assert.Equal("No.Such.Key", LocalizationService.Get("No.Such.Key", AppLanguage.English));
    }

    [Fact]
    public void TranslateKnownText_TranslatesXamlPhrases_AndLeavesUnknownText()
    {
        var zh = LocalizationService.TranslateKnownText("Import images", AppLanguage.ChineseSimplified);

        Assert.NotEqual("Import images", zh);
        // Chinese text translated to English gives the English phrase back, so lookup also works
        // from a non-English phrase.
        Assert.Equal("Import images", LocalizationService.TranslateKnownText(zh, AppLanguage.English));
        Assert.Equal("Not a phrase of the program", LocalizationService.TranslateKnownText("Not a phrase of the program", AppLanguage.ChineseSimplified));
    }

    [Fact]
    public void EveryKeyLiteralInTheSources_HasAnEntry()
    {
        var src = FindSourceRoot();
        // Keys are dotted names such as "Buttons.Cancel"; style keys ("PhotoAny.Button.Primary") and
        // the shell's COM name are the only other literals of that shape.
        var keyLiteral = new Regex(@"""([A-Z][A-Za-z0-9]*(?:\.[A-Z][A-Za-z0-9]*)+)""");
        // loc: tags are matched in both C# and XAML text.
        var locTag = new Regex(@"""loc:([^""]+)""");
        var missing = new SortedSet<string>();
        // Files under obj and bin folders are skipped, so generated build output is not scanned.
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(path => path.EndsWith(".cs") || path.EndsWith(".xaml"))
                     .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                                    && !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            // Line comments are removed first so that a key mentioned in a comment does not count.
            // The tables file, which holds the entries themselves, is not scanned for key
            // literals.
            var keys = file.EndsWith(".cs") && !file.EndsWith("LocalizationService.Tables.cs")
                ? keyLiteral.Matches(Regex.Replace(text, @"//[^\n]*", string.Empty))
                : Enumerable.Empty<Match>();
            foreach (Match match in keys.Concat(locTag.Matches(text)))
            {
                var key = match.Groups[1].Value;
                // Style keys and the shell's COM name have the key shape but are not looked up, so
                // they are excluded.
                if (!key.StartsWith("PhotoAny.") && key != "Shell.Application" && !LocalizationService.HasKey(key))
                {
                    missing.Add($"{Path.GetFileName(file)}: {key}");
                }
            }
        }

        // Every keyed pair and loose phrase carries Japanese and Korean text with the English
        // text's placeholders, so a Format call never meets a missing argument.
        var placeholder = new Regex(@"\{\d+\}");
        foreach (var table in new[] { "TextPairs", "LooseTextPairs" })
        {
            // Reflection reads the private static tables, and each value is read through its En,
            // Ja and Ko properties by name. A renamed table or property makes the null-forgiving
            // accesses throw.
            var pairs = (System.Collections.IDictionary)typeof(LocalizationService)
                .GetField(table, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            foreach (System.Collections.DictionaryEntry entry in pairs)
            {
                // Placeholders are sorted and joined, so their order in the sentence does not
                // matter. En with {1} before {0} and Ja with {0} before {1} both give "{0},{1}".
                // Repeats count, so a placeholder used twice in English must appear twice in the
                // translation.
                var english = string.Join(",", placeholder.Matches((string)entry.Value!.GetType().GetProperty("En")!.GetValue(entry.Value)!).Select(m => m.Value).Order());
                foreach (var language in new[] { "Ja", "Ko" })
                {
                    var text = entry.Value.GetType().GetProperty(language)!.GetValue(entry.Value) as string;
                    if (string.IsNullOrWhiteSpace(text) || string.Join(",", placeholder.Matches(text).Select(m => m.Value).Order()) != english)
                    {
                        missing.Add($"{table} {language}: {entry.Key}");
                    }
                }
            }
        }

        Assert.Empty(missing);
    }

    internal static string FindSourceRoot()
    {
        // Walks up from the test binaries' folder to the first ancestor whose src folder holds
        // Program.csproj.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "src");
            if (File.Exists(Path.Combine(candidate, "Program.csproj")))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("src/Program.csproj not found above the test folder.");
    }
}
