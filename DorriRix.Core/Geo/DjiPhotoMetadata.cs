namespace DorriRix.Core.Geo;

/// <summary>
/// DJI 드론 사진 한 장의 촬영 정보(XMP). 위치는 WGS84, 높이는 이륙 지점 기준(m), 각도는 도,
/// 초점 거리·광심은 사진 픽셀 단위.
/// </summary>
public readonly record struct DjiPhotoMetadata(
    string Model,
    double Latitude,
    double Longitude,
    double RelativeAltitudeMeters,
    double GimbalYawDegrees,
    double GimbalPitchDegrees,
    double FocalLengthPixels,
    double OpticalCenterX,
    double OpticalCenterY,
    bool IsRtk)
{
    /// <summary>
    /// 픽셀 한 칸의 땅 크기(m) = 상대 고도 / 초점 거리(px). Computed, so a rescaled focal length
    /// (the caller's <c>with</c> after decoding smaller) carries through.
    /// </summary>
    public double GroundSampleDistanceMeters => RelativeAltitudeMeters / FocalLengthPixels;
}
