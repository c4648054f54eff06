using Daltemex.Core.Privacy;

namespace Daltemex.Core.Monitoring;

/// <summary>한 포커스된 UI 요소에서 얻은 이벤트입니다.</summary>
/// <param name="Kind">이벤트 종류입니다.</param>
/// <param name="FieldKey">필드 키입니다.</param>
/// <param name="Field">OS 적합성 정보입니다.</param>
/// <param name="Decision">공유 정책 판단입니다.</param>
/// <param name="Text">일시적인 텍스트 값입니다.</param>
/// <param name="FieldBounds">포커스된 필드의 화면 사각형입니다.</param>
public sealed record TextSourceEvent
{
    public required TextSourceEventKind Kind { get; init; }
    public string FieldKey { get; init; } = "";
    public FieldDescriptor Field { get; init; }
    public PrivacyDecision Decision { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// If this is left unset, it is the all-zero rectangle. IsEmpty treats that as empty, so it
    /// never intersects anything.
    /// </summary>
    public ScreenRect FieldBounds { get; init; }
}
