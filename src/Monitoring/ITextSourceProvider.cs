namespace Daltemex.Core.Monitoring;

/// <summary>
/// IDisposable is part of the contract, so whoever owns a provider must dispose it.
/// </summary>
public interface ITextSourceProvider : IDisposable
{
    string Name { get; }

    event EventHandler<TextSourceEvent> Changed;

    TextSourceDiagnostics Diagnostics { get; }

    void Start();

    void Stop();

    void Reevaluate();
}

public enum TextSourceEventKind
{
    /// <summary>The typed-and-settled text in the focused field changed.</summary>
    Text,
    /// <summary>The focus left every eligible client — stop.</summary>
    Inactive,
    /// <summary>Daltemex's own input field has focus.</summary>
    OwnUi,
}
