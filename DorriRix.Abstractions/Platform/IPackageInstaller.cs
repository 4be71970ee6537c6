using System.Threading;
using System.Threading.Tasks;

namespace DorriRix.Abstractions.Platform;

/// <summary>
/// Установка пакета приложения через системный инсталлятор.
/// </summary>
public interface IPackageInstaller
{
    /// <summary>
    /// Whether this platform can install packages at all. CurrentVersionCode returns 0 unless the
    /// implementing type supplies its own value.
    /// </summary>
    bool SupportsPackageInstall { get; }

    /// <summary>
    /// Запускает установку пакета. Возвращает true, если установка была запущена.
    /// </summary>
    Task<bool> InstallPackageAsync(string filePath, CancellationToken ct = default);

    /// <summary>versionCode установленного приложения.</summary>
    public int CurrentVersionCode => 0;
}
