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
