using Daltemex.Core.Settings;
using Daltemex.Core.Text;

namespace Daltemex.Core.AI;

/// <summary>
/// CacheKey joins fields with U+001F so adjacent values can't run together into another key.
/// LanguageHint is left out, so hints don't split cache entries.
/// </summary>
public sealed record CoachRequest(
    string Text,
    DetectedLanguage LanguageHint,
    WritingTone Tone,
    string ExplanationLanguage = "English",
    string PracticeLanguage = "English")
{
    /// <summary>Unique per request, including which language the explanation is written in and
    /// which language the reformulation is for — so changing either re-coaches.</summary>
    public string CacheKey => $"{Tone}\u001F{ExplanationLanguage}\u001F{PracticeLanguage}\u001F{Text}";

    public static CoachRequest From(string text, DetectedLanguage hint, AppSettings s) =>
        new(text, hint, s.Tone, s.ExplanationLanguage, s.PracticeLanguage);
}
