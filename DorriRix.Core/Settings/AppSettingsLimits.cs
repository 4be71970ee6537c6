/*
 * Clamps the rate, trail and opacity settings to fixed bounds; an out-of-range value becomes the
 * nearest bound.
 */
namespace DorriRix.Core.Settings;

/// <summary>설정값이 허용 범위를 벗어나지 않게 자르는 규칙.</summary>
public static class AppSettingsLimits
{
    private const int MinMeasurementRateHz = 1;
    private const int MaxMeasurementRateHz = 20;
    private const int MaxTrailSeconds = 600;
    private const double MinBasemapOpacity = 0.05;
    private const double MaxBasemapOpacity = 0.80;

    /// <summary>
    /// The 1 Hz floor keeps the interval division nonzero: 0 Hz gives 1000 ms, and 50 Hz clamps to
    /// 20 Hz, giving 50 ms.
    /// </summary>
    public static int ClampMeasurementRateHz(int hz) => Math.Clamp(hz, MinMeasurementRateHz, MaxMeasurementRateHz);

    /// <summary>측정 간격(ms) = 1000 / 자른 측위 주기.</summary>
    public static ushort MeasurementIntervalMilliseconds(int hz) => (ushort)(1000 / ClampMeasurementRateHz(hz));

    /// <summary>0 은 궤적 끔.</summary>
    public static int ClampTrailSeconds(int seconds) => Math.Clamp(seconds, 0, MaxTrailSeconds);

    /// <summary>
    /// For example, 1.0 becomes 0.80.
    /// </summary>
    public static double ClampBasemapOpacity(double opacity) => Math.Clamp(opacity, MinBasemapOpacity, MaxBasemapOpacity);
}
