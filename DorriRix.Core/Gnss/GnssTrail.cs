using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Gnss;

/// <summary>
/// 궤적에 보관하는 한 점. 시각이 지난 정도에 따른 표시 불투명도를 포함한다.
/// </summary>
public readonly record struct TrailSample(GeoPoint Position, FixQuality Quality, double AgeSeconds, double Opacity);

/// <summary>
/// 최근 fix를 보관하고 시간이 지남에 따라 선명도를 낮춰 보여준다.
/// 표시 불가능한 fix는 궤적에 넣지 않아 엉뚱한 점이 남지 않게 한다.
/// </summary>
public sealed class GnssTrail
{
    /// <summary>보관 시간의 기본값.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(10);

    /// <summary>보관하는 점 수의 기본 상한.</summary>
    public const int DefaultMaxSamples = 600;

    private readonly int _maxSamples;
    /// <summary>
    /// Kept sorted by timestamp so both trims can drop from the front only.
    /// </summary>
    private readonly List<(GeoPoint Position, FixQuality Quality, DateTime Utc)> _samples = [];
    private TimeSpan _window;

    /// <summary>궤적 창. 지나간 시간이 창을 넘으면 오래된 점부터 제거한다.</summary>
    public TimeSpan Window
    {
        get => _window;
        set
        {
            if (value <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "궤적 창은 0보다 커야 합니다.");
            }

            _window = value;
        }
    }

    public GnssTrail(TimeSpan? window = null, int maxSamples = DefaultMaxSamples)
    {
        var resolved = window ?? DefaultWindow;
        if (resolved <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(window), "궤적 창은 0보다 커야 합니다.");
        }

        _window = resolved;
        if (maxSamples <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSamples), "점의 상한은 0보다 커야 합니다.");
        }

        _maxSamples = maxSamples;
    }

    /// <summary>아직 보관 기간이 지나 제거하지 않은 마지막 fix 이력의 개수다.</summary>
    public int Count => _samples.Count;

    /// <summary>
    /// 표시 가능한 fix를 시각 순으로 보관하며, 점을 넣었으면 <c>true</c>를 반환한다.
    /// </summary>
    public bool Add(GnssFix fix, DateTime timestampUtc)
    {
        if (!fix.CanDisplay)
        {
            return false;
        }

        _samples.Add((fix.Position, fix.Quality, timestampUtc));
        // Only a sample older than the previous last one triggers the sort; in-order adds stay
        // cheap.
        if (_samples.Count > 1 && _samples[^1].Utc < _samples[^2].Utc)
        {
            _samples.Sort((left, right) => left.Utc.CompareTo(right.Utc));
        }

        // The cap drops the oldest samples first, independent of the time window.
        while (_samples.Count > _maxSamples)
        {
            _samples.RemoveAt(0);
        }

        return true;
    }

    public void Clear() => _samples.Clear();

    /// <summary>
    /// 창을 넘은 점을 지우고 남은 점을 오래된 점부터 나이순으로 돌려준다. 남은 점이
    /// 없으면 빈 배열을 돌려준다.
    /// </summary>
    public IReadOnlyList<TrailSample> GetSamples(DateTime nowUtc)
    {
        var windowSeconds = Window.TotalSeconds;
        // Points exactly one window old are kept; a clock moved backwards removes nothing here.
        while (_samples.Count > 0 && (nowUtc - _samples[0].Utc).TotalSeconds > windowSeconds)
        {
            _samples.RemoveAt(0);
        }

        if (_samples.Count == 0)
        {
            return [];
        }

        var result = new TrailSample[_samples.Count];
        for (var index = 0; index < _samples.Count; index++)
        {
            var (position, quality, utc) = _samples[index];
            var age = (nowUtc - utc).TotalSeconds;
            // A future timestamp is clamped to age zero, so it shows at full opacity.
            if (age < 0)
            {
                age = 0;
            }

            // Opacity falls linearly with age: in a 10 s window a 2.5 s old point gets 0.75.
            var opacity = Math.Clamp(1.0 - (age / windowSeconds), 0.0, 1.0);
            result[index] = new TrailSample(position, quality, age, opacity);
        }

        return result;
    }
}
