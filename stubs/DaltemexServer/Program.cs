// A STAND-IN for the Daltemex API server, not the real service. It speaks exactly what
// src/AI/DaltemexApiClient.cs sends and reads, and computes each answer from its input with plain
// rules: it neither corrects like the real service, nor translates, nor transcribes.
// Start: dotnet run --project stubs/DaltemexServer --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/v1/config", () => Results.Json(new { schemaVersion = 1 }));

app.MapPost("/v1/correct/text", (JsonObject body) =>
{
    var text = body["text"]?.GetValue<string>() ?? "";
    if (string.IsNullOrWhiteSpace(text)) return InvalidRequest("text is empty.");
    if (text.Any(c => c > '\u007F' && char.IsLetter(c)))
    {
        bool vietnamese = text.Any(c => "ăâđêôơưĂÂĐÊÔƠƯ".Contains(c) || c is >= '\u1EA0' and <= '\u1EF9');
        return Answer("translated", StripDiacritics(text), "Stand-in translation: the text without its diacritics.",
            vietnamese ? "vi" : "other");
    }
    var fixes = new List<string>();
    var fixedText = Fix(text, Regex.Replace(text, " {2,}", " "), "collapsed repeated spaces", fixes);
    fixedText = Fix(fixedText, Regex.Replace(fixedText, @"\bi\b", "I"), "wrote \"I\" as a capital", fixes);
    fixedText = Fix(fixedText, fixedText.Length > 0 ? char.ToUpperInvariant(fixedText[0]) + fixedText[1..] : fixedText,
        "capitalised the first letter", fixes);
    var trimmed = fixedText.TrimEnd();
    fixedText = Fix(fixedText, trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? fixedText : trimmed + ".",
        "ended the sentence with a full stop", fixes);
    return fixes.Count == 0
        ? Answer("unchanged", text, "No mechanical fix needed.", "en")
        : Answer("corrected", fixedText, "Stand-in fixes: " + string.Join("; ", fixes) + ".", "en");
});

app.MapPost("/v1/correct/speech", async (HttpRequest request) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var wav = buffer.ToArray();
    if (wav.Length < 44 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        return InvalidRequest("The body is not a RIFF/WAVE file.");
    int fmt = wav.AsSpan().IndexOf("fmt "u8), data = wav.AsSpan().IndexOf("data"u8);
    if (fmt < 0 || data < 0 || data + 8 > wav.Length) return InvalidRequest("The WAVE file has no fmt or data chunk.");
    int format = BitConverter.ToInt16(wav, fmt + 8), byteRate = BitConverter.ToInt32(wav, fmt + 16);
    int bits = BitConverter.ToInt16(wav, fmt + 22);
    var samples = wav.AsSpan(data + 8, Math.Min(BitConverter.ToInt32(wav, data + 4), wav.Length - data - 8));
    double seconds = (double)samples.Length / Math.Max(1, byteRate);
    if (format == 1 && bits == 16)
    {
        // Sound is counted in 10 ms frames whose loudest sample stands clear of silence.
        int frameBytes = Math.Max(2, byteRate / 100 / 2 * 2), loudFrames = 0;
        for (int i = 0; i + 1 < samples.Length; i += frameBytes)
        {
            int peak = 0;
            for (int j = i; j + 1 < Math.Min(i + frameBytes, samples.Length); j += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(samples[j..])));
            if (peak > 1000) loudFrames++;
        }
        if (loudFrames == 0) return Results.Json(new { status = "unclear", meta = new { model = "stand-in" } });
        seconds = loudFrames / 100.0;
    }
    var heard = string.Format(CultureInfo.InvariantCulture, "(The stand-in heard {0:0.0} seconds of sound.)", seconds);
    return Results.Json(new
    {
        status = "unchanged", suggestion = heard, explanation = "The stand-in does not transcribe.",
        detectedLanguage = "en", transcript = heard, meta = new { model = "stand-in" },
    });
});

app.Run();

static string Fix(string before, string after, string what, List<string> fixes)
{
    if (after != before) fixes.Add(what);
    return after;
}

static IResult Answer(string status, string suggestion, string explanation, string detectedLanguage) =>
    Results.Json(new { status, suggestion, explanation, detectedLanguage, meta = new { model = "stand-in" } });

static IResult InvalidRequest(string message) =>
    Results.Json(new { error = new { code = "invalid_request", message } }, statusCode: 400);

static string StripDiacritics(string text)
{
    var sb = new StringBuilder(text.Length);
    foreach (var c in text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD))
        if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
    return sb.ToString().Normalize(NormalizationForm.FormC);
}
