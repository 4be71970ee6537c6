using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Gnss;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Core.Gnss;

/// <summary>
/// 하드웨어가 없어도 주행 흐름을 E2E 로 점검하기 위한 모의(Replay) GNSS 링크 드라이버입니다.
/// 지정한 지점을 중심으로 반경 약 40m(위도 +-0.00036°, 경도 +-0.00045° 기준 타원) 궤적을 따라 0.5초마다 GNGGA 문장을 합성하며,
/// RTCM 교정 데이터가 한 번이라도 기록되면 품질 4(RTK Fixed), 그 전에는 5(RTK Float)로 보고합니다.
/// </summary>
public sealed class ReplayGnssLink : IGnssLink, IAsyncDisposable
{
    /// <summary>
    /// Set by OpenAsync and cleared by DisposeAsync; while false, ReadAsync returns 0 immediately.
    /// </summary>
    private bool _isOpen;
    private bool _disposed;
    /// <summary>
    /// Phase on the ellipse in radians, kept in (0, 2π] by GenerateNextSentence.
    /// </summary>
    private double _angle;
    /// <summary>
    /// Total bytes passed to WriteAsync; any nonzero value switches the synthesized quality from 5
    /// to 4.
    /// </summary>
    private long _rtcmBytesReceived;

    // 기본 중심 좌표
    public const double DefaultCenterLat = 37.618429;
    public const double DefaultCenterLon = 128.74912;

    // 궤적 반경 (약 40m 타원)
    private const double LatRadius = 0.00036;
    private const double LonRadius = 0.00045;

    /// <summary>
    /// Synthesized sentence bytes not yet read; shared between GenerateNextSentence and ReadAsync
    /// under _lock.
    /// </summary>
    private readonly List<byte> _outputBuffer = new List<byte>();
    private readonly object _lock = new object();
    private DateTime _lastSentenceTime = DateTime.MinValue;

    private readonly double _centerLat;
    private readonly double _centerLon;

    /// <summary>지정한 중심 좌표를 기준으로 모의 주행 링크를 생성합니다.</summary>
    public ReplayGnssLink(double centerLat = DefaultCenterLat, double centerLon = DefaultCenterLon)
    {
        _centerLat = centerLat;
        _centerLon = centerLon;
    }

    /// <summary>
    /// Rebuilt on every access; the three flags are fixed for this driver.
    /// </summary>
    public GnssLinkCapabilities Capabilities => new GnssLinkCapabilities(false, true, false);

    public bool IsOpen => _isOpen && !_disposed;

    public long RtcmBytesReceived => Interlocked.Read(ref _rtcmBytesReceived);

    public ValueTask<GnssLinkOpenResult> OpenAsync(GnssLinkOptions options, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _isOpen = true;
        // Starts the 500 ms clock at open, so the first sentence comes about half a second after
        // opening rather than at once.
        _lastSentenceTime = DateTime.UtcNow;
        AppLogger.Info("REPLAY", $"모의 GNSS 주행 링크 시작 (중심 {_centerLat:F6}°N, {_centerLon:F6}°E 반경 40m 궤적)");
        return new ValueTask<GnssLinkOpenResult>(GnssLinkOpenResult.Opened("모의 주행(Replay) 링크 활성화"));
    }

    /// <summary>
    /// Blocks until at least one byte is available. It may hand out part of a sentence when the
    /// buffer is smaller; the rest stays queued for the next call.
    /// </summary>
    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_isOpen) return 0;

        // Cancellation either ends the loop with 0 or surfaces from Task.Delay as
        // OperationCanceledException.
        while (!cancellationToken.IsCancellationRequested)
        {
            lock (_lock)
            {
                if (_outputBuffer.Count > 0)
                {
                    int bytesToCopy = Math.Min(buffer.Length, _outputBuffer.Count);
                    // Copies out under the lock so a concurrent GenerateNextSentence cannot append
                    // between the copy and the removal.
                    _outputBuffer.Slice(0, bytesToCopy).CopyTo(buffer.Span);
                    _outputBuffer.RemoveRange(0, bytesToCopy);
                    return bytesToCopy;
                }
            }

            // 500ms 마다 한 문장씩 합성하고, 그 사이에는 100ms 씩 대기
            if (DateTime.UtcNow - _lastSentenceTime >= TimeSpan.FromMilliseconds(500))
            {
                GenerateNextSentence();
                _lastSentenceTime = DateTime.UtcNow;
            }
            else
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        return 0;
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The content is ignored. Only the byte count matters, and even an empty write leaves the
        // quality at 5.
        Interlocked.Add(ref _rtcmBytesReceived, buffer.Length);
        return ValueTask.CompletedTask;
    }

    private void GenerateNextSentence()
    {
        // 0.05 라디안씩 회전
        _angle += 0.05;
        if (_angle > Math.PI * 2) _angle -= Math.PI * 2;

        // Sine drives latitude and cosine drives longitude, so at angle 0 the point is due east of
        // the center.
        double lat = _centerLat + (Math.Sin(_angle) * LatRadius);
        double lon = _centerLon + (Math.Cos(_angle) * LonRadius);

        // 위도, 경도를 NMEA ddmm.mmmmm / dddmm.mmmmm 문자열로 변환
        int latDeg = (int)Math.Abs(lat);
        // Whole degrees are kept and the fraction becomes minutes. For example, 37.618429 gives 37
        // and 37.10574, written as 3737.10574; the sign goes to the hemisphere letter.
        double latMin = (Math.Abs(lat) - latDeg) * 60.0;
        int lonDeg = (int)Math.Abs(lon);
        double lonMin = (Math.Abs(lon) - lonDeg) * 60.0;

        string timestamp = DateTime.UtcNow.ToString("HHmmss.ff", CultureInfo.InvariantCulture);
        string latStr = $"{latDeg:00}{latMin:00.00000}";
        string lonStr = $"{lonDeg:000}{lonMin:00.00000}";

        // RTCM 교정 데이터가 한 번이라도 기록되면 RTK Fixed(4), 그 전에는 RTK Float(5)
        int fixQuality = Interlocked.Read(ref _rtcmBytesReceived) > 0 ? (int)FixQuality.RtkFixed : (int)FixQuality.RtkFloat;

        // GNGGA 문장 구성
        string gga = $"GNGGA,{timestamp},{latStr},{(lat < 0 ? 'S' : 'N')},{lonStr},{(lon < 0 ? 'W' : 'E')},{fixQuality},18,0.72,1024.3,M,25.1,M,1.0,0000";

        // NMEA Checksum 계산 (XOR)
        int checksum = 0;
        // The XOR covers only the text between '$' and '*'. That is why the '$' is added
        // afterwards.
        foreach (char c in gga) checksum ^= c;

        string sentence = $"${gga}*{checksum:X2}\r\n";
        byte[] bytes = Encoding.ASCII.GetBytes(sentence);

        lock (_lock)
        {
            _outputBuffer.AddRange(bytes);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Repeated disposal is a no-op.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        _isOpen = false;

        lock (_lock)
        {
            _outputBuffer.Clear();
        }

        return ValueTask.CompletedTask;
    }
}
