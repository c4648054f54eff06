using Daltemex.Core.Text;

namespace Daltemex.Core.Tests;

public class TextRuleTests
{
    [Theory]
    [InlineData("  Tôi\r\nkhông\rbiết \u200B ", "Tôi\nkhông\nbiết")]
    [InlineData("To\u0302i", "Tôi")]                     // decomposed marks composed (NFC)
    [InlineData("a\u00A0b\u2003c\u200Dd", "a b cd")]       // Unicode spaces, zero-width joiner
    [InlineData("Keep CASE.", "Keep CASE.")]
    public void Normalize_gives_one_string_per_draft(string raw, string expected) =>
        Assert.Equal(expected, TextNormalizer.Normalize(raw));

    [Theory]
    [InlineData("short text", 20, "short text")]
    [InlineData("alpha beta gamma", 9, "gamma")]          // the cut lands inside "beta"
    [InlineData("alpha beta gamma", 10, "beta gamma")]    // the cut lands on a word boundary
    [InlineData("abcdefghij", 4, "ghij")]                 // one unbroken word keeps its tail
    public void Extract_keeps_the_tail_from_a_word_boundary(string text, int max, string expected) =>
        Assert.Equal(expected, ContextExtractor.Extract(text, max));

    [Theory]
    [InlineData("hi", true)]
    [InlineData("Tôi", true)]
    [InlineData("", false)]
    [InlineData("12 345", false)]
    [InlineData("?!… :-)", false)]
    [InlineData(" a. ", false)]
    public void IsWorthProcessing_needs_two_letters(string text, bool expected) =>
        Assert.Equal(expected, ContextExtractor.IsWorthProcessing(text));

    [Theory]
    [InlineData("", DetectedLanguage.Unknown)]
    [InlineData("123 !?", DetectedLanguage.Unknown)]
    [InlineData("I think so", DetectedLanguage.English)]
    [InlineData("toi khong biet lam", DetectedLanguage.Vietnamese)]
    [InlineData("Tôi đi học", DetectedLanguage.Vietnamese)]
    [InlineData("mañana", DetectedLanguage.Other)]
    [InlineData("Tôi über", DetectedLanguage.Other)]
    [InlineData("안녕하세요", DetectedLanguage.Other)]
    [InlineData("Привет", DetectedLanguage.Other)]
    public void Detect_classifies_the_draft(string text, DetectedLanguage expected) =>
        Assert.Equal(expected, LanguageDetector.Detect(text));

    [Theory]
    [InlineData("my key is sk-abcdefghijklmnop1234", true)]
    [InlineData("AKIAABCDEFGHIJKLMNOP", true)]
    [InlineData("ghp_abcdefghijklmnopqrstuvwxyz0123", true)]
    [InlineData("xoxb-1234567890-abcdef", true)]
    [InlineData("AIzaSyA1234567890abcdefghijklmnopqrstu", true)]
    [InlineData("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0In0.dozjgNryP4J3jVmNHl0w5N", true)]
    [InlineData("-----BEGIN RSA PRIVATE KEY-----\nMIIE", true)]
    [InlineData("token 9f8e7d6c5b4a39281706f5e4d3c2b1a0ffee", true)]
    [InlineData("I will send the report tomorrow morning.", false)]
    [InlineData("write to jane.doe@example.com", false)]
    [InlineData("see https://example.com/blog/2024/how-to-write-better-emails", false)]
    [InlineData("antidisestablishmentarianismlongwordwithoutdigits", false)]
    public void ContainsSecret_spots_keys_not_prose(string text, bool expected) =>
        Assert.Equal(expected, SecretDetector.ContainsSecret(text));

    [Theory]
    [InlineData("English", "en", "en")]
    [InlineData(" vietnamese ", "vi", "vi")]
    [InlineData(" Klingon ", "Klingon", "en")]
    public void Language_names_map_to_codes(string name, string code, string explanationCode)
    {
        Assert.Equal(code, Languages.CodeOf(name));
        Assert.Equal(explanationCode, Languages.ExplanationCodeOf(name));
    }

    [Theory]
    [InlineData("en", DetectedLanguage.English)]
    [InlineData("EN-us", DetectedLanguage.English)]
    [InlineData("vi", DetectedLanguage.Vietnamese)]
    [InlineData("", DetectedLanguage.Unknown)]
    [InlineData("ko", DetectedLanguage.Other)]
    [InlineData("english", DetectedLanguage.Other)]
    public void FromCode_maps_the_servers_code(string code, DetectedLanguage expected) =>
        Assert.Equal(expected, DetectedLanguageExtensions.FromCode(code));
}
