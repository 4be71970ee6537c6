using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;

namespace DorriRix.Core.Geo;

/// <summary>정렬 결과: 영상 픽셀 → 기준 픽셀 변환과 그 까닭(한국어).</summary>
public readonly record struct OrthoLayerAlignment(bool IsAligned, Affine2D Transform, string Reason);

/// <summary>
/// 한 영상을 기준 영상 위에 얹는 변환을 구한다: 영상 픽셀 → 모델 좌표 → (좌표계가 다르면
/// 경위도를 거쳐 다시 투영) → 기준 픽셀.
/// </summary>
public static class OrthoLayerAligner
{
    public static OrthoLayerAlignment Align(in OrthoImageInfo baseInfo, in OrthoImageInfo layer)
    {
        if (!baseInfo.Reference.IsKnown)
        {
            return Refuse("기준 이미지에 지오참조가 없어 겹칠 수 없습니다.");
        }
        if (!layer.Reference.IsKnown || layer.Width <= 0 || layer.Height <= 0)
        {
            return Refuse("지오참조가 없어 좌표를 낼 수 없습니다 — 그림으로만 보입니다.");
        }

        var reproject = layer.ProjectedEpsg != baseInfo.ProjectedEpsg;
        TransverseMercatorProjection? from = null, to = null;
        if (reproject && !(ProjectedCrs.TryGet(layer.ProjectedEpsg, out from) && ProjectedCrs.TryGet(baseInfo.ProjectedEpsg, out to)))
        {
            return Refuse($"좌표계를 바꿀 수 없어 겹칠 수 없습니다: {ProjectedCrs.Describe(layer.ProjectedEpsg)} → {ProjectedCrs.Describe(baseInfo.ProjectedEpsg)}");
        }

        // Corners and centre are mapped exactly; the affine takes the mean edge vectors and is
        // pinned at the centre. With one CRS the map is affine and the fit is exact.
        double w = layer.Width, h = layer.Height;
        var points = new (double X, double Y)[5];
        var pixels = new[] { (0.0, 0.0), (w, 0.0), (0.0, h), (w, h), (w / 2, h / 2) };
        for (var i = 0; i < pixels.Length; i++)
        {
            var model = layer.Reference.ToModel(pixels[i].Item1, pixels[i].Item2);
            if (reproject) model = to!.ToPlane(from!.ToGeographic(model));
            if (!baseInfo.Reference.TryToPixel(model, out points[i].X, out points[i].Y))
            {
                return Refuse("좌표를 기준 이미지로 옮기지 못했습니다.");
            }
        }

        var m11 = (points[1].X - points[0].X + points[3].X - points[2].X) / (2 * w);
        var m12 = (points[1].Y - points[0].Y + points[3].Y - points[2].Y) / (2 * w);
        var m21 = (points[2].X - points[0].X + points[3].X - points[1].X) / (2 * h);
        var m22 = (points[2].Y - points[0].Y + points[3].Y - points[1].Y) / (2 * h);
        var transform = new Affine2D(m11, m12, m21, m22,
            points[4].X - m11 * w / 2 - m21 * h / 2,
            points[4].Y - m12 * w / 2 - m22 * h / 2);
        if (!transform.IsKnown)
        {
            return Refuse("좌표를 기준 이미지로 옮기지 못했습니다.");
        }

        return new OrthoLayerAlignment(true, transform, reproject
            ? $"{ProjectedCrs.Describe(layer.ProjectedEpsg)} → {ProjectedCrs.Describe(baseInfo.ProjectedEpsg)} 로 바꿔 겹쳤습니다."
            : $"기준 이미지와 같은 좌표계로 겹쳤습니다 ({ProjectedCrs.Describe(baseInfo.ProjectedEpsg)}).");
    }

    private static OrthoLayerAlignment Refuse(string reason) => new(false, Affine2D.Identity, reason);
}
