using DorriRix.Core.Raster;

namespace DorriRix.Core.Settings;

/// <summary>
/// 저장되는 사용자 설정. <c>new AppSettings()</c> 의 값이 기본값이며, "설정 초기화"도 이 값으로 되돌린다.
/// </summary>
public sealed class AppSettings
{
    // ---- NTRIP
    public string NtripHost { get; set; } = "";
    public int NtripPort { get; set; } = 2101;
    public string NtripMountPoint { get; set; } = "";
    public string NtripUsername { get; set; } = "";
    public string NtripPassword { get; set; } = "";
    public bool AutoStartNtrip { get; set; } = true;
    public bool AutoSelectMountPoint { get; set; }

    // ---- 영상·지도 보기
    public string LastImagePath { get; set; } = "";
    public List<string> OpenImagePaths { get; set; } = new();
    public string? LastServerRound { get; set; }
    public double? ViewEasting { get; set; }
    public double? ViewNorthing { get; set; }
    public double? ViewMetersPerPixel { get; set; }
    public ImageFilterMode ImageFilter { get; set; } = ImageFilterMode.None;
    public bool ShowPointCoordinates { get; set; } = true;

    // ---- 수신기
    public ReceiverProfile ReceiverProfile { get; set; } = ReceiverProfile.Ublox;
    public int MeasurementRateHz { get; set; } = 5;
    /// <summary>이동 궤적을 남기는 시간(초). 0 은 궤적 끔.</summary>
    public int TrailSeconds { get; set; } = 10;
    public bool SwitchReceiverToUbx { get; set; } = true;
    public int SerialBaudRate { get; set; } = 230400;

    // ---- 배경지도
    public string BasemapSourceId { get; set; } = "google-hybrid";
    public bool ShowBasemap { get; set; }
    /// <summary>첫 실행 기본값을 이미 적용했으면(한 번이라도 저장했으면) true.</summary>
    public bool BasemapDefaultApplied { get; set; }
    public double BasemapOpacity { get; set; } = 0.30;
    public bool BasemapOpacityChosen { get; set; }

    // ---- 그 밖
    public bool SendProblemReports { get; set; }
    public bool HasAskedAboutHelp { get; set; }
    /// <summary>마지막으로 안 자리. 수신기 없이 켜도(실내) 그 자리를 쓴다.</summary>
    public double? LastLatitude { get; set; }
    public double? LastLongitude { get; set; }
}
