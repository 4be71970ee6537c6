
/*
 * Turns the positions of two fingers in the previous and current frame into a new
 * ViewportTransform, where a screen point equals the data point times Zoom plus Pan. TryApply
 * handles zoom and pan only. TryApplyRotating also carries a rotation angle in radians around a
 * fixed center. Both methods share the helpers below. On any rejection they return false and leave
 * their outputs equal to their inputs, so a caller can keep the old view.
 */
namespace DorriRix.Core.Input;

/// <summary>
/// 두 손가락 변화로 화면 시점을 바꾸는 수학. 끊긴 포인터를 보정하지 않는다.
/// </summary>
public static class PinchGesture
{
    /// <summary>이 길이보다 가까운 두 손가락 간격은 비율을 만들지 않는다.</summary>
    public const double MinimumContactDistance = 10;

    /// <summary>손가락 거리 변화는 확대율에, 두 손가락의 움직임은 패닝에 반영한다.</summary>
    public static bool TryApply(
        ViewportTransform current,
        ViewPoint previousFirst,
        ViewPoint previousSecond,
        ViewPoint currentFirst,
        ViewPoint currentSecond,
        double minimumZoom,
        double maximumZoom,
        out ViewportTransform updated)
    {
        updated = current;
        // A zero or non-finite zoom would make the scale factor below divide by zero.
        if (current.Zoom <= 0 || !double.IsFinite(current.Zoom))
        {
            return false;
        }

        var previousDistance = Distance(previousFirst, previousSecond);
        var currentDistance = Distance(currentFirst, currentSecond);
        // Fingers closer than the minimum give a noisy or zero-based distance ratio, so that frame
        // is skipped.
        if (previousDistance < MinimumContactDistance || currentDistance < MinimumContactDistance)
        {
            return false;
        }

        // 이전 프레임에 보였던 데이터 원점이 현재의 두 손가락 중심으로 이동해야 한다.
        var zoom = Math.Clamp(
            current.Zoom * (currentDistance / previousDistance),
            minimumZoom,
            maximumZoom);
        // Math.Clamp throws if minimumZoom is greater than maximumZoom, so callers must pass them
        // in order.
        if (!double.IsFinite(zoom) || zoom <= 0)
        {
            return false;
        }

        var factor = zoom / current.Zoom;
        var previousCenter = Midpoint(previousFirst, previousSecond);
        var currentCenter = Midpoint(currentFirst, currentSecond);
        // Scales the view about the old midpoint, so the data under it stays put. For example,
        // with pan 0, midpoint x 100 and zoom going from 1 to 2, panX becomes 100 - 100 * 2 =
        // -100, and data x 100 still maps to 200 - 100 = 100.
        var panX = previousCenter.X - (previousCenter.X - current.PanX) * factor;
        var panY = previousCenter.Y - (previousCenter.Y - current.PanY) * factor;
        // Then moves the view by the midpoint's own shift, so the content follows the fingers.
        panX += currentCenter.X - previousCenter.X;
        panY += currentCenter.Y - previousCenter.Y;

        if (!double.IsFinite(panX) || !double.IsFinite(panY))
        {
            return false;
        }

        updated = new ViewportTransform(zoom, panX, panY);
        return true;
    }

    /// <summary>
    /// 비율은 두 손가락 거리 변화로 계산하고, 방향은 두 손가락이 이루는 각의 변화로 따라간다.
    /// </summary>
    public static bool TryApplyRotating(
        ViewportTransform current,
        double rotation,
        ViewPoint center,
        ViewPoint previousFirst,
        ViewPoint previousSecond,
        ViewPoint currentFirst,
        ViewPoint currentSecond,
        double minimumZoom,
        double maximumZoom,
        out ViewportTransform updated,
        out double updatedRotation)
    {
        updated = current;
        updatedRotation = rotation;
        if (current.Zoom <= 0 || !double.IsFinite(current.Zoom) || !double.IsFinite(rotation))
        {
            return false;
        }

        var previousDistance = Distance(previousFirst, previousSecond);
        var currentDistance = Distance(currentFirst, currentSecond);
        if (previousDistance < MinimumContactDistance || currentDistance < MinimumContactDistance)
        {
            return false;
        }

        var zoom = Math.Clamp(
            current.Zoom * (currentDistance / previousDistance),
            minimumZoom,
            maximumZoom);
        if (!double.IsFinite(zoom) || zoom <= 0)
        {
            return false;
        }

        var previousAngle = Math.Atan2(
            previousSecond.Y - previousFirst.Y,
            previousSecond.X - previousFirst.X);
        var currentAngle = Math.Atan2(
            currentSecond.Y - currentFirst.Y,
            currentSecond.X - currentFirst.X);
        // The inner normalization keeps the frame-to-frame delta in (-π, π]. A finger line
        // crossing the ±π boundary then counts as a small turn, not a near-full turn.
        var nextRotation = NormalizeRadians(
            rotation + NormalizeRadians(currentAngle - previousAngle));

        // 중심을 고정한 채 기존 회전·패닝을 풀어, 이전 기준에 보였던 데이터 점이
        // 회전하는 손가락 중앙으로 이동하도록 뷰포트를 계산한다.
        var previousCenter = Unrotate(Midpoint(previousFirst, previousSecond), center, rotation);
        // Finds the data point that was under the old midpoint by inverting screen = data * zoom +
        // pan on its unrotated coordinates.
        var dataX = (previousCenter.X - current.PanX) / current.Zoom;
        var dataY = (previousCenter.Y - current.PanY) / current.Zoom;
        var targetCenter = Unrotate(Midpoint(currentFirst, currentSecond), center, nextRotation);
        // Chooses the pan so that the same data point lands under the new midpoint at the new zoom
        // and rotation.
        var panX = targetCenter.X - dataX * zoom;
        var panY = targetCenter.Y - dataY * zoom;
        if (!double.IsFinite(panX) || !double.IsFinite(panY))
        {
            return false;
        }

        updated = new ViewportTransform(zoom, panX, panY);
        updatedRotation = nextRotation;
        return true;
    }

    public static ViewPoint Unrotate(ViewPoint point, ViewPoint center, double rotation)
    {
        // Rotates by the negative angle, so Unrotate(Rotate(p, c, r), c, r) returns p apart from
        // rounding.
        return Rotate(point, center, -rotation);
    }

    public static ViewPoint Rotate(ViewPoint point, ViewPoint center, double rotation)
    {
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new ViewPoint(
            center.X + dx * cos - dy * sin,
            center.Y + dx * sin + dy * cos);
    }

    public static double NormalizeRadians(double radians)
    {
        // The % operator keeps the sign of its input, so the result starts in (-2π, 2π) and one
        // correction brings it into (-π, π]. For example, 3π/2 becomes -π/2, and -π becomes π.
        var value = radians % (2 * Math.PI);
        if (value > Math.PI)
        {
            value -= 2 * Math.PI;
        }
        else if (value <= -Math.PI)
        {
            value += 2 * Math.PI;
        }

        return value;
    }

    public static double Distance(ViewPoint first, ViewPoint second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static ViewPoint Midpoint(ViewPoint first, ViewPoint second)
        => new((first.X + second.X) / 2, (first.Y + second.Y) / 2);
}
