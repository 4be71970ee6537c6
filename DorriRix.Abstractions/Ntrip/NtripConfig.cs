namespace DorriRix.Abstractions.Ntrip;

/// <summary>
/// Параметры подключения к NTRIP-кастеру для скачивания RTCM-потока поправок.
/// </summary>
public readonly record struct NtripConfig(
    /// <summary>Хост кастера (имя DNS или IP).</summary>
    string Host,
    /// <summary>TCP-порт кастера, обычно 2101.</summary>
    int Port,
    /// <summary>Имя точки доступа (mountpoint) кастера.</summary>
    string MountPoint,
    /// <summary>Логин для аутентификации на кастере (может быть пустой строкой).</summary>
    string Username,
    /// <summary>Пароль для аутентификации на кастере (может быть пустой строкой).</summary>
    string Password)
{
    /// <summary>True, если у конфигурации заполнены хост, положительный порт и mountpoint.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(MountPoint);

    /// <summary>Пустая конфигурация с портом по умолчанию 2101.</summary>
    public static NtripConfig Empty => new(string.Empty, 2101, string.Empty, string.Empty, string.Empty);
}
