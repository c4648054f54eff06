namespace Daltemex.Core.Text;

/// <summary>
/// A coarse, deterministic classification of the text currently visible in the
/// target editor. The classifier claims only three recognizable languages:
/// Vietnamese, English, and Other (everything else).
/// </summary>
public enum DetectedLanguage
{
    /// <summary>No text, or no Latin-script content to classify.</summary>
    Unknown = 0,

    /// <summary>Vietnamese, with or without diacritics.</summary>
    Vietnamese,

    /// <summary>English (or ASCII-only writing treated as English).</summary>
    English,

    /// <summary>Other language: text contains non-Latin/non-Vietnamese scripts (Korean, Japanese, Chinese, Arabic, ...) or extended diacritics.</summary>
    Other,
}

public static class DetectedLanguageExtensions
{
    /// <summary>
    /// The server's detectedLanguage code, without regard to case: "en" or "en-US" is English,
    /// "vi" Vietnamese, empty Unknown, any other code Other.
    /// </summary>
    public static DetectedLanguage FromCode(string code)
    {
        var primary = code.Trim().Split('-', '_')[0];
        if (primary.Length == 0) return DetectedLanguage.Unknown;
        if (primary.Equals("en", StringComparison.OrdinalIgnoreCase)) return DetectedLanguage.English;
        if (primary.Equals("vi", StringComparison.OrdinalIgnoreCase)) return DetectedLanguage.Vietnamese;
        return DetectedLanguage.Other;
    }
}
