using System;
using System.Globalization;

namespace DorriRix.Core.Geo;

/// <summary>
/// 같은 자리를 바깥 지도(네이버 지도·구글 위성지도·카카오맵)로 여는 주소를 만든다.
/// </summary>
public static class ExternalMapUrls
{
    private const double DefaultZoom = 18;

    /// <summary>
    /// 화면의 m/px 에 맞는 웹 지도 줌(소수). m/px 를 모르면(0 이하) 18.
    /// </summary>
    public static double GetZoomLevel(double latitude, double metersPerPixel)
    {
        if (!(metersPerPixel > 0))
        {
            return DefaultZoom;
        }
        // Kept fractional so the external map opens at the scale on screen.
        return Math.Clamp(WebMercatorProjection.IdealZoom(metersPerPixel, latitude), 2, 21);
    }

    /// <summary>구글 지도 위성 보기 주소. m/px 를 주지 않으면 기본 줌.</summary>
    public static string GetGoogleMapSatelliteUrl(double latitude, double longitude, double metersPerPixel = 0)
        // data=!3m1!1e3 switches the map to the satellite layer.
        => string.Create(CultureInfo.InvariantCulture,
            $"https://www.google.com/maps/@{latitude:F7},{longitude:F7},{GetZoomLevel(latitude, metersPerPixel):0.#}z/data=!3m1!1e3");

    /// <summary>카카오맵 좌표 링크. 이름이 없으면 표식이 안 뜰 수 있어 이름을 붙인다.</summary>
    public static string GetKakaoMapUrl(double latitude, double longitude)
        => string.Create(CultureInfo.InvariantCulture,
            $"https://map.kakao.com/link/map/{Uri.EscapeDataString("선택 위치")},{latitude:F7},{longitude:F7}");

    /// <summary>네이버 지도 앱 주소(nmap). 앱이 깔린 휴대폰에서만 열린다.</summary>
    public static string GetNaverMapAppUri(double latitude, double longitude, double metersPerPixel)
        => string.Create(CultureInfo.InvariantCulture,
            $"nmap://map?lat={latitude:F7}&lng={longitude:F7}&zoom={Math.Round(GetZoomLevel(latitude, metersPerPixel)):0}&appname=dorririx");

    /// <summary>네이버 지도 웹 주소. c= 는 경도, 위도, 줌 순서다.</summary>
    public static string GetNaverMapWebUrl(double latitude, double longitude, double metersPerPixel)
        => string.Create(CultureInfo.InvariantCulture,
            $"https://map.naver.com/p?c={longitude:F7},{latitude:F7},{GetZoomLevel(latitude, metersPerPixel):0.#},0,0,0,dh");
}
