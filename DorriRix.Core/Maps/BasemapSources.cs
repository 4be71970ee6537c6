namespace DorriRix.Core.Maps;

/// <summary>고를 수 있는 배경지도 출처. 첫 번째가 기본값이다.</summary>
public static class BasemapSources
{
    public static IReadOnlyList<BasemapSource> All { get; } =
    [
        Create("google-hybrid", "구글 위성", "https://mt1.google.com/vt/lyrs=y&x={x}&y={y}&z={z}"),
        Create("google-roadmap", "구글 지도", "https://mt1.google.com/vt/lyrs=m&x={x}&y={y}&z={z}"),
    ];

    /// <summary>id 로 찾는다. 모르는 id(예전에 저장된 값 등)면 기본 출처.</summary>
    public static BasemapSource Get(string? id) =>
        All.FirstOrDefault(source => string.Equals(source.Id, id, StringComparison.Ordinal)) ?? All[0];

    private static BasemapSource Create(string id, string displayName, string urlTemplate)
    {
        // DORRIRIX_BASEMAP_URL replaces every template, e.g. http://127.0.0.1:8080/{id}/{z}/{x}/{y}.png
        // for a tile server on this machine; {id} keeps the two sources' tiles apart.
        var env = Environment.GetEnvironmentVariable("DORRIRIX_BASEMAP_URL");
        return new BasemapSource(
            id,
            displayName,
            "© Google",
            IsUnofficial: true,
            MaxZoom: 20,
            string.IsNullOrEmpty(env) ? urlTemplate : env);
    }
}
