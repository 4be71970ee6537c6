using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Velopack;
using Velopack.Sources;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Desktop.Platform;

/// <summary>
/// 앱이 뜰 때 새 판이 있나 확인하고, 있으면 받아 둔다.
///
/// 설치본은 Velopack 이 받아 두고 앱이 닫힐 때 바꾸기 때문에, 사는 사람은
/// 새 설치 파일을 찾을 일이 없다. 받는 동안 앱은 그대로 쓸 수 있고,
/// 다 받으면 상태 표시줄에 한 줄을 남긴다. 피드가 없으면 조용히 지나간다.
///
/// 피드 주소는 `DORRIRIX_UPDATE_FEED` 환경 변수로 바꾼다. 비워 두면 릴리스에 박아 둔 피드를 쓴다.
/// </summary>
public sealed class VelopackAutoUpdater
{
    /// <summary>앱을 올리면 판을 찍어 올리는 주소다. 바꾸려면 `DORRIRIX_UPDATE_FEED` 환경 변수를 쓴다.</summary>
    public const string DefaultFeedUrl = "https://updates.example/dorririx/";

    /// <summary>
    /// The check starts 4 seconds after launch, so the network check does not compete with the
    /// first window paint.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(4);

    private UpdateManager? _manager;
    private VelopackAsset? _pending;

    /// <summary>하단 상태 표시줄에 한 줄을 남기는 함수다. UI 스레드에서 불린다.</summary>
    public Action<string>? Notify { get; set; }

    /// <summary>
    /// 확인 과정을 시작하고 끝나기를 기다리지 않는다.
    /// </summary>
    public void Start()
    {
        // This is fire and forget: RunAsync catches every exception itself, so nothing escapes the
        // discarded task.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            await Task.Delay(StartDelay).ConfigureAwait(false);

            var env = Environment.GetEnvironmentVariable("DORRIRIX_UPDATE_FEED");
            string feed = string.IsNullOrEmpty(env) ? DefaultFeedUrl : env;

            // Only a value starting with "http" is treated as a web feed; anything else is read as
            // a local directory path.
            IUpdateSource source = feed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new SimpleWebSource(feed)
                : new SimpleFileSource(new System.IO.DirectoryInfo(feed));

            var manager = new UpdateManager(source);

            // Velopack 설치본이 아니면 덮어씌우지 않고 조용히 지나간다.
            if (!manager.IsInstalled)
            {
                AppLogger.Info("UPDATE", "설치본이 아니라 자동 업데이트를 건너뜁니다.");
                return;
            }

            AppLogger.Info("UPDATE", $"지금 판 {manager.CurrentVersion} · 피드 {feed}");

            // 이미 받아 둔 판이 남아 있으면 다시 받지 않는다
            var waiting = manager.UpdatePendingRestart;
            // An update that was already downloaded but not yet applied is reused, so it is not
            // fetched again.
            if (waiting is not null)
            {
                SetPending(manager, waiting);
                return;
            }

            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                AppLogger.Info("UPDATE", "새 판이 없습니다.");
                return;
            }

            var target = info.TargetFullRelease;
            AppLogger.Info("UPDATE", $"새 판 {target.Version} 을 받습니다.");

            // ConfigureAwait(false) lets this resume off the UI thread, so SetPending below must
            // post its notification back to the UI thread.
            await manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
            SetPending(manager, target);
        }
        catch (Exception ex)
        {
            // 꺼진 피드, 방화벽, 오프라인 — 어디서 나와도 앱은 그대로 쓰여야 한다
            AppLogger.Warn("UPDATE", $"자동 업데이트 확인 실패: {ex.Message}");
        }
    }

    private void SetPending(UpdateManager manager, VelopackAsset target)
    {
        _manager = manager;
        _pending = target;

        string message = $"새 판 v{target.Version} 을 받았습니다 — 앱을 닫으면 적용됩니다";
        AppLogger.Info("UPDATE", message);

        // Notify is copied to a local first, so a later change to the property cannot swap the
        // handler between the null check and the posted call.
        var notify = Notify;
        if (notify is not null)
        {
            Dispatcher.UIThread.Post(() => notify(message));
        }
    }

    /// <summary>
    /// 받아 둔 판을 앱이 닫히는 시점에 적용하게 예약한다.
    /// </summary>
    public void ApplyPendingOnExit()
    {
        // Nothing is pending when there was no install, no update or a failed check, or when the
        // app closes before the check finishes.
        if (_manager is null || _pending is null)
        {
            return;
        }

        try
        {
            // 앱이 닫힌 뒤 조용히 바꾸고, 다시 띄우지는 않는다
            _manager.WaitExitThenApplyUpdates(_pending, silent: true, restart: false);
            AppLogger.Info("UPDATE", $"닫으면 v{_pending.Version} 을 적용하도록 예약했습니다.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("UPDATE", $"받아 둔 업데이트를 예약하지 못했습니다: {ex.Message}");
        }
    }
}
