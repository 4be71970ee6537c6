using System.Text.Json;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Settings;

/// <summary>
/// 설정을 앱 데이터 폴더(로그 폴더 옆, <c>%LocalAppData%\dorririx\settings.json</c>)의 JSON 파일로 읽고 쓴다.
/// </summary>
public static class AppSettingsStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // The same dorririx folder AppLogger chose for its logs folder.
    private static string DefaultPath =>
        Path.Combine(Path.GetDirectoryName(AppLogger.LogDirectory)!, "settings.json");

    /// <summary>파일이 없거나 읽을 수 없으면 기본값을 돌려준다.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        if (!File.Exists(path))
        {
            AppLogger.Info("SETTINGS", "설정 파일이 없어 기본값으로 시작합니다.");
            return new AppSettings();
        }

        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogger.Warn("SETTINGS", $"설정 파일을 읽지 못해 기본값으로 시작합니다 ({path}): {ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>저장에 실패하면 로그만 남긴다 (설정이 바뀔 때마다 불리므로 앱을 멈추지 않는다).</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Warn("SETTINGS", $"설정을 저장하지 못했습니다 ({path}): {ex.Message}");
        }
    }
}
