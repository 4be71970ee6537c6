using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Platform;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Desktop.Platform;

/// <summary>
/// Windows 환경에서 Android APK 패키지 설치를 처리하는 구현체이다.
/// Windows는 APK 직접 설치 환경을 제공하지 않으므로 지원하지 않음을 반환한다.
/// </summary>
public sealed class WindowsPackageInstaller : IPackageInstaller
{
    /// <summary>
    /// Windows에서는 APK 직접 설치를 지원하지 않는다.
    /// </summary>
    public bool SupportsPackageInstall => false;

    /// <summary>
    /// APK 패키지 설치를 시도하나, Windows 데스크톱 환경에서는 항상 실패를 반환한다.
    /// </summary>
    public Task<bool> InstallPackageAsync(string packageFilePath, CancellationToken cancellationToken = default)
    {
        // The path is logged so a refused install can be traced; the method always returns false
        // and never throws.
        AppLogger.Warn("INSTALL", $"Windows 환경에서는 APK 직접 설치를 지원하지 않습니다. (경로: {packageFilePath})");
        return Task.FromResult(false);
    }
}
