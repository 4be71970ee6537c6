namespace DorriRix.Core.Gnss.Ubx;

/// <summary>
/// UBX 설정을 적용할 저장 레이어.
/// </summary>
[Flags]
public enum UbxConfigLayer : byte
{
    /// <summary>
    /// Flags can be combined to write one setting to several layers at once.
    /// </summary>
    None = 0,
    Ram = 1,
    BatteryBackedRam = 2,
    Flash = 4
}
