using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Diagnostics;
using DorriRix.Core.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Gnss.Ubx;
using DorriRix.Core.Staking;
using DorriRix.Services;

namespace DorriRix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Crops a high-resolution patch for the visible content area from the layer that shows
    /// <paramref name="preferredSource"/>, or else from the layer covering the center of the view.
    /// The patch bounds are returned in base pixels.
    /// </summary>
    public async Task<HighResPatchResult?> CreateHighResPatchAsync(
        Bitmap? preferredSource,
        double viewContentX, double viewContentY, double viewContentW, double viewContentH,
        double screenW, double screenH,
        CancellationToken token)
    {
        // Layers are matched by reference, so only the exact bitmap instance on screen counts; an
        // equal copy would fall through to the center lookup.
        var layer = preferredSource is null
            ? null
            : Layers.FirstOrDefault(l => ReferenceEquals(l.Bitmap, preferredSource));
        if (layer is null)
        {
            // With no preferred bitmap or no layer showing it, the layer under the center of the
            // view is used.
            layer = FindLayerCovering(viewContentX + viewContentW / 2d, viewContentY + viewContentH / 2d);
        }
        if (layer is null)
        {
            return null;
        }

        // A layer whose transform cannot be inverted cannot map view coordinates into its pixels,
        // so no patch is made.
        if (!layer.ToBasePixels.TryInvert(out Affine2D toLayer))
        {
            return null;
        }

        // Both corners of the view are mapped rather than the origin plus size, because the
        // inverse may flip or scale an axis; the min and abs below rebuild a positive box from
        // them.
        var (x0, y0) = toLayer.Apply(viewContentX, viewContentY);
        var (x1, y1) = toLayer.Apply(viewContentX + viewContentW, viewContentY + viewContentH);
        double layerX = Math.Min(x0, x1);
        double layerY = Math.Min(y0, y1);
        double layerW = Math.Abs(x1 - x0);
        double layerH = Math.Abs(y1 - y0);
        // A zero-size view, or a transform that collapses it, gives an empty box that could not be
        // cropped.
        if (layerW <= 0d || layerH <= 0d)
        {
            return null;
        }

        // The overview size is read here, before the worker runs, so the crop is measured against
        // the bitmap the layer held at this moment.
        int overviewWidth = layer.Bitmap.PixelSize.Width;
        int overviewHeight = layer.Bitmap.PixelSize.Height;

        HighResPatchData? patch = await _fileWorker.RunAsync<HighResPatchData?>(
            ct => ReadLayerPatch(layer, layerX, layerY, layerW, layerH, overviewWidth, overviewHeight, screenW, screenH, ct),
            token).ConfigureAwait(false);
        if (!patch.HasValue)
        {
            return null;
        }

        // The reader is tracked only after a patch was actually read; a cancelled or empty read
        // leaves nothing to track.
        TrackOpenReader(layer);

        HighResPatchData data = patch.Value;
        // The reader works in the layer's own pixels, so both corners go back through
        // ToBasePixels; min/abs keep the box upright even when the transform flips an axis.
        var (left, top) = layer.ToBasePixels.Apply(data.ContentX, data.ContentY);
        var (right, bottom) = layer.ToBasePixels.Apply(data.ContentX + data.ContentWidth, data.ContentY + data.ContentHeight);
        HighResPatchData mapped = data with
        {
            ContentX = Math.Min(left, right),
            ContentY = Math.Min(top, bottom),
            ContentWidth = Math.Abs(right - left),
            ContentHeight = Math.Abs(bottom - top),
        };
        // The source bitmap is returned with the patch so the caller can tell whether the layer it
        // was cut from is still the one shown.
        return new HighResPatchResult(mapped, layer.Bitmap);
    }

    /// <summary>
    /// Takes text shared from another app, finds a position in it (directly or through the links
    /// it contains) and adds a stake point there.
    /// </summary>
    public async Task ReceiveSharedTextAsync(string text)
    {
        // At most 120 characters are logged and shown to the user, with an ellipsis when cut.
        string preview = text.Length <= 120 ? text : text.Substring(0, 120) + "…";
        AppLogger.Info("SHARE", "다른 앱에서 받음: " + preview.Replace('\n', ' '));

        // Coordinates in the text itself take precedence; links are only followed when none are
        // found, and the first link that resolves wins.
        if (!SharedLocationParser.TryParse(text, out GeoPoint position))
        {
            foreach (string link in SharedLocationParser.FindLinks(text))
            {
                CustomStatusMessage = "받은 주소에서 자리를 찾는 중…";
                // Resuming on the captured context keeps the status and store updates on the UI
                // thread.
                position = await SharedLinkResolver.TryResolveAsync(link, default(CancellationToken)).ConfigureAwait(true);
                if (position.IsValid)
                {
                    break;
                }
            }
        }

        if (!position.IsValid)
        {
            CustomStatusMessage = "받은 내용에서 좌표를 찾지 못했습니다";
            ShowNotice("좌표를 찾지 못했습니다",
                "다른 지도에서 받은 내용에 위경도가 없었습니다." + Environment.NewLine + Environment.NewLine
                + "구글 지도라면 장소 이름 대신 지도를 길게 눌러 떨어뜨린 핀(«드롭된 핀»)을 보내 주세요. 좌표(예: 37.6148874, 128.7419226)를 복사해 보내도 됩니다."
                + Environment.NewLine + Environment.NewLine
                + "받은 내용: " + preview);
            return;
        }

        StakePoint point = Store.Add(number => CreateSharedStakePoint(number, position));
        RefreshStakePoints();
        CenterRequested?.Invoke(this, position);
        CustomStatusMessage = point.DisplayName + " — 다른 지도에서 받은 자리를 찍었습니다";
        AppLogger.Info("SHARE", point.CoordinateLine + " 을 받은 자리로 찍었습니다.");
    }

    /// <summary>
    /// Sends the commands that switch the connected receiver to UBX output, without saving them
    /// on the receiver, and waits for the acknowledgements.
    /// </summary>
    private async Task SwitchReceiverToUbxAsync()
    {
        var link = _gnssLink;
        if (link is null)
        {
            return;
        }

        // Acknowledgements left from an earlier attempt are dropped so they cannot satisfy this
        // one, and so is a refusal seen then.
        lock (_pendingUbxAcks)
        {
            _pendingUbxAcks.Clear();
            _ubxNakSeen = false;
        }

        UbxReceiverVersion? version = await IdentifyUbloxReceiverAsync();
        int rateHz = MeasurementRateHz;
        // An M8 or older receiver is capped at 5 Hz, so a setting of 10 Hz goes out as 5 Hz; when
        // the version is unknown, the setting is sent unchanged.
        if ((version?.IsM8OrOlder ?? false) && rateHz > UbxReceiverVersion.M8RtkMaxRateHz)
        {
            rateHz = UbxReceiverVersion.M8RtkMaxRateHz;
            AppLogger.Warn("GNSS", $"M8 세대 수신기라 측위 주기를 설정값 {MeasurementRateHz}Hz 대신 {rateHz}Hz 로 보냅니다(RTK 사양 상한).");
        }

        var commands = UbxPacketBuilder.CreateSwitchToUbxCommands(rateHz);
        // Sending runs off the UI thread; only the commands that actually went out are awaited as
        // acknowledgements.
        List<(byte, byte)> sent = await Task.Run(() => SendUbxCommandsAsync(link, commands));
        lock (_pendingUbxAcks)
        {
            foreach (var ack in sent)
            {
                _pendingUbxAcks.Add(ack);
            }
        }

        int count = sent.Count;
        CustomStatusMessage = count > 0
            ? $"수신기 연결됨 — UBX {rateHz}Hz 전환 명령을 보내고 답을 기다립니다 (수신기에 저장하지 않음)"
              + (rateHz != MeasurementRateHz ? $" · M8 세대라 {rateHz}Hz 로 낮춤" : "")
            : "수신기 연결됨 — UBX 전환 명령을 보내지 못했습니다";
        if (count == 0)
        {
            return;
        }

        // The timeout is armed only when something was sent, and it holds this link so a later
        // reconnect is not affected.
        DispatcherTimer.RunOnce(() => OnUbxAckTimeout(link), UbxAckTimeout);
    }

    /// <summary>Basemap steps: off, the default, a custom one, or full.</summary>
    private enum BasemapStep { Off, Default, Custom, Full }
}

/// <summary>
/// A layer rendering of a specific mode, together with the transform it is drawn with.
/// Returned whole because another mode may render while this is being prepared — reading
/// the current values back inside would mix two different renderings together.
/// </summary>
public readonly record struct OrthoOverlay(Avalonia.Media.Imaging.Bitmap? Detail, Avalonia.Media.Imaging.Bitmap? Coarse, Affine2D Transform);

/// <summary>
/// The centre of the visible map view, in the base image's projection, and its metres per screen
/// pixel.
/// </summary>
public readonly record struct MapViewState(double Easting, double Northing, double MetersPerPixel)
{
    public bool IsValid => double.IsFinite(Easting) && double.IsFinite(Northing)
                           && double.IsFinite(MetersPerPixel) && MetersPerPixel > 0;
}

/// <summary>
/// The high-resolution patch and the exact bitmap it cropped, together.
/// </summary>
public readonly record struct HighResPatchResult(HighResPatchData Data, Bitmap? Source);
