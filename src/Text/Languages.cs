namespace Daltemex.Core.Text;

/// <summary>Language names, as the settings hold them, to their ISO 639-1 codes.</summary>
public static class Languages
{
    private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = "en",
        ["Vietnamese"] = "vi",
        ["Korean"] = "ko",
        ["Japanese"] = "ja",
        ["Chinese"] = "zh",
        ["French"] = "fr",
        ["German"] = "de",
        ["Spanish"] = "es",
    };

    /// <summary>The code for a known name; an unknown name passes through, trimmed.</summary>
    public static string CodeOf(string name) =>
        Codes.TryGetValue(name.Trim(), out var code) ? code : name.Trim();

    /// <summary>Always a code from the table: "en" for an unknown name.</summary>
    public static string ExplanationCodeOf(string name) =>
        Codes.TryGetValue(name.Trim(), out var code) ? code : "en";
}
