namespace Daltemex.Core.Monitoring;

/// <summary>텍스트 원본 제공자의 진단 정보입니다.</summary>
/// <param name="ProviderName">제공자의 이름입니다.</param>
/// <param name="ProviderStatus">사람이 읽을 수 있는 상태입니다.</param>
/// <param name="ProcessName">포커스된 프로세스의 이름입니다.</param>
/// <param name="ProcessId">포커스된 프로세스 ID입니다.</param>
/// <param name="ControlType">포커스된 컨트롤 유형입니다.</param>
/// <param name="Patterns">사용 가능한 UI 자동화 패턴입니다.</param>
/// <param name="AccessibilityStatus">사람이 읽을 수 있는 접근성 상태입니다.</param>
/// <param name="Permitted">판독 허용 여부입니다.</param>
/// <param name="PermissionReason">사람이 읽을 수 있는 허용 사유입니다.</param>
/// <param name="LastTextLength">마지막으로 읽은 일시적인 텍스트의 길이입니다.</param>
/// <param name="LastReadAt">마지막으로 읽은 시각입니다.</param>
/// <param name="LastError">마지막 오류 메시지입니다.</param>
public sealed record TextSourceDiagnostics
{
    public string ProviderName { get; init; } = "";
    /// <summary>
    /// These defaults describe a provider before its first read: status Stopped, a dash for each
    /// unknown focus detail, zero counts, and not permitted.
    /// </summary>
    public string ProviderStatus { get; init; } = "Stopped";
    public string ProcessName { get; init; } = "—";
    public int ProcessId { get; init; }
    public string ControlType { get; init; } = "—";
    public string Patterns { get; init; } = "—";
    public string AccessibilityStatus { get; init; } = "—";
    public bool Permitted { get; init; }
    public string PermissionReason { get; init; } = "waiting for the first focused element";
    public int LastTextLength { get; init; }
    /// <summary>
    /// Null here, rather than a placeholder, marks that no read or error has been recorded yet.
    /// </summary>
    public DateTimeOffset? LastReadAt { get; init; }
    public string? LastError { get; init; }
}
