/*
 * Test doubles that run the real API client and engine on a recording HTTP handler and a
 * FakeTimeProvider. FakeServer records each request with its body, read in advance, and answers
 * through a delegate a test can replace. Rig builds one client and one engine on the same clock
 * and the same settings object, and collects every state the engine publishes. Settings are passed
 * as a lambda over that single instance, so a setting a test changes after construction is seen by
 * later calls.
 */
using System.Net;
using System.Text;
using Daltemex.Core.AI;
using Daltemex.Core.Engine;
using Daltemex.Core.Settings;
using Microsoft.Extensions.Time.Testing;

namespace Daltemex.Core.Tests;

/// <summary>Records each request and answers as the server would.</summary>
public sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Added to under a lock, because requests can arrive from the engine's background work.
    /// </summary>
    public readonly List<(HttpRequestMessage Request, string Body)> Requests = new();
    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Answer =
        (_, _) => Task.FromResult(Json(200,
            """{"status":"corrected","suggestion":"I am fine.","explanation":"Capital I.","detectedLanguage":"en"}"""));

    public static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before Answer runs, so it is recorded even when Answer throws or never
        // completes.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return await Answer(request, ct);
    }
}

/// <summary>The engine and the client joined as the shell joins them, on one fake clock.</summary>
public sealed class Rig
{
    public readonly FakeServer Server = new();
    public readonly FakeTimeProvider Time = new();
    /// <summary>
    /// A zero debounce and a zero minimum interval let a draft be sent without advancing the clock.
    /// Tests that need a delay set it themselves.
    /// </summary>
    public readonly AppSettings Settings = new() { ServerUrl = "http://server.test/v1", DebounceMs = 0, MinRequestIntervalMs = 0 };
    public readonly DaltemexApiClient Client;
    public readonly CoachEngine Engine;
    public readonly List<CoachViewState> States = new();

    public Rig()
    {
        // The client and the engine share the fake clock, so advancing Time drives both the
        // client's timeout and the engine's delays.
        Client = new DaltemexApiClient(new HttpClient(Server), () => Settings, "1.2.0", Time);
        Engine = new CoachEngine(Client, () => Settings, Time);
        Engine.StateChanged += s => { lock (States) States.Add(s); };
    }

    /// <summary>Waits for the engine's background work to publish a state that
    /// <paramref name="done"/> accepts.</summary>
    public async Task<CoachViewState> Until(Func<CoachViewState, bool> done)
    {
        // Polls every 10 ms of real time, up to 500 times, which is about five seconds. It returns
        // the current state even if done never accepted it, so the caller's own assertions report
        // the failure.
        for (int i = 0; i < 500 && !done(Engine.Current); i++) await Task.Delay(10);
        return Engine.Current;
    }

    public Task<CoachViewState> UntilPhase(CoachPhase phase) => Until(s => s.Phase == phase);
}
