/*
 * Drives a CoachEngine through a Rig, where the engine talks to a FakeServer over the real API
 * client and every wait runs on a fake clock. Each test feeds the engine through its public calls,
 * such as observed text, CheckNow, Refresh, speech and SetInactive. It then checks Engine.Current,
 * the published States, the recorded requests and Diagnostics. Background work is awaited by
 * polling with Rig.Until, while debounce and cooldown delays pass only when a test advances
 * Rig.Time. The last tests check ResultCache, QuickReplace.Check and ScreenRect directly, without
 * a rig.
 */
using System.Text.Json.Nodes;
using Daltemex.Core.AI;
using Daltemex.Core.Engine;
using Daltemex.Core.Monitoring;
using Daltemex.Core.Settings;

namespace Daltemex.Core.Tests;

public class EngineJobTests
{
    [Fact]
    public async Task Typed_text_is_debounced_sent_and_then_answered_from_the_cache()
    {
        var rig = new Rig();
        // The rig's default debounce is 0, so it is raised here. That lets the Waiting phase and
        // the empty request list be seen before the clock moves.
        rig.Settings.DebounceMs = 800;
        rig.Engine.OnTextObserved("field-1", "Notepad", "i am fine");
        Assert.Equal(CoachPhase.Waiting, rig.Engine.Current.Phase);
        Assert.Empty(rig.Server.Requests);

        // Advancing exactly the debounce releases the send, and the default FakeServer answer then
        // gives the corrected suggestion.
        rig.Time.Advance(TimeSpan.FromMilliseconds(800));
        var result = await rig.UntilPhase(CoachPhase.Result);

        var (request, body) = Assert.Single(rig.Server.Requests);
        Assert.Equal("http://server.test/v1/correct/text", request.RequestUri!.ToString());
        Assert.Equal("windows/1.2.0", request.Headers.GetValues("X-DalteMex-Client").Single());
        Assert.Equal(rig.Settings.InstallId, request.Headers.GetValues("X-DalteMex-Install").Single());
        // DeepEquals compares JSON trees, so key order in the body doesn't matter.
        Assert.True(JsonNode.DeepEquals(
            JsonNode.Parse("""{"text":"i am fine","targetLanguage":"en","tone":"natural","uiLanguage":"en"}"""),
            JsonNode.Parse(body)));
        Assert.StartsWith("Corrected", result.StatusMessage);
        Assert.Equal("I am fine.", result.Suggestion);
        Assert.Equal(CoachMode.Grammar, result.Mode);

        // The same text in another field is answered from the cache without a request, so a cached
        // answer is found across fields. The counters show one hit and one send.
        rig.Engine.OnTextObserved("field-2", "Notepad", "i am fine");
        Assert.Equal("Corrected · cached", rig.Engine.Current.StatusMessage);
        Assert.Single(rig.Server.Requests);
        Assert.Equal(1, rig.Engine.Diagnostics.CacheHits);
        Assert.Equal(1, rig.Engine.Diagnostics.RequestsSent);
    }

    [Fact]
    public async Task CheckNow_sends_past_AutoProcess_and_Refresh_resends_under_new_settings()
    {
        var rig = new Rig();
        // With AutoProcess off, an observed draft stops at ManualOnly and nothing is sent.
        // CheckNow then sends it anyway.
        rig.Settings.AutoProcess = false;
        rig.Engine.OnTextObserved("field", null, "i am fine");
        Assert.Equal(CoachPhase.ManualOnly, rig.Engine.Current.Phase);
        Assert.Empty(rig.Server.Requests);

        rig.Engine.CheckNow();
        await rig.UntilPhase(CoachPhase.Result);
        Assert.Single(rig.Server.Requests);

        rig.Settings.AutoProcess = true;
        rig.Settings.Tone = WritingTone.Professional;
        // Refresh resends under the new tone instead of reusing the earlier answer, so a second
        // request is recorded.
        rig.Engine.Refresh();
        // The test waits for the Professional tone because the state is already Result, so a check
        // on the phase alone would return at once.
        var refreshed = await rig.Until(s => s.Phase == CoachPhase.Result && s.Tone == WritingTone.Professional);
        Assert.StartsWith("Corrected", refreshed.StatusMessage);
        Assert.Equal(2, rig.Server.Requests.Count);
        Assert.Equal("professional", JsonNode.Parse(rig.Server.Requests[1].Body)!["tone"]!.GetValue<string>());
    }

    [Fact]
    public void Text_remembered_as_correct_is_answered_from_the_cache()
    {
        var rig = new Rig();
        // The inner triple space is the same on both sides, so this shows only that outer
        // whitespace doesn't stop the cache hit.
        rig.Engine.RememberAsCorrect("  I am   here ");
        rig.Engine.OnTextObserved("field", null, "I am   here");
        Assert.Equal("Looks correct ✓ · cached", rig.Engine.Current.StatusMessage);
        Assert.Empty(rig.Server.Requests);
    }

    [Fact]
    public async Task Speech_is_sent_as_wav_and_its_transcript_shown_but_an_oversized_wav_is_refused()
    {
        var rig = new Rig();
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(200,
            """{"status":"corrected","suggestion":"I went home.","explanation":"Past tense.","transcript":" I go home "}"""));
        rig.Engine.BeginListening("Listening…");
        Assert.Equal(CoachPhase.Recording, rig.Engine.Current.Phase);

        // A duration of 1234.9 ms is sent as durationMs=1234, so it is truncated, not rounded. The
        // transcript's outer spaces are trimmed before it is shown.
        await rig.Engine.ProcessSpeechAsync(new byte[1000], TimeSpan.FromMilliseconds(1234.9));
        var result = rig.Engine.Current;
        Assert.Equal((CoachPhase.Result, CoachMode.Speaking), (result.Phase, result.Mode));
        Assert.Equal("I go home", result.Transcript);
        Assert.Equal("I went home.", result.Suggestion);
        var (request, _) = Assert.Single(rig.Server.Requests);
        Assert.Equal("/v1/correct/speech?targetLanguage=en&tone=natural&uiLanguage=en&durationMs=1234",
            request.RequestUri!.PathAndQuery);
        Assert.Equal("audio/wav", request.Content!.Headers.ContentType!.MediaType);

        // One byte over MaxSpeechBytes is refused before any request, so the server still holds
        // only the earlier request. Diagnostics names the TooLarge kind.
        await rig.Engine.ProcessSpeechAsync(new byte[DaltemexApiClient.MaxSpeechBytes + 1], TimeSpan.FromSeconds(30));
        Assert.Equal(CoachPhase.Error, rig.Engine.Current.Phase);
        Assert.Equal("That was too long. Say one sentence (up to 20 seconds).", rig.Engine.Current.StatusMessage);
        Assert.Single(rig.Server.Requests);
        Assert.Equal("Error: TooLarge", rig.Engine.Diagnostics.ApiStatus);

        // With isError, EndListening shows the given message in the Error phase.
        rig.Engine.EndListening("Mic unavailable", isError: true);
        Assert.Equal((CoachPhase.Error, "Mic unavailable"), (rig.Engine.Current.Phase, rig.Engine.Current.StatusMessage));
    }

    [Fact]
    public async Task SetInactive_drops_the_reply_of_a_request_in_flight()
    {
        var rig = new Rig();
        var reply = new TaskCompletionSource<HttpResponseMessage>();
        rig.Server.Answer = (_, _) => reply.Task; // answers late, whatever the cancellation
        rig.Engine.OnTextObserved("field", "Notepad", "i am fine");
        // Waiting for Thinking makes sure the request is in flight before the engine is made
        // inactive.
        await rig.UntilPhase(CoachPhase.Thinking);

        rig.Engine.SetInactive("Paused", "Terminal");
        reply.SetResult(FakeServer.Json(200, """{"status":"corrected","suggestion":"I am fine."}"""));
        // The late reply may be counted as cancelled or as stale, so the test accepts either
        // counter as long as the total is one.
        await rig.Until(_ => rig.Engine.Diagnostics.Cancelled + rig.Engine.Diagnostics.StaleDropped == 1);

        Assert.Equal((CoachPhase.Inactive, "Paused", "Terminal"),
            (rig.Engine.Current.Phase, rig.Engine.Current.StatusMessage, rig.Engine.Current.AppName));
        // No Result state was ever published, so the dropped reply never reached the view.
        Assert.DoesNotContain(rig.States, s => s.Phase == CoachPhase.Result);

        // ShowMessage changes only the status text and leaves the phase Inactive.
        rig.Engine.ShowMessage("Clipboard empty");
        Assert.Equal((CoachPhase.Inactive, "Clipboard empty"), (rig.Engine.Current.Phase, rig.Engine.Current.StatusMessage));
    }

    [Theory]
    [InlineData("my key sk-abcdefghijklmnop1234", CoachPhase.Inactive, "Looks like it contains a key or token — not sent")]
    [InlineData("  12 ", CoachPhase.Idle, "Listening — start typing")]
    public void Secret_or_unworthy_text_is_never_sent(string text, CoachPhase phase, string message)
    {
        var rig = new Rig();
        // In the first row, sk- is followed by 20 letters and digits, which meets the 16-character
        // minimum of SecretDetector's sk- pattern. "  12 " has no letters, below the two that
        // IsWorthProcessing needs.
        rig.Engine.OnTextObserved("field", null, text);
        // CheckNow is called as well, to show that a manual check doesn't get past either gate.
        rig.Engine.CheckNow();
        Assert.Equal((phase, message), (rig.Engine.Current.Phase, rig.Engine.Current.StatusMessage));
        Assert.Empty(rig.Server.Requests);
        // Nothing is cached either, so a refused draft can't come back later as a cache hit.
        Assert.Equal(0, rig.Engine.Cache.Count);
    }

    [Fact]
    public async Task A_429_is_retried_twice_after_its_cooldown_then_shown_as_RateLimited()
    {
        var rig = new Rig();
        rig.Server.Answer = (_, _) => Task.FromResult(FakeServer.Json(429, "{}"));
        rig.Engine.OnTextObserved("field", null, "i am fine");
        // Each pass waits for the cooldown message with exactly sent requests recorded. It then
        // moves the clock the 5 s the message names, which releases the next send.
        for (int sent = 1; sent <= 2; sent++)
        {
            var waiting = await rig.Until(s => s.StatusMessage == "Rate limited — retrying in 5s" && rig.Server.Requests.Count == sent);
            Assert.Equal(CoachPhase.RateLimited, waiting.Phase);
            rig.Time.Advance(TimeSpan.FromSeconds(5));
        }
        // The third 429 follows the first send and two retries. It is shown as final instead of
        // scheduling another retry.
        var final = await rig.Until(s => s.StatusMessage == "Too many requests. Please wait a moment.");
        Assert.Equal(CoachPhase.RateLimited, final.Phase);
        Assert.Equal(3, rig.Server.Requests.Count);
    }

    [Fact]
    public void ResultCache_evicts_the_least_recently_used_entry()
    {
        // The capacity is 2, so setting a third key has to evict one.
        var cache = new ResultCache(2);
        var result = new CoachResult(default, CoachStatus.Correct, "x", "", Array.Empty<CoachChange>());
        cache.Set("a", result);
        cache.Set("b", result);
        Assert.True(cache.TryGet("a", out _)); // a read counts as use, so "b" is now the oldest
        // Adding c to the full cache evicts b, the least recently used, and keeps a and c.
        cache.Set("c", result);
        Assert.False(cache.TryGet("b", out _));
        Assert.True(cache.TryGet("a", out _));
        Assert.True(cache.TryGet("c", out _));
    }

    public static TheoryData<CoachViewState, string?, bool, bool, string> QuickReplaceCases()
    {
        // The base state is a shown correction of "i am fine". Each row varies either the state or
        // the field's current text.
        var shown = new CoachViewState
        {
            Phase = CoachPhase.Result, Suggestion = "I am fine.", ResultStatus = CoachStatus.Corrected, SourceText = "i am fine",
        };
        return new()
        {
            { shown with { Phase = CoachPhase.Thinking }, "i am fine", false, false, "Nothing to replace yet — wait for a suggestion" },
            { shown with { ResultStatus = CoachStatus.Correct }, "i am fine", false, false, "Already correct — nothing to replace" },
            { shown, "i am fine", true, false, "Quick replace isn't available in terminals" },
            { shown, null, false, false, "Can't read the field any more" },
            { shown, "I am fine", false, false, "Text changed — wait for the new suggestion" },
            { shown, "oh i am fine", false, false, "Field is too long for quick replace — type the suggestion instead" },
            { shown, " i am\u00A0fine\r\n", false, true, "Replacing…" },
        };
    }

    [Theory]
    [MemberData(nameof(QuickReplaceCases))]
    public void QuickReplace_replaces_only_the_text_the_suggestion_was_made_for(
        CoachViewState state, string? field, bool isTerminal, bool canReplace, string message) =>
        Assert.Equal(new QuickReplace.Decision(canReplace, message), QuickReplace.Check(state, field, 9, isTerminal));

    [Fact]
    public void ScreenRects_that_only_touch_or_are_empty_do_not_intersect()
    {
        // Sharing only an edge at 10 on either axis doesn't count as intersecting, while starting
        // at 9 does. A NaN coordinate makes a rect empty, and a rect with a zero size intersects
        // nothing.
        var rect = new ScreenRect(0, 0, 10, 10);
        Assert.True(rect.IntersectsWith(new ScreenRect(9, 9, 5, 5)));
        Assert.False(rect.IntersectsWith(new ScreenRect(10, 0, 5, 5)));
        Assert.False(rect.IntersectsWith(new ScreenRect(0, 10, 5, 5)));
        Assert.True(new ScreenRect(double.NaN, 0, 5, 5).IsEmpty);
        Assert.False(rect.IntersectsWith(new ScreenRect(2, 2, 0, 5)));
    }
}
