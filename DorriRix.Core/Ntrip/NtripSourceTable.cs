using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Geo;

namespace DorriRix.Core.Ntrip;

/// <summary>
/// 캐스터의 소스테이블(GET /)을 받아 STR 줄을 마운트포인트 목록으로 읽는다.
/// </summary>
public static class NtripSourceTable
{
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 캐스터에 소스테이블을 청한다. NTRIP 1.0 은 "SOURCETABLE 200 OK", 2.0 은 "HTTP/1.1 200 OK"(청크 전송일 수 있음)로 온다.
    /// 캐스터가 거절하면(401 등) IOException, 15초 안에 끝나지 않으면 TimeoutException.
    /// </summary>
    public static Task<IReadOnlyList<NtripMountPoint>> FetchAsync(NtripConfig config, CancellationToken ct) =>
        NtripClient.WithTimeoutAsync<IReadOnlyList<NtripMountPoint>>(async token =>
        {
            using var client = new TcpClient();
            await client.ConnectAsync(config.Host, config.Port, token).ConfigureAwait(false);
            var stream = client.GetStream();
            await stream.WriteAsync(NtripClient.BuildRequest(config, ""), token).ConfigureAwait(false);

            var header = await NtripClient.ReadHeaderAsync(stream, token).ConfigureAwait(false);
            var statusLine = header.Split('\r', '\n')[0];
            if (statusLine.Split(' ').ElementAtOrDefault(1) != "200")
            {
                throw new IOException("캐스터가 마운트포인트 목록을 주지 않았습니다: " + statusLine);
            }

            var decoder = HttpChunkedDecoder.IsChunked(header) ? new HttpChunkedDecoder() : null;
            var utf8 = Encoding.UTF8.GetDecoder();
            var buffer = new byte[4096];
            var body = new byte[4096];
            var chars = new char[4096];
            var text = new StringBuilder();
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                var length = decoder?.Feed(buffer.AsSpan(0, read), body) ?? read;
                var from = Math.Max(0, text.Length - 16);
                text.Append(chars, 0, utf8.GetChars(decoder is null ? buffer : body, 0, length, chars, 0));
                // The caster may keep the socket open after the table, so its last line ends the read.
                if (decoder is { IsFinished: true } ||
                    text.ToString(from, text.Length - from).Contains("ENDSOURCETABLE", StringComparison.Ordinal))
                {
                    break;
                }
            }

            return Parse(text.ToString());
        }, FetchTimeout, ct, "마운트포인트 목록");

    /// <summary>
    /// 소스테이블 본문에서 STR 줄만 읽는다. 필드는 ';' 로 나뉘고 STR 이 0번:
    /// 1 마운트포인트, 2 설명, 3 형식, 9 위도, 10 경도, 11 NMEA(1 이면 GGA 필요), 12 해(0 단일 기준국, 1 네트워크).
    /// </summary>
    public static IReadOnlyList<NtripMountPoint> Parse(string text)
    {
        var result = new List<NtripMountPoint>();
        foreach (var line in text.Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split(';');
            if (fields[0] != "STR" || fields.Length < 2 || string.IsNullOrWhiteSpace(fields[1]))
            {
                continue;
            }

            string Field(int index) => index < fields.Length ? fields[index].Trim() : "";
            double Degrees(int index) =>
                double.TryParse(Field(index), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
            result.Add(new NtripMountPoint(Field(1), Field(2), Field(3), Degrees(9), Degrees(10), Field(11) == "1", Field(12) == "1"));
        }

        return result;
    }

    /// <summary>
    /// 자리가 적힌 마운트포인트 가운데 position 에 가장 가까운 것. 그런 것이 없거나 position 이 유효하지 않으면 null.
    /// </summary>
    public static NtripMountPoint? Nearest(IEnumerable<NtripMountPoint> mountPoints, GeoPoint position) =>
        mountPoints
            .Where(m => m.HasPosition)
            .Select(m => (Mount: m, Distance: PolygonMeasure.DistanceMeters(position, new GeoPoint(m.Latitude, m.Longitude))))
            .Where(x => double.IsFinite(x.Distance))
            .OrderBy(x => x.Distance)
            .Select(x => (NtripMountPoint?)x.Mount)
            .FirstOrDefault();
}
