namespace DorriRix.Core.Raster;

/// <summary>
/// GeoTIFF GeoKeyDirectory(태그 34735, SHORT 배열)를 읽는다: 머리 4칸(판, 개정, 부개정, 키 수)
/// 뒤에 키마다 4칸(키 번호, 위치 태그, 개수, 값)이 이어진다.
/// </summary>
public static class GeoKeyDirectory
{
    private const ushort GTModelTypeGeoKey = 1024;
    private const ushort ProjectedCSTypeGeoKey = 3072;
    private const ushort ModelTypeGeographic = 2;
    private const ushort UserDefined = 32767;

    /// <summary>투영좌표계 EPSG 를 꺼낸다. 못 꺼내면 false 와 함께 까닭(한국어)을 준다.</summary>
    public static bool TryReadProjectedEpsg(byte[]? geoKeyDirectoryBytes, out int epsg, out string diagnosis)
    {
        epsg = 0;
        if (geoKeyDirectoryBytes is null || geoKeyDirectoryBytes.Length < 8)
        {
            diagnosis = "GeoKeyDirectory 태그(34735)가 없습니다.";
            return false;
        }

        var shorts = new ushort[geoKeyDirectoryBytes.Length / 2];
        Buffer.BlockCopy(geoKeyDirectoryBytes, 0, shorts, 0, shorts.Length * 2);
        int keyCount = Math.Min(shorts[3], (shorts.Length - 4) / 4);
        ushort? modelType = null;
        for (int i = 0; i < keyCount; i++)
        {
            int at = 4 + i * 4;
            ushort key = shorts[at], location = shorts[at + 1], value = shorts[at + 3];
            // 위치 태그가 0 이면 값이 이 칸에 바로 들어 있다.
            if (location != 0) continue;
            if (key == GTModelTypeGeoKey) modelType = value;
            if (key != ProjectedCSTypeGeoKey) continue;
            if (value == UserDefined)
            {
                diagnosis = "사용자 정의 투영좌표계(32767)라 EPSG 코드가 없습니다.";
                return false;
            }
            epsg = value;
            diagnosis = "";
            return true;
        }

        diagnosis = modelType == ModelTypeGeographic
            ? "지리좌표계(위경도)만 적혀 있고 투영좌표계가 없습니다."
            : "투영좌표계 키(3072)가 없습니다.";
        return false;
    }
}
