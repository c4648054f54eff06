/*
 * Tests how the API client turns each HTTP answer from a FakeServer into an AiOutcome or a
 * ConnectionCheckResult. Most tests set the rig's Server.Answer to one canned response and then
 * make a single call through AnswerWith. Each InlineData row is one case of the mapping, giving
 * the status and body in and the kind, message or wait expected out. The timing tests use the
 * rig's fake clock, so timeouts and Retry-After dates are measured against a time the test
 * controls rather than the wall clock.
 */
using System.Net.Http.Headers;
using Daltemex.Core.AI;
using Daltemex.Core.Text;

namespace Daltemex.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Makes the server return the given response for any request, then sends one request. That is
    /// a text request, or a speech request with a 10-byte body and one second of duration when
    /// speech is true. A caller passes its own rig when it needs that rig's clock to build the
    /// response first.
    /// </summary>
    private static async Task<AiOutcome> AnswerWith(HttpResponseMessage response, bool speech = false, Rig? rig = null)
    {
        rig ??= new Rig();
        rig.Server.Answer = (_, _) => Task.FromResult(response);
        return speech
            ? await rig.Client.GetSpeechSuggestionAsync(new SpeechRequest(new byte[10], TimeSpan.FromSeconds(1), default), CancellationToken.None)
            : await rig.Client.GetSuggestionAsync(new CoachRequest("text", DetectedLanguage.English, default), CancellationToken.None);
    }

    [Fact]
    public async Task CheckConnection_reports_connected_refused_and_unreachable()
    {
        var rig = new Rig();
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(200, """{"schemaVersion":1}"""));
        var ok = await rig.Client.CheckConnectionAsync(CancellationToken.None);
        Assert.True(ok.Ok);
        Assert.StartsWith("Connected to the Daltemex server", ok.Message);
        // Single holds only here, before the later checks add requests. It shows that the check
        // asks for config under the configured base URL.
        Assert.Equal("http://server.test/v1/config", rig.Server.Requests.Single().Request.RequestUri!.ToString());

        // A 503 is not thrown. It gives Ok false and a message that names the status.
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(503, "{}"));
        Assert.Equal(new ConnectionCheckResult(false, "The Daltemex server answered 503."),
            await rig.Client.CheckConnectionAsync(CancellationToken.None));

        // An exception thrown by the handler gives the unreachable message instead of escaping the
        // call.
        rig.Server.Answer = (_, _) => throw new HttpRequestException("refused");
        Assert.Equal(new ConnectionCheckResult(false, "Can't reach the Daltemex server. Check your internet connection."),
            await rig.Client.CheckConnectionAsync(CancellationToken.None));
    }

    /// <summary>
    /// The rows with an empty or non-JSON body show the mapping from the status alone. The last
    /// three rows show a body code overriding the status, including a 500 that comes out as
    /// BadRequest.
    /// </summary>
    [Theory]
    [InlineData(401, "", AiErrorKind.Unauthorized, "The Daltemex server didn't accept this app. Please update Daltemex.")]
    [InlineData(413, "", AiErrorKind.TooLarge, "That text is too long to check.")]
    [InlineData(504, "", AiErrorKind.Timeout, "That took too long. Please try again.")]
    [InlineData(503, "", AiErrorKind.Busy, "Daltemex is very busy, please try again later.")]
    [InlineData(403, "", AiErrorKind.Blocked, "You've reached the limit for now. Please try again later.")]
    [InlineData(502, "not json", AiErrorKind.ServerError, "Couldn't get a result. Please try again.")]
    [InlineData(418, "", AiErrorKind.BadRequest, "The Daltemex server couldn't process this request.")]
    // A body code wins over the status; only blocked and the fallback show the server's message.
    [InlineData(400, """{"error":{"code":"quota_exceeded","message":" Daily quota used. "}}""", AiErrorKind.Blocked, "Daily quota used.")]
    [InlineData(400, """{"error":{"code":"model_down","message":"Model is down."}}""", AiErrorKind.ServerError, "Model is down.")]
    [InlineData(500, """{"error":{"code":"invalid_request","message":"Bad field."}}""", AiErrorKind.BadRequest, "The Daltemex server couldn't process this request.")]
    public async Task Errors_map_to_a_kind_and_message(int status, string body, AiErrorKind kind, string message)
    {
        var outcome = await AnswerWith(FakeServer.Json(status, body));
        Assert.False(outcome.IsSuccess);
        Assert.Equal((kind, message), (outcome.Error, outcome.ErrorMessage));
    }

    /// <summary>
    /// The status is always 429. A positive headerSeconds sets a delta header, a negative one sets
    /// a date that many seconds before the rig's clock, and null sets no header.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"code":"rate_limited"}}""", null, 5.0)]                   // rate_limited's default
    [InlineData("""{"error":{"code":"rate_limited","retryAfter":600}}""", null, 120.0)] // capped at 2 minutes
    [InlineData("""{"error":{"code":"busy","retryAfter":1.5}}""", 30, 1.5)]            // the body wins over the header
    [InlineData("""{"error":{"code":"busy"}}""", 30, 30.0)]                            // header delta
    [InlineData("""{"error":{"code":"busy"}}""", -20, null)]                           // header date in the past: dropped
    [InlineData("""{"error":{"code":"busy","retryAfter":90000}}""", null, null)]       // over 24 hours: dropped
    public async Task Retry_after_comes_from_the_body_then_the_header(string body, int? headerSeconds, double? expected)
    {
        var rig = new Rig();
        var response = FakeServer.Json(429, body);
        if (headerSeconds is > 0) response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(headerSeconds.Value));
        // The past date is built from the same fake clock the client reads, so it is in the past
        // for the client.
        if (headerSeconds is < 0) response.Headers.RetryAfter = new RetryConditionHeaderValue(rig.Time.GetUtcNow().AddSeconds(headerSeconds.Value));
        var outcome = await AnswerWith(response, rig: rig);
        // RetryAfter is null in the dropped cases, so TotalSeconds is null as the rows expect.
        Assert.Equal(expected, outcome.RetryAfter?.TotalSeconds);
    }

    /// <summary>
    /// A 403 with no body code is Blocked by its status, and the wait is added to its message.
    /// </summary>
    [Fact]
    public async Task Retry_after_as_a_header_date_is_counted_from_now()
    {
        var rig = new Rig();
        var response = FakeServer.Json(403, "");
        // The fake clock doesn't move during the call, so the wait comes out as exactly 90 s. That
        // is 1.5 minutes, and the message shows it as 2 min.
        response.Headers.RetryAfter = new RetryConditionHeaderValue(rig.Time.GetUtcNow().AddSeconds(90));
        var outcome = await AnswerWith(response, rig: rig);
        Assert.Equal(TimeSpan.FromSeconds(90), outcome.RetryAfter);
        Assert.Equal("You've reached the limit for now. Try again in 2 min.", outcome.ErrorMessage);
    }

    /// <summary>
    /// Worked cases: 45.2 s becomes 46 s. 3660 s is 61 minutes, just over an hour, and becomes 2 h
    /// rather than 1 h.
    /// </summary>
    [Theory]
    [InlineData("45.2", "46 s")]
    [InlineData("3660", "2 h")]
    public async Task Blocked_waits_are_rounded_up(string seconds, string wait)
    {
        var outcome = await AnswerWith(FakeServer.Json(403, """{"error":{"code":"blocked","retryAfter":""" + seconds + "}}"));
        Assert.Equal($"You've reached the limit for now. Try again in {wait}.", outcome.ErrorMessage);
    }

    [Theory]
    [InlineData("""{"status":"translated","suggestion":"Hello","detectedLanguage":"vi"}""", false, AiErrorKind.None, null)]
    [InlineData("""{"status":"rewritten","suggestion":"Hello"}""", false, AiErrorKind.InvalidResponse, "Unexpected answer from the Daltemex server.")]
    [InlineData("""{"status":"corrected","suggestion":"  "}""", false, AiErrorKind.Unclear, "Couldn't understand this text. Try writing a full sentence.")]
    [InlineData("""{"status":"unclear"}""", true, AiErrorKind.Unclear, "Didn't catch that. Please try again.")]
    [InlineData("""["corrected"]""", false, AiErrorKind.InvalidResponse, "Unexpected answer from the Daltemex server.")]
    [InlineData("""{"status":""", false, AiErrorKind.InvalidResponse, "Unexpected answer from the Daltemex server.")]
    public async Task Answers_parse_by_status(string body, bool speech, AiErrorKind kind, string? message)
    {
        // An unknown status, a JSON array and truncated JSON all give InvalidResponse. A blank
        // suggestion counts as Unclear. The Unclear message differs between the text row and the
        // speech row.
        var outcome = await AnswerWith(FakeServer.Json(200, body), speech);
        Assert.Equal((kind, message), (outcome.Error, outcome.ErrorMessage));
        // Only the first row succeeds, so only it is checked in full. The code vi becomes
        // Vietnamese, and the missing explanation and changes become an empty string and an empty
        // array.
        if (kind == AiErrorKind.None)
            Assert.Equal(new CoachResult(DetectedLanguage.Vietnamese, CoachStatus.Translated, "Hello", "", Array.Empty<CoachChange>()),
                outcome.Result);
    }

    [Fact]
    public async Task Send_maps_a_timeout_and_a_network_failure_and_passes_on_the_callers_cancellation()
    {
        var rig = new Rig();
        // Task.Delay with an infinite wait ends only by throwing when ct is cancelled, so the
        // throw after it is never reached. The call can end only through the client's timeout or
        // the caller's token.
        rig.Server.Answer = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); throw new InvalidOperationException(); };
        var pending = rig.Client.GetSuggestionAsync(new CoachRequest("text", default, default), CancellationToken.None);
        // Waits until the request has reached the server, so the clock moves only once the call is
        // waiting on it.
        await rig.Until(_ => rig.Server.Requests.Count == 1);
        rig.Time.Advance(TimeSpan.FromSeconds(rig.Settings.RequestTimeoutSeconds));
        Assert.Equal(AiErrorKind.Timeout, (await pending).Error);

        using var cts = new CancellationTokenSource();
        var cancelled = rig.Client.GetSuggestionAsync(new CoachRequest("text", default, default), cts.Token);
        // This request also waits on the server that never answers, so only the caller's
        // cancellation can end it. The test expects that to surface as an exception, not as an
        // outcome.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);

        // The same exception type that gave CheckConnectionAsync its unreachable wording gives the
        // Network kind here, with the offline message.
        rig.Server.Answer = (_, _) => throw new HttpRequestException("offline");
        var offline = await rig.Client.GetSuggestionAsync(new CoachRequest("text", default, default), CancellationToken.None);
        Assert.Equal((AiErrorKind.Network, "You seem to be offline. Check your connection."), (offline.Error, offline.ErrorMessage));
    }
}
