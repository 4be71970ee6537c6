using Avalonia.Platform.Storage;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;

namespace DorriRix.Views;

/// <summary>바깥 지도 앱·브라우저를 UI 쪽 Launcher 로 연다. 주소는 <see cref="ExternalMapUrls"/> 가 만든다.</summary>
public static class ExternalMapLauncher
{
    /// <summary>
    /// 네이버 지도를 연다: 휴대폰이면 먼저 앱으로, 안 되면 웹으로. 아무것도 열리지 않으면 false.
    /// </summary>
    public static async Task<bool> OpenNaverAsync(ILauncher launcher, double latitude, double longitude, double metersPerPixel)
    {
        // The nmap scheme has a handler only where the Naver Map app can be installed; on a desktop
        // the shell would ask which program should open it, so only phones try the app.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            try
            {
                if (await launcher.LaunchUriAsync(new Uri(ExternalMapUrls.GetNaverMapAppUri(latitude, longitude, metersPerPixel))))
                    return true;
            }
            catch (Exception ex)
            {
                AppLogger.Info("MAP", "네이버 지도 앱을 열지 못해 웹으로 엽니다: " + ex.Message);
            }
        }

        var url = ExternalMapUrls.GetNaverMapWebUrl(latitude, longitude, metersPerPixel);
        AppLogger.Info("MAP", "네이버 지도 브라우저 실행: " + url);
        return await launcher.LaunchUriAsync(new Uri(url));
    }
}
