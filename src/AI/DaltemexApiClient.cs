/*
 * Sends typed text or recorded WAV speech to the Daltemex server's correction endpoints and turns
 * each reply into an AiOutcome; it also checks the connection with a GET of /config. Both public
 * request methods prepare a body factory and pass it to SendAsync. SendAsync reads the settings
 * again on every call, applies its own timeout linked to the caller's token, and sends the install
 * and client headers that NewRequest adds. Successful replies go to ParseResult, which maps the
 * server status onto CoachStatus. Failed replies go to MapError, which picks an error kind from
 * the body's error code or the HTTP status and works out a retry wait. Timeouts and transport
 * failures come back as failed outcomes, but the caller's own cancellation is rethrown.
 */
using Daltemex.Core.Settings;
using Daltemex.Core.Text;

namespace Daltemex.Core.AI;

/// <summary>
/// Speaks the Daltemex API's <c>/v1</c> endpoints and never talks to an AI provider.
/// </summary>
public sealed class DaltemexApiClient : IAiClient
{
    /// <summary>
    /// The default for AppSettings.ServerUrl; request paths such as /correct/text are appended to
    /// it.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.daltemex.example/v1";

    /// <summary>The longest text sent to the server. Longer text keeps its tail,
    /// which is what was written last.</summary>
    public const int MaxTextChars = 1000;

    public static readonly TimeSpan MaxSpeech = TimeSpan.FromSeconds(20);

    /// <summary>
    /// WAV payloads above this byte count fail as TooLarge before any request is made; a payload of
    /// exactly 1,500,000 bytes is still sent.
    /// </summary>
    public const int MaxSpeechBytes = 1_500_000;

    private readonly HttpClient _http;
    /// <summary>
    /// Invoked at the start of every request, so changes to the server URL, timeout or install id
    /// take effect on the next call.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Built once from the version passed in and sent as the X-DalteMex-Client header on every
    /// request.
    /// </summary>
    private readonly string _clientHeader;
    /// <summary>
    /// Drives both the timeout sources and the latency measurement, so tests can substitute a
    /// controllable clock.
    /// </summary>
    private readonly TimeProvider _time;

    public DaltemexApiClient(HttpClient http, Func<AppSettings> settings, string clientVersion,
        TimeProvider? time = null)
    {
        _http = http;
        _settings = settings;
        _clientHeader = "windows/" + clientVersion;
        _time = time ?? TimeProvider.System;
    }

    public Task<AiOutcome> GetSuggestionAsync(CoachRequest request, CancellationToken cancellationToken)
    {
        // Keeps the last MaxTextChars characters: a 1,200-character text sends characters 200
        // through 1199.
        var text = request.Text.Length <= MaxTextChars
            ? request.Text
            : request.Text[^MaxTextChars..];
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["text"] = text,
            ["targetLanguage"] = Languages.CodeOf(request.PracticeLanguage),
            ["tone"] = ToneCode(request.Tone),
            ["uiLanguage"] = Languages.ExplanationCodeOf(request.ExplanationLanguage),
        };
        // The factory serializes the JSON when SendAsync calls it, just after the request message
        // is created.
        return SendAsync("/correct/text", () =>
            new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
            speech: false, cancellationToken);
    }

    public Task<AiOutcome> GetSpeechSuggestionAsync(SpeechRequest request, CancellationToken cancellationToken)
    {
        // Checked before building the query, so oversized audio never reaches the network.
        if (request.Wav.Length > MaxSpeechBytes)
            return Task.FromResult(AiOutcome.Fail(
                AiErrorKind.TooLarge, TooLargeMessage(speech: true), default));
        // Only the targetLanguage value is URI-escaped. Duration is truncated to whole
        // milliseconds in invariant culture, so 3.4567 s becomes durationMs=3456.
        string query = string.Join('&',
            "targetLanguage=" + Uri.EscapeDataString(Languages.CodeOf(request.PracticeLanguage)),
            "tone=" + ToneCode(request.Tone),
            "uiLanguage=" + Languages.ExplanationCodeOf(request.ExplanationLanguage),
            "durationMs=" + ((long)request.Duration.TotalMilliseconds).ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        return SendAsync("/correct/speech?" + query, () =>
        {
            var content = new ByteArrayContent(request.Wav);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
            return content;
        }, speech: true, cancellationToken);
    }

    /// <summary>
    /// Uses RequestTimeoutSeconds with no extra allowance. Timeouts, unreachable hosts and
    /// malformed JSON become a failed result, while the caller's own cancellation still propagates.
    /// </summary>
    public async Task<ConnectionCheckResult> CheckConnectionAsync(CancellationToken ct)
    {
        var settings = _settings();
        using var timeout = new CancellationTokenSource(
            TimeSpan.FromSeconds(settings.RequestTimeoutSeconds), _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            var started = _time.GetTimestamp();
            using var msg = NewRequest(HttpMethod.Get, settings, "/config");
            using var resp = await _http.SendAsync(msg, linked.Token).ConfigureAwait(false);
            // Measured after the response arrives and before the body is parsed, so the reported
            // milliseconds cover the round trip only.
            double ms = _time.GetElapsedTime(started).TotalMilliseconds;
            if (!resp.IsSuccessStatusCode)
                return new ConnectionCheckResult(false, $"The Daltemex server answered {(int)resp.StatusCode}.");
            using var doc = System.Text.Json.JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false));
            // Success only needs a schemaVersion property on an object root; its value is not read.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("schemaVersion", out _)
                ? new ConnectionCheckResult(true, $"Connected to the Daltemex server ({ms:0} ms).")
                : new ConnectionCheckResult(false, "Unexpected answer from the Daltemex server.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when cancellation did not come from the caller's token, which in
            // practice means the timeout fired.
            return new ConnectionCheckResult(false, "The Daltemex server did not answer in time.");
        }
        catch (HttpRequestException)
        {
            return new ConnectionCheckResult(false, "Can't reach the Daltemex server. Check your internet connection.");
        }
        catch (System.Text.Json.JsonException)
        {
            return new ConnectionCheckResult(false, "Unexpected answer from the Daltemex server.");
        }
    }

    private HttpRequestMessage NewRequest(HttpMethod method, AppSettings settings, string path)
    {
        // Trimming the trailing slash keeps the path from doubling it: a ServerUrl ending in
        // "/v1/" plus "/config" gives ".../v1/config".
        var msg = new HttpRequestMessage(method, settings.ServerUrl.TrimEnd('/') + path);
        // TryAddWithoutValidation stores the values as given instead of parsing them as typed
        // headers.
        msg.Headers.TryAddWithoutValidation("X-DalteMex-Client", _clientHeader);
        msg.Headers.TryAddWithoutValidation("X-DalteMex-Install", settings.InstallId);
        return msg;
    }

    private async Task<AiOutcome> SendAsync(string path, Func<HttpContent> content,
        bool speech, CancellationToken ct)
    {
        var settings = _settings();
        // Speech gets ten extra seconds for upload and recognition: the default of 15 s becomes 25
        // s.
        var timeout = TimeSpan.FromSeconds(
            settings.RequestTimeoutSeconds + (speech ? 10 : 0));
        using var timeoutCts = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // Taken before sending, so every returned outcome, failures included, carries the elapsed
        // time since this point.
        var started = _time.GetTimestamp();
        using var msg = NewRequest(HttpMethod.Post, settings, path);
        msg.Content = content();
        HttpResponseMessage resp;
        string body;
        try
        {
            // ResponseContentRead buffers the whole body, so the linked timeout also covers the
            // download.
            resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseContentRead,
                linked.Token).ConfigureAwait(false);
            try
            {
                body = await resp.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            }
            catch
            {
                resp.Dispose();
                throw;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation — not a network failure to report.
            throw;
        }
        catch (OperationCanceledException)
        {
            // The caller did not cancel, so the timer ran out; this is reported as a timeout
            // rather than thrown.
            return AiOutcome.Fail(AiErrorKind.Timeout, "That took too long. Please try again.",
                _time.GetElapsedTime(started));
        }
        catch (HttpRequestException)
        {
            return AiOutcome.Fail(AiErrorKind.Network,
                "You seem to be offline. Check your connection.",
                _time.GetElapsedTime(started));
        }

        // A failed body read disposes resp before it is rethrown, so the failure returns above
        // leave nothing open.
        using (resp)
        {
            var latency = _time.GetElapsedTime(started);
            // Non-success replies still had their body read, because MapError looks for a JSON
            // error object in it.
            return resp.IsSuccessStatusCode
                ? ParseResult(body, speech, latency)
                : MapError(resp, body, speech, latency);
        }
    }

    /// <summary>Maps the server's <c>CorrectionResponse</c> body to an outcome. Reads the
    /// server's fields by name and ignores any it doesn't know.</summary>
    internal static AiOutcome ParseResult(string body, bool speech, TimeSpan latency)
    {
        // Static and internal, so reply mapping can be exercised without HTTP.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return AiOutcome.Fail(AiErrorKind.InvalidResponse,
                    "Unexpected answer from the Daltemex server.", latency);

            // Str returns "" for missing or non-string fields, so the Trim calls never see null.
            string status = Str(root, "status");
            string suggestion = Str(root, "suggestion").Trim();
            string why = Str(root, "explanation").Trim();
            // Null when transcript is absent or is not a string; only speech results keep it.
            string? heard = root.TryGetProperty("transcript", out var t)
                && t.ValueKind == System.Text.Json.JsonValueKind.String
                    ? t.GetString()!.Trim() : null;
            string? model = root.TryGetProperty("meta", out var meta)
                && meta.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? Str(meta, "model") : null;
            // A missing detectedLanguage reads as "" and maps to Unknown.
            DetectedLanguage detected = DetectedLanguageExtensions.FromCode(
                Str(root, "detectedLanguage"));

            // The server's status mapped onto the shared classification vocabulary.
            string? coachStatus = status switch
            {
                "corrected" => CoachStatus.Corrected,
                "translated" => CoachStatus.Translated,
                "unchanged" => CoachStatus.Correct,
                _ => null,
            };

            // Checked before the null test so that "unclear" is not reported as an invalid reply.
            // A known status with a blank suggestion also counts as unclear:
            // {"status":"corrected","suggestion":"  "} gives Unclear.
            if (status == "unclear" || (coachStatus is not null && suggestion.Length == 0))
                return AiOutcome.Fail(AiErrorKind.Unclear,
                    speech ? "Didn't catch that. Please try again."
                           : "Couldn't understand this text. Try writing a full sentence.",
                    latency);
            // Any other status, including a missing one, is treated as an invalid reply.
            if (coachStatus is null)
                return AiOutcome.Fail(AiErrorKind.InvalidResponse,
                    "Unexpected answer from the Daltemex server.", latency);

            // Changes are always empty here. Speech results without a transcript get "", and text
            // results get a null Transcript.
            var result = new CoachResult(
                detected, coachStatus, suggestion, why, Array.Empty<CoachChange>(),
                Transcript: speech ? heard ?? "" : null);
            // An empty model name is passed on as null.
            return AiOutcome.Ok(result, latency, string.IsNullOrEmpty(model) ? null : model);
        }
        catch (System.Text.Json.JsonException)
        {
            return AiOutcome.Fail(AiErrorKind.InvalidResponse,
                "Unexpected answer from the Daltemex server.", latency);
        }
    }

    private AiOutcome MapError(HttpResponseMessage resp, string body, bool speech, TimeSpan latency)
    {
        string? code = null, message = null;
        TimeSpan? retryFromBody = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                code = Str(err, "code");
                message = Str(err, "message").Trim();
                // The server's own message is kept only when it has 1 to 200 characters after
                // trimming; otherwise the fixed texts below are used.
                if (message.Length is 0 or > 200) message = null;
                if (err.TryGetProperty("retryAfter", out var ra)
                    && ra.ValueKind == System.Text.Json.JsonValueKind.Number
                    && ra.TryGetDouble(out var seconds))
                    retryFromBody = TimeSpan.FromSeconds(seconds);
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Not a JSON error body — status and headers below still apply.
        }

        // Precedence is the body's retryAfter seconds, then the Retry-After header delta, then the
        // header date minus now. A header date 30 s ahead gives 30 s.
        TimeSpan? retry = retryFromBody
            ?? (resp.Headers.RetryAfter?.Delta
                ?? (resp.Headers.RetryAfter?.Date is { } at ? at - _time.GetUtcNow() : null));
        // A header date in the past produces a negative wait; that and waits beyond 24 hours are
        // discarded.
        if (retry is { } r && (r < TimeSpan.Zero || r > TimeSpan.FromHours(24)))
            retry = null;

        // A non-empty error code in the body wins over the HTTP status. Without one, a 502 becomes
        // "internal" and a 404 becomes "invalid_request".
        string key = string.IsNullOrEmpty(code) ? resp.StatusCode switch
        {
            System.Net.HttpStatusCode.TooManyRequests => "rate_limited",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "payload_too_large",
            System.Net.HttpStatusCode.GatewayTimeout => "timeout",
            System.Net.HttpStatusCode.ServiceUnavailable => "busy",
            System.Net.HttpStatusCode.Unauthorized => "unauthorized",
            System.Net.HttpStatusCode.Forbidden => "blocked",
            _ => (int)resp.StatusCode >= 500 ? "internal" : "invalid_request",
        } : code;

        // A rate limit always carries a wait: 5 s when none is known, capped at two minutes, so
        // retryAfter 600 gives 2 min. "internal" and any unrecognized code fall through to
        // ServerError.
        return key switch
        {
            "rate_limited" => AiOutcome.Fail(AiErrorKind.RateLimited,
                "Too many requests. Please wait a moment.", latency,
                ClampRetry(retry ?? TimeSpan.FromSeconds(5))),

            "busy" => AiOutcome.Fail(AiErrorKind.Busy,
                "Daltemex is very busy, please try again later.", latency, retry),

            "blocked" or "forbidden" or "quota_exceeded" or "limit_reached" =>
                AiOutcome.Fail(AiErrorKind.Blocked,
                    message ?? (retry is { } w
                        ? "You've reached the limit for now. Try again in " + FormatWait(w) + "."
                        : "You've reached the limit for now. Please try again later."),
                    latency, retry),

            "timeout" => AiOutcome.Fail(AiErrorKind.Timeout,
                "That took too long. Please try again.", latency),

            "payload_too_large" => AiOutcome.Fail(AiErrorKind.TooLarge,
                TooLargeMessage(speech), latency),

            "unauthorized" => AiOutcome.Fail(AiErrorKind.Unauthorized,
                "The Daltemex server didn't accept this app. Please update Daltemex.", latency),

            "invalid_request" => AiOutcome.Fail(AiErrorKind.BadRequest,
                "The Daltemex server couldn't process this request.", latency),

            _ => AiOutcome.Fail(AiErrorKind.ServerError,
                message ?? "Couldn't get a result. Please try again.", latency),
        };
    }

    /// <summary>A limit with a sky-high wait shouldn't read as hours.</summary>
    private static TimeSpan ClampRetry(TimeSpan t) =>
        t > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : t;

    /// <summary>
    /// Rounds up in the largest fitting unit: 45.2 s gives "46 s", 90 s gives "2 min", and 3 h 10
    /// min gives "4 h". Retry is capped at 24 hours, so this yields at most "24 h".
    /// </summary>
    private static string FormatWait(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return $"{Math.Ceiling(t.TotalSeconds)} s";
        if (t.TotalHours < 1) return $"{Math.Ceiling(t.TotalMinutes)} min";
        return $"{Math.Ceiling(t.TotalHours)} h";
    }

    /// <summary>
    /// Used both for the local byte-limit check and for the server's payload_too_large reply.
    /// </summary>
    private static string TooLargeMessage(bool speech) => speech
        ? "That was too long. Say one sentence (up to 20 seconds)."
        : "That text is too long to check.";

    /// <summary>
    /// Every tone other than Professional is sent as "natural".
    /// </summary>
    private static string ToneCode(WritingTone tone) =>
        tone == WritingTone.Professional ? "professional" : "natural";

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
