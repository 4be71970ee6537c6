using DorriRix.Abstractions.Geo;

namespace DorriRix.Abstractions.Platform;

/// <summary>
/// Результат однократного запроса геопозиции у операционной системы телефона/планшета:
/// статус, координаты и точность в метрах.
/// При статусе, отличном от <see cref="PhoneLocationStatus.Ok"/>, поля координат
/// не несут осмысленного значения.
/// </summary>
public sealed record PhoneLocationResult(
    PhoneLocationStatus Status,
    GeoPoint Position,
    double AccuracyMeters,
    string Detail)
{
    /// <summary>Результат-ошибка без координат (accuracy NaN, Position = None).</summary>
    public static PhoneLocationResult Failure(PhoneLocationStatus status, string detail) =>
        new(status, GeoPoint.None, double.NaN, detail);
}
