/*
 * Drives the NTRIP client and the sourcetable reader against local servers. RTCM written into the
 * caster must reach the receiver link unchanged, and the client's GGA must travel back. Many
 * restarts must end in one clean streaming session, and busy or empty answers must lead to retries
 * rather than failure. Waits use the shared Until helper from the view-model tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Gnss;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Core.Ntrip;

using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.Core;

public class NtripClientTests
{
    private const string Gga = "$GPGGA,010203.00,3745.0000,N,12854.0000,E,4,18,0.7,50.0,M,25.0,M,1.0,0000*6A";

    [Fact]
    public async Task Rev1CasterStreamsRtcmToLinkAndGetsGga()
    {
        using var caster = new NtripCaster();
        await using var client = new NtripClient();
        var link = new RecordingLink();
        // Start takes the caster settings, the link that receives RTCM, and a callback that
        // supplies the GGA line to send.
        client.Start(new NtripConfig("127.0.0.1", caster.Port, "MNT", "user", "pass"), link, () => Gga);

        // str2str answers "ICY 200 OK\r\n" alone and sends nothing until the test feeds it.
        await Until(() => client.State == NtripConnectionState.Streaming);
        // Two frames with valid CRCs, one with a 40-byte payload, so any lost or altered byte
        // shows in the comparison.
        var rtcm = RtcmFrameFilterTests.Frame(1005).Concat(RtcmFrameFilterTests.Frame(1077, 40)).ToArray();
        await caster.Input.GetStream().WriteAsync(rtcm);
        await Until(() => link.Written.Length >= rtcm.Length);
        Assert.Equal(rtcm, link.Written);

        // -b 1 relays what the client sends to the caster back to the test's input connection.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var reader = new StreamReader(caster.Input.GetStream(), Encoding.ASCII);
        Assert.Equal(Gga, await reader.ReadLineAsync(timeout.Token));
        Assert.True(client.HasSentGga);
    }

    [Fact]
    public async Task RestartsLeaveLastSessionStreamingWithoutErrors()
    {
        using var caster = new NtripCaster();
        await using var client = new NtripClient();
        var errors = new List<string>();
        // The handler may run on the client's threads, so the list is locked.
        client.ErrorOccurred += (_, text) => { lock (errors) errors.Add(text); };
        var link = new RecordingLink();
        // Restarts (settings applied, receiver connected) land anywhere in the handshake or the stream: a stopped
        // session must neither close the new one's socket nor report its own shutdown.
        for (var i = 0; i < 100; i++)
        {
            client.Start(new NtripConfig("127.0.0.1", caster.Port, "MNT", "user", "pass"), link, () => Gga);
            // Delays of 0 to 3 ms spread the restarts over different moments of connecting.
            await Task.Delay(i % 4);
        }

        await Until(() => client.State == NtripConnectionState.Streaming);
        var rtcm = RtcmFrameFilterTests.Frame(1005);
        await caster.Input.GetStream().WriteAsync(rtcm);
        await Until(() => link.Written.Length >= rtcm.Length);
        Assert.Equal(NtripConnectionState.Streaming, client.State);
        Assert.Empty(errors);
    }

    [Fact]
    public async Task WrongPasswordReportsBadCredentials()
    {
        using var caster = new NtripCaster();
        await using var client = new NtripClient();
        // Continuations run asynchronously so the test does not resume inside the client's event;
        // TrySetResult keeps only the first error.
        var error = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ErrorOccurred += (_, text) => error.TrySetResult(text);
        client.Start(new NtripConfig("127.0.0.1", caster.Port, "MNT", "user", "wrong"), null, () => Gga);

        // The exact user-facing text, naming the rejected account.
        Assert.Equal("NTRIP 아이디 또는 비밀번호가 맞지 않습니다 (캐스터가 'user' 계정을 거절했습니다)",
            await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await Until(() => client.State == NtripConnectionState.Failed);
    }

    [Fact]
    public async Task BusyOrEmptyAnswerOnReconnectIsRetried()
    {
        // Streams, drops, then answers busy and then nothing at all before it streams again.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // One answer per connection: accept, a 503, nothing at all, then accept again; getting
        // through all four takes three reconnects.
        string[] answers = ["ICY 200 OK\r\n", "HTTP/1.1 503 Service Unavailable\r\n\r\n", "", "ICY 200 OK\r\n"];
        TcpClient? last = null;
        var serving = Task.Run(async () =>
        {
            for (var i = 0; i < answers.Length; i++)
            {
                var connection = await listener.AcceptTcpClientAsync();
                var reader = new StreamReader(connection.GetStream(), Encoding.ASCII);
                // Reads the request line and headers up to the blank line before answering.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                await connection.GetStream().WriteAsync(Encoding.ASCII.GetBytes(answers[i]));
                // Each connection but the last is closed after its answer; the last is kept open
                // so the final session stays streaming.
                if (i < answers.Length - 1) connection.Dispose(); else last = connection;
            }
        });
        await using var client = new NtripClient();
        var states = new List<NtripConnectionState>();
        client.StateChanged += (_, state) => { lock (states) states.Add(state); };
        client.Start(new NtripConfig("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "MNT", "", ""), null, () => null);

        // This task ends only once the fourth connection is served, which proves the client came
        // back after the drop, the 503 and the empty answer.
        await serving.WaitAsync(TimeSpan.FromSeconds(20));
        await Until(() => client.State == NtripConnectionState.Streaming);
        // A retry that succeeds must not pass through Failed on the way.
        lock (states) Assert.DoesNotContain(NtripConnectionState.Failed, states);
        last?.Dispose();
        listener.Stop();
    }

    [Fact]
    public async Task Rev1SourcetableGivesMountPointFields()
    {
        using var caster = new NtripCaster();
        var table = await NtripSourceTable.FetchAsync(
            new NtripConfig("127.0.0.1", caster.Port, "", "user", "pass"), CancellationToken.None);

        Assert.Equal(new NtripMountPoint("MNT", "Gangneung", "RTCM 3.3", 37.75, 128.9, true, false), Assert.Single(table));
    }

    [Fact]
    public async Task Rev2ChunkedSourcetableAndNearestMountPoint()
    {
        using var server = new LocalHttpServer(context =>
        {
            context.Response.ContentType = "gnss/sourcetable";
            // Sent in 40-byte chunks, so lines break across chunks and the reader must join them.
            context.Response.SendChunked = true;
            var body = Encoding.UTF8.GetBytes(
                "CAS;caster.example;2101;Example;None;0;KOR;37.5;127.0;0.0.0.0;0;none\r\n" +
                "STR;SEOUL;Seoul;RTCM 3.2;1005;2;GPS;NET;KOR;37.56;126.97;0;0;none;N;N;0;\r\n" +
                "STR;VRS;Network;RTCM 3.2;1005;2;GPS;NET;KOR;;;1;1;none;B;N;0;\r\n" +
                "STR;GANG;Gangneung;RTCM 3.3;1005;2;GPS;NET;KOR;37.75;128.90;0;0;none;N;N;0;\r\n" +
                "ENDSOURCETABLE\r\n");
            foreach (var part in body.Chunk(40)) context.Response.OutputStream.Write(part);
        });

        var table = await NtripSourceTable.FetchAsync(
            new NtripConfig("127.0.0.1", server.Port, "", "", ""), CancellationToken.None);

        // Only STR lines become mount points, in file order; VRS is kept though it has no
        // coordinates.
        Assert.Equal(["SEOUL", "VRS", "GANG"], table.Select(m => m.MountPoint));
        // GANG at (37.75, 128.90) is about 0.1° from the point, while SEOUL lies nearly 2° west.
        Assert.Equal("GANG", NtripSourceTable.Nearest(table, new GeoPoint(37.70, 128.80))?.MountPoint);
    }


    /// <summary>
    /// A receiver link that only records writes; reads return 0 bytes at once and opening always
    /// succeeds.
    /// </summary>
    private sealed class RecordingLink : IGnssLink
    {
        private readonly List<byte> _written = [];

        public byte[] Written
        {
            // Returns a copy under the lock, so the test can compare while the client keeps
            // writing.
            get { lock (_written) return _written.ToArray(); }
        }

        public GnssLinkCapabilities Capabilities => default;

        public bool IsOpen => true;

        public ValueTask<GnssLinkOpenResult> OpenAsync(GnssLinkOptions options, CancellationToken cancellationToken) =>
            ValueTask.FromResult(GnssLinkOpenResult.Opened(""));

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => ValueTask.FromResult(0);

        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            lock (_written) _written.AddRange(buffer.ToArray());
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
