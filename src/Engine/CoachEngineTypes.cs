/*
 * Holds the coach engine's shared types: an immutable view-state snapshot, a diagnostics counter
 * record, a gate that decides whether a shown suggestion may be written back into the field, and a
 * thread-safe least-recently-used cache of coach results. QuickReplace.Check reads a
 * CoachViewState in its Result phase and compares its SourceText with the live field text after
 * that text is normalized and extracted again. ResultCache keeps a dictionary that points into a
 * linked list whose head is the most recently used entry, and every member takes one lock.
 */
using Daltemex.Core.AI;
using Daltemex.Core.Settings;
using Daltemex.Core.Text;

namespace Daltemex.Core.Engine;

public sealed record CoachViewState
{
    public CoachPhase Phase { get; init; } = CoachPhase.Inactive;
    public CoachMode Mode { get; init; }
    public WritingTone Tone { get; init; }
    public string? Suggestion { get; init; }
    public string? Explanation { get; init; }
    public string? ResultStatus { get; init; }
    public IReadOnlyList<CoachChange> Changes { get; init; } = Array.Empty<CoachChange>();
    public string? StatusMessage { get; init; }
    public string? AppName { get; init; }
    public TimeSpan? Latency { get; init; }
    public bool FromCache { get; init; }

    public string? SourceText { get; init; }   // normalized context the suggestion was generated for
    public string? FieldKey { get; init; }     // stable identity of the field
    public string? Transcript { get; init; }   // speech-mode raw transcript, for Retry

    /// <summary>Unique to each new Loading/Result/Error presentation. 0 when idle/stopped.</summary>
    public long ResultId { get; init; }
}

public sealed record EngineDiagnostics
{
    public TimeSpan? LastLatency { get; init; }
    public string ApiStatus { get; init; } = "No requests yet";
    public string? LastError { get; init; }
    public DateTimeOffset? LastErrorAt { get; init; }   // shows whether an error is fresh
    public int RequestsSent { get; init; }
    public int CacheHits { get; init; }
    public int Cancelled { get; init; }
    public int StaleDropped { get; init; }
}

public static class QuickReplace
{
    public sealed record Decision(bool CanReplace, string Message);

    /// <summary>Replacement is safe only when the field still matches what the suggestion was
    /// generated for; otherwise replacing could destroy unrelated text.</summary>
    public static Decision Check(CoachViewState state, string? currentFieldText, int maxContextChars, bool isTerminal)
    {
        // The checks run in order and the first one that fails supplies the message, so a Correct
        // result in a terminal reports "Already correct" rather than the terminal message.
        if (state.Phase != CoachPhase.Result || string.IsNullOrEmpty(state.Suggestion) || state.SourceText is null)
            return new Decision(false, "Nothing to replace yet — wait for a suggestion");
        if (state.ResultStatus == CoachStatus.Correct)
            return new Decision(false, "Already correct — nothing to replace");
        if (isTerminal)
            return new Decision(false, "Quick replace isn't available in terminals");
        if (currentFieldText is null)
            return new Decision(false, "Can't read the field any more");

        // The live text is normalized and then cut to maxContextChars so it can be compared
        // like-for-like with SourceText.
        var now = TextNormalizer.Normalize(currentFieldText);
        var context = ContextExtractor.Extract(now, maxContextChars);

        // The comparison is ordinal, so any single changed character blocks the replace.
        if (!string.Equals(context, state.SourceText, StringComparison.Ordinal))
            return new Decision(false, "Text changed — wait for the new suggestion");

        // The forward select+type replaces exactly the tail; that's unambiguous only when
        // nothing was clipped off the front either.
        if (!string.Equals(now, context, StringComparison.Ordinal))
            return new Decision(false, "Field is too long for quick replace — type the suggestion instead");

        return new Decision(true, "Replacing…");
    }
}

public sealed class ResultCache
{
    /// <summary>
    /// The capacity is always at least 1, so a requested capacity of 0 or -5 becomes 1.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// Maps each key to its list node, so a hit can be moved to the front without searching the
    /// list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Key, CoachResult Value)>> _map = new(StringComparer.Ordinal);
    /// <summary>
    /// The head is the most recently read or written entry and the tail is the next to be evicted.
    /// </summary>
    private readonly LinkedList<(string Key, CoachResult Value)> _lru = new();
    private readonly object _lock = new();

    public ResultCache(int capacity = 200) => _capacity = Math.Max(1, capacity);

    public int Count { get { lock (_lock) return _map.Count; } }

    public bool TryGet(string key, out CoachResult value)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // A hit is moved to the head, so reads as well as writes protect an entry from
                // eviction.
                _lru.Remove(node);
                _lru.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }
        // On a miss the out value is null despite its non-nullable type, so callers must check the
        // return value.
        value = null!;
        return false;
    }

    public void Set(string key, CoachResult value)
    {
        lock (_lock)
        {
            // A key that is set again drops its old node first, so the entry is not counted twice
            // and the new value moves to the head.
            if (_map.TryGetValue(key, out var existing))
            {
                _lru.Remove(existing);
                _map.Remove(key);
            }
            var node = new LinkedListNode<(string, CoachResult)>((key, value));
            _lru.AddFirst(node);
            _map[key] = node;
            // With capacity 200, adding a 201st distinct key evicts the tail entry, which is the
            // one least recently read or set.
            while (_map.Count > _capacity)
            {
                // The tail exists here because the count is above a capacity of at least 1.
                var last = _lru.Last!;
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }
    }

    public void Clear()
    {
        // The map and the list are cleared under the same lock so that they never disagree.
        lock (_lock) { _map.Clear(); _lru.Clear(); }
    }
}
