using System.Text;
using FluentFTP;

namespace DorriRix.Core.Ftp;

/// <summary>
/// 지도 서버(FTP)에 붙는 얇은 클라이언트. 수동(passive) 모드로 붙고 이름은 UTF-8 로 주고받는다
/// (한글 파일 이름). 실제 FTP 대화는 FluentFTP 의 <see cref="AsyncFtpClient"/> 가 맡는다.
/// </summary>
public sealed class FtpClient : IAsyncDisposable
{
    private readonly AsyncFtpClient _client;

    public FtpClient(FtpConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _client = new AsyncFtpClient(config.Host, config.User, config.Password, config.Port);
        _client.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
        _client.Encoding = Encoding.UTF8;
    }

    /// <summary>폴더 하나의 목록. 파일과 폴더만 돌려준다(링크 등은 뺀다).</summary>
    public async Task<IReadOnlyList<FtpEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var items = await _client.GetListing(path, ct).ConfigureAwait(false);
        return items
            .Where(item => item.Type is FtpObjectType.File or FtpObjectType.Directory)
            .Select(item => new FtpEntry(item.Name, item.Type == FtpObjectType.Directory, Math.Max(0, item.Size)))
            .ToList();
    }

    /// <summary>
    /// 서버 파일을 <paramref name="destination"/> 에 이어 쓴다. <paramref name="resumeFrom"/> 바이트부터
    /// 받으므로(REST) 끊긴 받기를 이어 갈 수 있다. <paramref name="progress"/> 에는 지금까지 받은 전체 바이트를 알린다.
    /// </summary>
    public async Task DownloadAsync(string remotePath, Stream destination, long resumeFrom, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        // FluentFTP reports its own counters; the destination's position is the one number that
        // always includes the part received before a resume.
        var report = progress is null ? null : new PositionProgress(destination, progress);
        if (!await _client.DownloadStream(destination, remotePath, resumeFrom, report, ct).ConfigureAwait(false))
        {
            throw new IOException($"{remotePath} 을 받지 못했습니다");
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        if (!_client.IsConnected)
        {
            await _client.Connect(ct).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected)
            {
                await _client.Disconnect().ConfigureAwait(false);
            }
        }
        catch
        {
            // A server that already hung up is no reason to fail the caller.
        }
        await _client.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>FluentFTP 는 받는 스레드에서 바로 부르므로 그 자리의 스트림 위치를 읽어도 된다.</summary>
    private sealed class PositionProgress(Stream destination, IProgress<long> target) : IProgress<FtpProgress>
    {
        public void Report(FtpProgress value) => target.Report(destination.Position);
    }
}
