/*
 * Context-menu handlers that act on _menuPoint, the map position where the menu was opened. Copy
 * items build text and pass it with a status message to CopyToClipboardAsync. Map items first
 * require a launcher from the hosting top level and quietly do nothing without one. They then
 * build the map's address and hand LaunchExternalAsync a deferred launch with a display name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Geo;
using DorriRix.Core.Maps;
using DorriRix.Core.Staking;

namespace DorriRix.Views;

/// <summary>지도 메뉴 항목 처리 — 점 표·좌표 복사와 외부 지도 열기.</summary>
public sealed partial class MapCanvasControl : Control
{
    private async void OnCopyPointTableClick(object? sender, RoutedEventArgs e)
    {
        // A null StakePoints yields an empty table, and the message then reports 0 points.
        var csv = StakePointCsv.Format(StakePoints ?? Array.Empty<StakePoint>());
        await CopyToClipboardAsync(csv, $"점 {StakePoints?.Count ?? 0}개를 표(CSV)로 복사했습니다 — 엑셀·메모장에 붙여 넣으세요");
    }

    private async void OnCopyCoordinateClick(object? sender, RoutedEventArgs e)
    {
        // 메뉴를 연 자리의 좌표(십진도) — 포인트 추가 없이 그 자리의 위경도만 복사
        var text = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{_menuPoint.Latitude:F7}, {_menuPoint.Longitude:F7}");
        await CopyToClipboardAsync(text, $"좌표를 복사했습니다 — {text}");
    }

    private async void OnOpenNaverMapClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.Launcher is not { } launcher) return;
        // The scale comes from TryGetViewCenter, falling back to 0 when no view center is
        // available.
        var mpp = TryGetViewCenter(out _, out var meters) ? meters : 0;
        await LaunchExternalAsync("네이버 지도", () => ExternalMapLauncher.OpenNaverAsync(launcher, _menuPoint.Latitude, _menuPoint.Longitude, mpp));
    }

    private async void OnOpenGoogleSatelliteMapClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.Launcher is not { } launcher) return;
        var url = ExternalMapUrls.GetGoogleMapSatelliteUrl(_menuPoint.Latitude, _menuPoint.Longitude);
        Core.Diagnostics.AppLogger.Info("MAP", "구글 위성지도 브라우저 실행: " + url);
        // The launch is passed as a lambda so that LaunchExternalAsync starts it itself.
        await LaunchExternalAsync("구글 지도", () => launcher.LaunchUriAsync(new Uri(url)));
    }

    private async void OnOpenKakaoMapClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.Launcher is not { } launcher) return;
        var url = ExternalMapUrls.GetKakaoMapUrl(_menuPoint.Latitude, _menuPoint.Longitude);
        Core.Diagnostics.AppLogger.Info("MAP", "카카오 지도 브라우저 실행: " + url);
        await LaunchExternalAsync("카카오 지도", () => launcher.LaunchUriAsync(new Uri(url)));
    }
}
