using System.Collections.Generic;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// EPSG 코드로 좌표계를 고른다.
///
/// 이유: 같은 "GeoTIFF"라도 WGS84 경위도인 것과 투영 좌표계(예: EPSG:5186 = TM 중부원점)인
/// 것이 섞여 온다. 좌표계를 무시하면 5186 값을 WGS84 도로 읽어 실제 지점과 어긋난다.
/// EPSG 코드마다 투영 매개변수를 등록해 두고 코드 하나로 결정론적으로 정합한다.
/// </summary>
public static class ProjectedCrs
{
    /// <summary>
    /// GRS80 and WGS84 share the semi-major axis and differ only in inverse flattening, so mixing
    /// them up shifts results by well under a millimetre yet still changes them.
    /// </summary>
    private const double Grs80SemiMajorAxis = 6378137.0;
    private const double Grs80InverseFlattening = 298.257222101;
    private const double Wgs84SemiMajorAxis = 6378137.0;
    private const double Wgs84InverseFlattening = 298.257223563;

    /// <summary>
    /// Every Korea 2000 belt shares origin latitude 38°, scale 1.0 and false offsets 200,000 E /
    /// 600,000 N; only the central meridian differs.
    /// </summary>
    private static TransverseMercatorProjection KoreaBelt(
        int epsg, string name, double centralMeridian) =>
        new(epsg, name, Grs80SemiMajorAxis, Grs80InverseFlattening,
            originLatitudeDegrees: 38, centralMeridian, 1.0,
            falseEasting: 200000, falseNorthing: 600000);

    /// <summary>
    /// The zone number in the name comes from the EPSG code: 32651 - 32600 gives "Zone 51N".
    /// </summary>
    private static TransverseMercatorProjection Utm(int epsg, double centralMeridian) =>
        new(epsg, $"WGS 84 / UTM Zone {epsg - 32600}N",
            Wgs84SemiMajorAxis, Wgs84InverseFlattening, 0, centralMeridian,
            0.9996, 500000, 0);

    // 한반도는 다섯 좌표계에 흩어진다. TM이냐 UTM이냐, 몇 원점이냐가 EPSG 코드 하나로 답해진다.
    private static readonly Dictionary<int, TransverseMercatorProjection> Registry = new()
    {
        [5185] = KoreaBelt(5185, "Korea 2000 / 서부원점", 125),
        [5186] = KoreaBelt(5186, "Korea 2000 / 중부원점", 127),
        [5187] = KoreaBelt(5187, "Korea 2000 / 동부원점", 129),
        [5188] = KoreaBelt(5188, "Korea 2000 / 동해원점", 131),

        // UTM-K: 중앙자오선 127.5°, 축척계수 0.9996, 가산값 동 1,000 km·북 2,000 km.
        [5179] = new TransverseMercatorProjection(5179, "Korea 2000 / 통합원점(UTM-K)",
            Grs80SemiMajorAxis, Grs80InverseFlattening, 38, 127.5, 0.9996,
            1000000, 2000000),

        [32651] = Utm(32651, 123),
        [32652] = Utm52NProjection.Projection,
        [32653] = Utm(32653, 135),
    };

    /// <summary>
    /// Exposes the live key view of the registry, so the set always matches what TryGet can
    /// resolve.
    /// </summary>
    public static IReadOnlyCollection<int> SupportedEpsg => Registry.Keys;

    public static bool TryGet(int epsg, out TransverseMercatorProjection projection) =>
        Registry.TryGetValue(epsg, out projection!);

    public static bool IsSupported(int epsg) => Registry.ContainsKey(epsg);

    /// <summary>
    /// Code 0 is kept separate from an unknown code, so "no EPSG in the header" reads differently
    /// from "an EPSG this app does not register".
    /// </summary>
    public static string Describe(int epsg) => epsg switch
    {
        0 => "좌표계 미확인 (영상 헤더에 EPSG 가 없음)",
        _ => Registry.TryGetValue(epsg, out var p)
            ? $"EPSG:{epsg} {p.Name}"
            : $"EPSG:{epsg} (이 앱이 모르는 좌표계)",
    };
}
