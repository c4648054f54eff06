using Daltemex.Core.AI;
using Daltemex.Core.Settings;
using Daltemex.Core.Text;

namespace Daltemex.Core.Engine;

/// <summary>
/// The heart of Daltemex: takes what the user is typing and turns it into UI state.
/// Owns the debounce, the in-flight cancellation, the cache and the rate-limit gate.
///
/// Threading model:
/// - All mutable state is guarded by <c>_gate</c>; the worker task only ever publishes
///   a state if its generation is still current (stale-result guard).
/// - <see cref="StateChanged"/> is raised on whatever thread the engine publishes from;
///   the shell must marshal it back to the UI thread. (The engine itself holds no UI.)
/// </summary>
public sealed class CoachEngine : IDisposable
{
    private readonly IAiClient _ai;
    private readonly Func<AppSettings> _settings;
    private readonly TimeProvider _time;
    private readonly ResultCache _cache;

    private readonly object _gate = new();
    private readonly object _publishGate = new(); // keeps events in the order the states were set
    private long _generation;
    private CancellationTokenSource? _cts;

    private string? _lastKey;
    private string? _lastFieldKey;
    private (string FieldKey, string? AppName, string RawText)? _lastObservation;
    /// <summary>
    /// Both gates hold TimeProvider timestamp ticks and are compared against _time.GetTimestamp(),
    /// never against wall-clock time.
    /// </summary>
    private long _nextRequestAllowedTs;   // client-side min-interval gate
    private long _cooldownUntilTs;        // 429 backoff gate
    private bool _disposed;

    private CoachViewState _state = new() { StatusMessage = "Starting…" };
    private EngineDiagnostics _diag = new();

    public CoachEngine(IAiClient ai, Func<AppSettings> settings,
                       TimeProvider? time = null, ResultCache? cache = null)
    {
        _ai = ai;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _cache = cache ?? new ResultCache(200);
    }

    /// <summary>Fires with the latest state. May fire on a background thread.</summary>
    public event Action<CoachViewState>? StateChanged;

    public CoachViewState Current { get { lock (_gate) return _state; } }
    public EngineDiagnostics Diagnostics { get { lock (_gate) return _diag; } }
    public ResultCache Cache => _cache;

    // ------------------------------------------------------------------
    // Input from observation
    // ------------------------------------------------------------------

    /// <summary>Primary entry point. Reacts only to genuine value changes.</summary>
    public void OnTextObserved(string fieldKey, string? appName, string rawText)
        => Process(fieldKey, appName, rawText, force: false);

    /// <summary>Settings changed — reprocess the last observed text if there is one.</summary>
    public void Refresh()
    {
        (string, string?, string)? last;
        lock (_gate)
        {
            last = _lastObservation;
            // Clearing the dedup key makes the replay below run even though the text is unchanged;
            // new settings can change the cache key, mode and tone.
            _lastKey = null; // force reconsideration
        }
        if (last is var (fk, app, text))
            Process(fk, app, text, force: false);
        else
            Publish(_state with { Tone = _settings().Tone });
    }

    /// <summary>Re-run on the last observed text regardless of dedup.</summary>
    public void CheckNow()
    {
        (string, string?, string)? last;
        lock (_gate) last = _lastObservation;
        // force also bypasses the AutoProcess setting and the debounce in Process.
        if (last is var (fk, app, text))
            Process(fk, app, text, force: true);
    }

    /// <summary>
    /// Remember this exact text as unproblematic so typing it again later returns
    /// instantly from cache without another API call.
    /// </summary>
    public void RememberAsCorrect(string text)
    {
        var settings = _settings();
        var src = ContextExtractor.Extract(TextNormalizer.Normalize(text), settings.MaxContextChars);
        // Text that isn't worth processing is not cached, which matches Process never looking it
        // up.
        if (!ContextExtractor.IsWorthProcessing(src)) return;
        var lang = LanguageDetector.Detect(src);
        var request = CoachRequest.From(src, lang, settings);
        // The key is built exactly as Process builds it from the same text and current settings,
        // so an identical later draft hits this entry. Changing settings that feed the key makes
        // it miss.
        _cache.Set(request.CacheKey, new CoachResult(DetectedLanguage.English, CoachStatus.Correct, src, "", Array.Empty<CoachChange>(), null));
    }

    // ------------------------------------------------------------------
    // Core processing
    // ------------------------------------------------------------------

    /// <summary>
    /// A PTT capture just started. Invalidate anything in flight so the finished
    /// transcript is the only thing that can affect the panel, and show the user that
    /// we are listening.
    /// </summary>
    public void BeginListening(string message)
    {
        lock (_gate)
        {
            CancelPendingLocked();
            // Bumping the generation without a new token source means stale typed replies are
            // dropped by PublishIfCurrent while the Recording state is shown.
            _generation++;
        }
        Publish(new CoachViewState
        {
            Phase = CoachPhase.Recording,
            Mode = CoachMode.Speaking,
            Tone = _settings().Tone,
            AppName = SpeakingSectionName,
            StatusMessage = message,
        });
    }

    /// <summary>End the Recording state without processing.</summary>
    public void EndListening(string message, bool isError = false) => Publish(new CoachViewState
    {
        Phase = isError ? CoachPhase.Error : CoachPhase.Idle,
        Mode = CoachMode.Speaking,
        Tone = _settings().Tone,
        AppName = SpeakingSectionName,
        StatusMessage = message,
    });

    /// <summary>
    /// Push-to-talk entry point: the exact same result pipeline as typed text, but the audio
    /// is sent to the model directly. One call, no debounce and no cache — every utterance is unique.
    /// </summary>
    public async Task ProcessSpeechAsync(byte[] wav, TimeSpan duration)
    {
        var settings = _settings();
        long gen;
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed) return;
            CancelPendingLocked();   // typing can't race a fresh voice capture
            // Taking a new generation here makes any pending typed result stale before the speech
            // result can arrive.
            gen = ++_generation;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
        }
        var baseState = new CoachViewState { Tone = settings.Tone, Mode = CoachMode.Speaking, AppName = SpeakingSectionName };

        try
        {
            await WaitForRateLimitAsync(gen, baseState, settings, token).ConfigureAwait(false);
            PublishIfCurrent(gen, baseState with { Phase = CoachPhase.Thinking, StatusMessage = "Listening to what you said…" });

            var outcome = await _ai.GetSpeechSuggestionAsync(
                SpeechRequest.From(wav, duration, settings),
                token).ConfigureAwait(false);
            // This throw covers a client that returns normally after the token was cancelled.
            token.ThrowIfCancellationRequested();

            if (outcome.IsSuccess)
            {
                lock (_gate) _diag = _diag with { LastLatency = outcome.Latency, ApiStatus = OkStatus(outcome) };
                var r = outcome.Result!;
                PublishIfCurrent(gen, ResultState(baseState, r, outcome.Latency, fromCache: false) with
                {
                    Mode = CoachMode.Speaking,
                    Transcript = r.Transcript,
                    ResultId = gen,
                    SourceText = null, // voice capture has no editable text-field source
                });
            }
            else
            {
                lock (_gate)
                {
                    _diag = _diag with
                    {
                        LastLatency = outcome.Latency,
                        ApiStatus = $"Error: {outcome.Error}",
                        LastError = outcome.ErrorMessage,
                        LastErrorAt = _time.GetUtcNow(),
                    };
                    // Speech doesn't retry. A 429 here sets the cooldown only when Retry-After is
                    // given, and that cooldown then delays the next typed or spoken request.
                    if (outcome.Error == AiErrorKind.RateLimited && outcome.RetryAfter is { } ra)
                        _cooldownUntilTs = _time.GetTimestamp() + (long)(ra.TotalSeconds * _time.TimestampFrequency);
                }
                PublishIfCurrent(gen, baseState with { Phase = CoachPhase.Error, StatusMessage = outcome.ErrorMessage ?? "AI request failed" });
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation by our own token lands here. Any other OperationCanceledException
            // goes to the general handler and shows as an error.
            lock (_gate) _diag = _diag with { Cancelled = _diag.Cancelled + 1 };
        }
        catch (Exception ex)
        {
            lock (_gate)
                _diag = _diag with { LastError = "Unexpected error: " + ex.GetType().Name, LastErrorAt = _time.GetUtcNow() };
            PublishIfCurrent(gen, baseState with { Phase = CoachPhase.Error, StatusMessage = "Unexpected error — see Diagnostics" });
        }
    }

    private async Task WaitForRateLimitAsync(long gen, CoachViewState state, AppSettings settings, CancellationToken token)
    {
        TimeSpan wait;
        lock (_gate)
        {
            var now = _time.GetTimestamp();
            var due = Math.Max(_nextRequestAllowedTs, _cooldownUntilTs);
            wait = due > now ? _time.GetElapsedTime(now, due) : TimeSpan.Zero;
        }
        if (wait > TimeSpan.Zero)
        {
            if (IsCooldownActive())
                PublishIfCurrent(gen, state with { Phase = CoachPhase.RateLimited, StatusMessage = $"Rate limited — retrying in {Math.Ceiling(wait.TotalSeconds)}s" });
            await Task.Delay(wait, _time, token).ConfigureAwait(false);
        }
        lock (_gate)
        {
            // The throw happens under the lock before the send is stamped, so a cancelled speech
            // request leaves the interval and RequestsSent untouched.
            token.ThrowIfCancellationRequested();
            var sentAt = _time.GetTimestamp();
            _nextRequestAllowedTs = sentAt + (long)(settings.MinRequestIntervalMs / 1000d * _time.TimestampFrequency);
            _diag = _diag with { RequestsSent = _diag.RequestsSent + 1 };
        }
    }

    /// <summary>Show a status message without running anything (e.g. "clipboard empty").</summary>
    public void ShowMessage(string message) => Publish(Current with { StatusMessage = message });

    /// <summary>
    /// The user left text entry entirely. Cancel anything pending and show an
    /// idle-for-this-app prompt instead of the stale last result.
    /// </summary>
    public void SetInactive(string message, string? appName = null)
    {
        lock (_gate)
        {
            CancelPendingLocked();
            _generation++;              // drop any in-flight result
            _lastKey = null;            // the same text may be re-accepted later
            _lastFieldKey = null;
            _lastObservation = null;    // so a settings-change refresh won't resurrect it
        }
        Publish(new CoachViewState
        {
            Phase = CoachPhase.Inactive,
            Tone = _settings().Tone,
            StatusMessage = message,
            AppName = appName ?? "",
        });
    }

    private void Process(string fieldKey, string? appName, string rawText, bool force)
    {
        var settings = _settings();
        var normalized = TextNormalizer.Normalize(rawText);
        var source = ContextExtractor.Extract(normalized, settings.MaxContextChars);
        var language = LanguageDetector.Detect(source);
        var mode = ModeFor(language, settings.PracticeLanguage);
        var request = CoachRequest.From(source, language, settings);
        // The U+001E separator keeps field key and cache key apart, so the same text in two fields
        // gets two dedup keys and a re-check in one field isn't swallowed by the other.
        var dedupKey = fieldKey + "\u001E" + request.CacheKey;

        var isSecret = SecretDetector.ContainsSecret(source);
        // Secret text counts as not worth processing, so no token source is created for it and it
        // never reaches the cache or the AI client.
        var worth = ContextExtractor.IsWorthProcessing(source) && !isSecret;

        long gen;
        CancellationToken token;
        CoachViewState lastShown;

        lock (_gate)
        {
            if (_disposed) return;
            _lastObservation = (fieldKey, appName, rawText);
            // _lastObservation is stored before the dedup return, so Refresh and CheckNow always
            // replay the newest raw text even when this observation was a duplicate.
            if (!force && dedupKey == _lastKey) return;
            _lastKey = dedupKey;

            var sameField = _lastFieldKey == fieldKey;
            _lastFieldKey = fieldKey;

            // Always supersede in-flight work, even off-screen: the draft changed.
            CancelPendingLocked();
            // Every accepted observation bumps the generation, including secret, empty and cached
            // ones, so a late reply for an older draft can't overwrite what is shown now.
            gen = ++_generation;

            // Re-checks in the same field keep showing the last result until a new request returns.
            lastShown = sameField ? _state : new CoachViewState();

            // A token source is created only when a request may follow; secret or unworthy text
            // gets a default token, which never cancels.
            if (worth)
            {
                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }
            else token = default;
        }

        var baseState = new CoachViewState { Tone = settings.Tone, AppName = appName, Mode = mode, SourceText = source, FieldKey = fieldKey };

        // ---- cheap early outs ----
        if (isSecret)
        {
            Publish(baseState with { Phase = CoachPhase.Inactive, Mode = CoachMode.None,
                StatusMessage = "Looks like it contains a key or token — not sent" });
            return;
        }

        if (!worth)
        {
            Publish(baseState with { Phase = CoachPhase.Idle, Mode = CoachMode.None, StatusMessage = "Listening — start typing" });
            return;
        }

        // A cache hit publishes immediately and skips the debounce, the rate limit and the
        // AutoProcess check.
        if (_cache.TryGet(request.CacheKey, out var cached))
        {
            lock (_gate) _diag = _diag with { CacheHits = _diag.CacheHits + 1 };
            Publish(ResultState(baseState, cached, latency: null, fromCache: true));
            return;
        }

        if (!settings.AutoProcess && !force)
        {
            Publish(baseState with { Phase = CoachPhase.ManualOnly, StatusMessage = "Auto-check is off — press the Check-now shortcut" });
            return;
        }

        // Keep showing the previous result with a subtle "checking" state.
        var waiting = baseState with {
            Phase = CoachPhase.Waiting,
            StatusMessage = "Waiting for you to pause…",
            Suggestion = lastShown.Suggestion, Explanation = lastShown.Explanation,
            ResultStatus = lastShown.ResultStatus, Changes = lastShown.Changes,
        };
        Publish(waiting);

        // Fire-and-forget is safe here because RunAsync catches every exception itself. A forced
        // check skips the debounce.
        _ = RunAsync(request, gen, waiting, force ? TimeSpan.Zero : TimeSpan.FromMilliseconds(settings.DebounceMs), settings, token);
    }

    private async Task RunAsync(CoachRequest request, long gen, CoachViewState waiting, TimeSpan debounce, AppSettings settings, CancellationToken token)
    {
        try
        {
            // Delays go through _time so a fake TimeProvider can drive the debounce and rate-limit
            // waits.
            if (debounce > TimeSpan.Zero)
                await Task.Delay(debounce, _time, token).ConfigureAwait(false);

            // Rate-limit gate (min interval + 429 cooldown), enforced without mutating _nextRequestAllowedTs
            // for a request that might be superseded before it actually sends.
            int attempt = 0;
            while (true)
            {
                TimeSpan wait;
                lock (_gate)
                {
                    var now = _time.GetTimestamp();
                    // The wait is until the later of two gates: the minimum interval since the
                    // last send and any 429 cooldown.
                    var due = Math.Max(_nextRequestAllowedTs, _cooldownUntilTs);
                    wait = due > now ? _time.GetElapsedTime(now, due) : TimeSpan.Zero;
                }
                if (wait > TimeSpan.Zero)
                {
                    // Only a 429 cooldown shows the RateLimited phase; a plain minimum-interval
                    // wait stays silent.
                    if (IsCooldownActive())
                        PublishIfCurrent(gen, waiting with { Phase = CoachPhase.RateLimited, StatusMessage = $"Rate limited — retrying in {Math.Ceiling(wait.TotalSeconds)}s" });
                    await Task.Delay(wait, _time, token).ConfigureAwait(false);
                }

                lock (_gate)
                {
                    // The generation check comes before stamping _nextRequestAllowedTs, so a
                    // request superseded during the wait doesn't use up the interval for its
                    // replacement.
                    if (gen != _generation) return; // superseded while we were waiting
                    var sentAt = _time.GetTimestamp();
                    // Example: MinRequestIntervalMs = 1500 with a TimestampFrequency of 10,000,000
                    // puts the next allowed send 15,000,000 ticks after this one.
                    _nextRequestAllowedTs = sentAt + (long)(settings.MinRequestIntervalMs / 1000d * _time.TimestampFrequency);
                    _diag = _diag with { RequestsSent = _diag.RequestsSent + 1 };
                }

                PublishIfCurrent(gen, waiting with { Phase = CoachPhase.Thinking, StatusMessage = "Thinking…" });
                var outcome = await _ai.GetSuggestionAsync(request, token).ConfigureAwait(false);
                // This throw comes before the cache write, so a reply that arrives after
                // cancellation is counted as Cancelled and never cached.
                token.ThrowIfCancellationRequested();

                if (outcome.IsSuccess)
                {
                    // The result is cached even if it is stale, because it is still valid for its
                    // own key when that text shows up again.
                    _cache.Set(request.CacheKey, outcome.Result!);
                    lock (_gate) _diag = _diag with { LastLatency = outcome.Latency, ApiStatus = OkStatus(outcome) };
                    if (!PublishIfCurrent(gen, ResultState(waiting, outcome.Result!, outcome.Latency, fromCache: false)))
                        lock (_gate) _diag = _diag with { StaleDropped = _diag.StaleDropped + 1 };
                    return;
                }

                lock (_gate)
                {
                    _diag = _diag with
                    {
                        LastLatency = outcome.Latency,
                        ApiStatus = $"Error: {outcome.Error}",
                        LastError = outcome.ErrorMessage,
                        LastErrorAt = _time.GetUtcNow(),
                    };
                }

                if (outcome.Error == AiErrorKind.RateLimited)
                {
                    // With no Retry-After the cooldown is 5 seconds.
                    var cooldown = outcome.RetryAfter ?? TimeSpan.FromSeconds(5);
                    lock (_gate)
                        _cooldownUntilTs = _time.GetTimestamp() + (long)(cooldown.TotalSeconds * _time.TimestampFrequency);
                    // attempt starts at 0, so with MaxRateLimitRetries = 2 a single check sends at
                    // most 3 requests before it gives up.
                    if (attempt >= MaxRateLimitRetries)
                    {
                        PublishIfCurrent(gen, waiting with { Phase = CoachPhase.RateLimited, StatusMessage = outcome.ErrorMessage ?? "Rate limited" });
                        return;
                    }
                    attempt++;
                    continue; // retry the whole loop, which waits out the cooldown
                }

                PublishIfCurrent(gen, waiting with { Phase = CoachPhase.Error, StatusMessage = outcome.ErrorMessage ?? "AI request failed" });
                return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            lock (_gate) _diag = _diag with { Cancelled = _diag.Cancelled + 1 };
        }
        catch (Exception ex)
        {
            lock (_gate)
                _diag = _diag with { LastError = "Unexpected error: " + ex.GetType().Name, LastErrorAt = _time.GetUtcNow() };
            PublishIfCurrent(gen, waiting with { Phase = CoachPhase.Error, StatusMessage = "Unexpected error — see Diagnostics" });
        }
    }

    private static string OkStatus(AiOutcome o) => o.Model is not null ? $"OK ({o.Model})" : "OK";

    private bool IsCooldownActive()
    {
        lock (_gate) return _cooldownUntilTs > _time.GetTimestamp();
    }

    private static CoachViewState ResultState(CoachViewState baseState, CoachResult r, TimeSpan? latency, bool fromCache)
    {
        // Only the status "translated" maps to Translation mode; every other status, including
        // unknown ones, maps to Grammar.
        var mode = r.Status == CoachStatus.Translated ? CoachMode.Translation : CoachMode.Grammar;
        var label = r.Status switch { CoachStatus.Correct => "Looks correct ✓", CoachStatus.Corrected => "Corrected", _ => "Translated" };
        if (fromCache) label += " · cached";
        else if (latency is { } l) label += $" · {l.TotalSeconds:0.0}s";
        return baseState with
        {
            Phase = CoachPhase.Result, Mode = mode,
            Suggestion = r.Suggestion, Explanation = r.Explanation,
            ResultStatus = r.Status, Changes = r.Changes,
            StatusMessage = label, Latency = latency, FromCache = fromCache,
        };
    }

    /// <summary>
    /// Practice English → English coach: Vietnamese and other-language input translate to
    /// English; English grammar runs correction; anything else, or another practice
    /// language, falls back to Auto.
    /// </summary>
    private static CoachMode ModeFor(DetectedLanguage lang, string practiceLanguage) =>
        !string.Equals(practiceLanguage, "English", StringComparison.OrdinalIgnoreCase)
            ? CoachMode.Auto
            : lang switch
        {
            DetectedLanguage.Vietnamese or DetectedLanguage.Other => CoachMode.Translation,
            DetectedLanguage.English => CoachMode.Grammar,
            _ => CoachMode.Auto,
        };

    // ------------------------------------------------------------------
    // Plumbing
    // ------------------------------------------------------------------

    /// <summary>Publishes only if no newer request has superseded <paramref name="gen"/>.</summary>
    private bool PublishIfCurrent(long gen, CoachViewState state)
    {
        lock (_publishGate)
        {
            lock (_gate)
            {
                // A result is dropped when a newer generation exists or after Dispose. The false
                // return lets the caller count it as StaleDropped.
                if (gen != _generation || _disposed) return false;
                _state = state;
            }
            // The event is raised after _gate is released, so handler code never runs while that
            // lock is held; _publishGate stops another thread's newer state being raised first.
            StateChanged?.Invoke(state);
        }
        return true;
    }

    private void Publish(CoachViewState state)
    {
        lock (_publishGate)
        {
            lock (_gate)
            {
                // Publish ignores the generation. It is used for results computed synchronously on
                // the calling thread.
                if (_disposed) return;
                _state = state;
            }
            StateChanged?.Invoke(state);
        }
    }

    private void CancelPendingLocked()
    {
        // Callers must hold _gate. The source is set to null after Cancel so a later call doesn't
        // cancel it again.
        if (_cts is null) return;
        _cts.Cancel();
        _cts = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Once disposed, Process and ProcessSpeechAsync return early and both publish paths
            // drop their state.
            _disposed = true;
            CancelPendingLocked();
        }
    }

    private const int MaxRateLimitRetries = 2;
    private const string SpeakingSectionName = "Speaking";
}
