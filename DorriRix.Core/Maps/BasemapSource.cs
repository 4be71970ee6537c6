using System.Globalization;

namespace DorriRix.Core.Maps;

/// <summary>
/// 배경지도 타일(XYZ) 출처 하나. <see cref="Id"/> 는 디스크 캐시 폴더 이름으로도 쓰인다.
/// </summary>
public sealed record BasemapSource(
    string Id,
    string DisplayName,
    string Attribution,
    bool IsUnofficial,
    int MaxZoom,
    string UrlTemplate)
{
    /// <summary>URL 틀의 <c>{z}</c>, <c>{x}</c>, <c>{y}</c>, <c>{id}</c> 를 채운 타일 주소.</summary>
    public string BuildUrl(TileIndex tile) => UrlTemplate
        .Replace("{z}", tile.Z.ToString(CultureInfo.InvariantCulture))
        .Replace("{x}", tile.X.ToString(CultureInfo.InvariantCulture))
        .Replace("{y}", tile.Y.ToString(CultureInfo.InvariantCulture))
        .Replace("{id}", Id);
}
