namespace Daltemex.Core.Privacy;

/// <summary>What the OS says of the focused field.</summary>
public readonly record struct FieldDescriptor(
    string ProcessName,
    AppCategory Category,
    bool IsEditable,
    bool IsProtected);
