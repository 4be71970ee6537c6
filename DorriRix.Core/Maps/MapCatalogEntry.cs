namespace DorriRix.Core.Maps;

/// <summary>서버에 있는 지도 파일 하나: 회차 폴더, 파일 이름, 크기.</summary>
public readonly record struct MapCatalogEntry(string Folder, string Name, long SizeBytes)
{
    /// <summary>"3차 안반데기 08" 처럼 회차·장소·번호로 만든 이름.</summary>
    public string DisplayName =>
        $"{MapCatalog.DescribeFolder(Folder)} {MapCatalog.ReadPlace(Name)} {MapCatalog.ReadIndex(Name)}".Trim();

    public string SizeText => SizeBytes >= 1024 * 1024
        ? $"{SizeBytes / (1024.0 * 1024.0):N0} MB"
        : $"{Math.Max(1, SizeBytes / 1024):N0} KB";
}
