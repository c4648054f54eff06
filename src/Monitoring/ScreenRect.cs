namespace Daltemex.Core.Monitoring;

/// <summary>
/// Screen rectangle given by its left/top corner and size.
/// </summary>
public readonly record struct ScreenRect
(
    double Left,
    double Top,
    double Width,
    double Height
)
{
    /// <summary>
    /// True for a non-finite or non-positive rectangle.
    /// </summary>
    public bool IsEmpty =>
        Width <= 0 ||
        Height <= 0 ||
        !double.IsFinite(Left) ||
        !double.IsFinite(Top);

    /// <summary>
    /// Right and Bottom are exclusive edges, because IntersectsWith compares with strict &lt;.
    /// Rectangles that only touch, such as Left 0 Width 10 and Left 10, do not intersect.
    /// </summary>
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    /// <summary>
    /// Empty rectangles intentionally do not intersect.
    /// </summary>
    public bool IntersectsWith(ScreenRect other) =>
        !IsEmpty &&
        !other.IsEmpty &&
        Left < other.Right &&
        other.Left < Right &&
        Top < other.Bottom &&
        other.Top < Bottom;
}
