/*
 * Ranks log severity in ascending order from Debug 0 to Error 3.
 */
namespace DorriRix.Core.Diagnostics;

/// <summary>로그 수준.</summary>
public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3
}
