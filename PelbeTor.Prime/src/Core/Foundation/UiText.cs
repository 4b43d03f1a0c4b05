using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Bilingual text: Spanish is the text as written; in English, fixed phrases come from the table
/// UiText.en.tsv that ships with the code, and text with no entry stays as written.
/// </summary>
public static partial class UiText
{
    private static string language = "es";
    private static readonly Lazy<(Dictionary<string, string> Exact, Dictionary<string, string> Masked)> table = new(Load);

    public static event Action? LanguageChanged;

    /// <summary>"es" or "en".</summary>
    public static string Language
    {
        get => language;
        set
        {
            if (value is not ("es" or "en")) throw new ArgumentException("Idioma no admitido: " + value);
            if (value == language) return;
            language = value; LanguageChanged?.Invoke();
        }
    }

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "es" ? "es-ES" : "en-GB");

    public static string T(string spanish) => TranslateDisplay(spanish, Language);

    /// <summary>Translates the template, then formats it in the language's culture.</summary>
    public static string F(FormattableString text)
    {
        string format = Language == "en" && table.Value.Exact.TryGetValue(text.Format, out var english) ? english : text.Format;
        return string.Format(Culture, format, text.GetArguments());
    }

    public static string TranslateDisplay(string text) => TranslateDisplay(text, Language);

    /// <summary>Whole text first, then with its numbers masked, then line by line.</summary>
    public static string TranslateDisplay(string text, string language)
    {
        if (language != "en" || string.IsNullOrEmpty(text)) return text;
        if (table.Value.Exact.TryGetValue(text, out var exact)) return exact;
        var numbers = Number().Matches(text).Select(m => m.Value).ToArray(); int index = 0;
        if (numbers.Length > 0 && table.Value.Masked.TryGetValue(Number().Replace(text, _ => "{" + index++ + "}"), out var masked))
            return Placeholder().Replace(masked, m => numbers[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
        return text.Contains('\n') ? string.Join('\n', text.Split('\n').Select(line => TranslateDisplay(line, language))) : text;
    }

    private static (Dictionary<string, string>, Dictionary<string, string>) Load()
    {
        var exact = new Dictionary<string, string>(StringComparer.Ordinal); var masked = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("PelbeTor.Core.UiText.en.tsv") ?? throw new InvalidOperationException("Falta la tabla UiText.en.tsv.");
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var pair = line.Split('\t');
            if (pair.Length != 2) continue;
            string spanish = pair[0].Replace("\\n", "\n"), english = pair[1].Replace("\\n", "\n");
            exact[spanish] = english;
            // A template's holes, with or without a format, match the numbers of a finished text.
            if (Placeholder().IsMatch(spanish)) masked[Placeholder().Replace(spanish, m => "{" + m.Groups[1].Value + "}")] = Placeholder().Replace(english, m => "{" + m.Groups[1].Value + "}");
        }
        return (exact, masked);
    }

    [GeneratedRegex(@"[-+]?\d+(?:[.,]\d+)*(?:[eE][-+]?\d+)?%?")]
    private static partial Regex Number();

    [GeneratedRegex(@"\{(\d+)(?:[,:][^}]*)?\}")]
    private static partial Regex Placeholder();
}
