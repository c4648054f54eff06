using System.Text.RegularExpressions;

namespace Daltemex.Core.Text;

/// <summary>
/// The coarse classification that <see cref="DetectedLanguage"/> describes.
/// </summary>
public static class LanguageDetector
{
    /// <summary>The letters Vietnamese adds to ASCII, in lower case.</summary>
    private const string VietnameseLetters =
        "ăâđêôơư" +
        "àáảãạằắẳẵặầấẩẫậèéẻẽẹềếểễệìíỉĩịòóỏõọồốổỗộờớởỡợùúủũụừứửữựỳýỷỹỵ";

    /// <summary>Common Vietnamese words as they are typed without diacritics.</summary>
    private static readonly HashSet<string> UnaccentedWords = new(StringComparer.Ordinal)
    {
        "toi", "khong", "biet", "lam", "duoc", "nhung", "mot", "nguoi", "chung", "minh", "ban",
        "cua", "nay", "voi", "cho", "roi", "chua", "nhieu", "dang", "muon", "den", "thi", "cung",
        "neu", "vay", "sao", "gi", "oi", "nhe", "anh", "chi", "em", "la", "va", "co", "di", "ve",
        "rat", "qua", "hom", "mai", "ngay", "dau", "nao", "da", "se",
    };

    public static DetectedLanguage Detect(string text)
    {
        bool anyLetter = false, vietnamese = false;
        foreach (var c in text)
        {
            if (!char.IsLetter(c)) continue;
            anyLetter = true;
            if (char.IsAscii(c)) continue;
            // Any letter beyond ASCII that Vietnamese doesn't use (another script, ñ, ü, ß, ç…).
            if (!VietnameseLetters.Contains(char.ToLowerInvariant(c))) return DetectedLanguage.Other;
            vietnamese = true;
        }
        if (!anyLetter) return DetectedLanguage.Unknown;
        if (vietnamese) return DetectedLanguage.Vietnamese;

        // Without diacritics: Vietnamese when common Vietnamese words make up most of the words.
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+");
        int common = words.Count(w => UnaccentedWords.Contains(w.Value));
        return common * 2 > words.Count ? DetectedLanguage.Vietnamese : DetectedLanguage.English;
    }
}
