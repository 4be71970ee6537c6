namespace DorriRix.Core.Input;

/// <summary>
/// A release velocity: screen pixels per second, and log2-zoom per second.
/// </summary>
public readonly record struct FlingVelocity(double X, double Y, double LogZoom)
{
    public static FlingVelocity Zero => default;
    public double Speed => Math.Sqrt(X * X + Y * Y);
}

/// <summary>
/// Estimates the release velocity from a short history of timestamped samples.
/// A finger stops before lifting, so the sample nearest the release is usually
/// stationary and would discard the momentum.
/// </summary>
public sealed class FlingTracker
{
    /// <summary>
    /// Seconds of history, measured back from the latest sample, that feed the velocity estimate.
    /// </summary>
    public const double Window = 0.08;

    /// <summary>
    /// Samples older than this are dropped. After a pause the next lift must
    /// not report the velocity from the previous flick.
    /// </summary>
    public const double StaleAfter = 0.06;

    const int Capacity = 16;

    readonly (double Seconds, double X, double Y, double LogZoom)[] _samples = new (double, double, double, double)[Capacity];
    int _count;
    int _next;

    public void Reset()
    {
        _count = 0;
        _next = 0;
    }

    /// <param name="seconds">Monotonic clock, e.g. Environment.TickCount64 / 1000.</param>
    public void Add(double seconds, double x, double y, double zoom)
    {
        // Zoom must be positive because its log is stored. The negated comparison also rejects
        // NaN.
        if (!double.IsFinite(seconds) || !double.IsFinite(x) || !double.IsFinite(y) || !(zoom > 0))
        {
            return;
        }
        _samples[_next] = (seconds, x, y, Math.Log(zoom));
        _next = (_next + 1) % Capacity;
        // This is a ring buffer. Once 16 samples are stored, each new sample overwrites the
        // oldest.
        _count = Math.Min(_count + 1, Capacity);
    }

    public FlingVelocity VelocityAt(double now)
    {
        if (_count < 2)
        {
            return FlingVelocity.Zero;
        }
        var latest = _samples[(_next - 1 + Capacity) % Capacity];
        if (now - latest.Seconds > StaleAfter)
        {
            return FlingVelocity.Zero;
        }

        // Starting from the previous sample means two samples are always used, even if that sample
        // is older than Window.
        var earliest = _samples[(_next - 2 + Capacity) % Capacity];
        // Walks backward while samples stay within Window of the latest one, ending on the oldest
        // sample still inside it.
        for (var i = 2; i <= _count; i++)
        {
            var sample = _samples[(_next - i + Capacity) % Capacity];
            if (latest.Seconds - sample.Seconds > Window)
            {
                break;
            }
            earliest = sample;
        }

        var span = latest.Seconds - earliest.Seconds;
        // Guards against dividing by a near-zero span when timestamps repeat.
        if (span <= 0.0001)
        {
            return FlingVelocity.Zero;
        }
        return new FlingVelocity(
            (latest.X - earliest.X) / span,
            (latest.Y - earliest.Y) / span,
            (latest.LogZoom - earliest.LogZoom) / span);
    }
}

/// <summary>
/// Exponential deceleration. Chosen over a constant-drag (friction) model: the
/// stop is computed, not accumulated, so a frame that arrives late lands at the
/// same place as an on-time one.
/// </summary>
public static class FlingMotion
{
    public const double TimeConstant = 0.125;
    public const double StartSpeed = 150;
    public const double StartZoomSpeed = 0.6;
    public const double MaxSpeed = 4000;
    public const double MaxZoomSpeed = 1.6;
    public const double StopSpeed = 60;
    public const double StopZoomSpeed = 0.03;

    /// <summary>
    /// Decides whether a release starts a fling at all. A slow drag-and-hold must
    /// not turn into one, and the zoom axis has its own, much smaller threshold —
    /// a pinch produces little real movement.
    /// </summary>
    public static FlingVelocity Launch(FlingVelocity released)
    {
        var x = released.X;
        var y = released.Y;
        var speed = released.Speed;
        var zoom = released.LogZoom;
        if (!double.IsFinite(speed) || !double.IsFinite(zoom))
        {
            return FlingVelocity.Zero;
        }
        // The start threshold applies to the combined x/y magnitude, not to each axis separately.
        var flings = speed >= StartSpeed;
        var scales = Math.Abs(zoom) >= StartZoomSpeed;
        if (!flings && !scales)
        {
            return FlingVelocity.Zero;
        }
        if (!flings)
        {
            x = 0;
            y = 0;
        }
        else if (speed > MaxSpeed)
        {
            // Both axes are scaled by the same factor, so the direction is kept. For example, 8000
            // px/s gives a factor of 0.5.
            var cap = MaxSpeed / speed;
            x *= cap;
            y *= cap;
        }
        // The zoom axis is capped on its own scale, separately from panning.
        zoom = scales ? Math.Clamp(zoom, -MaxZoomSpeed, MaxZoomSpeed) : 0;
        return new FlingVelocity(x, y, zoom);
    }

    /// <summary>
    /// Advances the motion by <paramref name="seconds"/>. <paramref name="dx"/>,
    /// <paramref name="dy"/> and <paramref name="dLogZoom"/> are the displacement
    /// over the interval, which is analytic and therefore independent of step size.
    /// A zero return velocity means the motion has stopped.
    /// </summary>
    public static FlingVelocity Step(
        FlingVelocity velocity, double seconds, out double dx, out double dy, out double dLogZoom)
    {
        // A zero, negative or non-finite interval moves nothing and leaves the velocity unchanged.
        if (seconds <= 0 || !double.IsFinite(seconds))
        {
            dx = dy = dLogZoom = 0;
            return velocity;
        }
        // The velocity follows v·e^(−t/τ), and the displacement is its integral, τ(1−e^(−t/τ))·v.
        // Example: t = 0.125 gives a decay of 0.368 and an integral of 0.079.
        var decay = Math.Exp(-seconds / TimeConstant);
        var integral = TimeConstant * (1 - decay);
        dx = velocity.X * integral;
        dy = velocity.Y * integral;
        dLogZoom = velocity.LogZoom * integral;

        var remaining = new FlingVelocity(
            velocity.X * decay,
            velocity.Y * decay,
            velocity.LogZoom * decay);
        // Pan settles on its magnitude, so x and y are zeroed together.
        var settledPan = remaining.Speed < StopSpeed;
        var settledZoom = Math.Abs(remaining.LogZoom) < StopZoomSpeed;
        if (settledPan && settledZoom)
        {
            return FlingVelocity.Zero;
        }
        // Each axis settles on its own time.
        return new FlingVelocity(
            settledPan ? 0 : remaining.X,
            settledPan ? 0 : remaining.Y,
            settledZoom ? 0 : remaining.LogZoom);
    }

    /// <summary>
    /// An exact comparison is enough here because Launch and Step write literal zeros.
    /// </summary>
    public static bool IsStopped(FlingVelocity velocity)
        => velocity.X == 0 && velocity.Y == 0 && velocity.LogZoom == 0;
}
