using System.Net.Sockets;

namespace DorriRix.Tests;

/// <summary>
/// rtklib str2str as an NTRIP caster on 127.0.0.1: mount point MNT, user "user", password "pass", one sourcetable
/// line (Gangneung, 37.75/128.90, GGA required). The test writes RTCM into <see cref="Input"/>; with -b 1 what a
/// client sends to the caster (its GGA) comes back on the same connection.
/// </summary>
internal sealed class NtripCaster : IDisposable
{
    private readonly ServerProcess _process;

    public NtripCaster()
    {
        var inputPort = LocalHttpServer.FreePort();
        _process = new ServerProcess("str2str", Port,
        [
            "-in", $"tcpsvr://:{inputPort}",
            "-out", $"ntripc://user:pass@:{Port}/MNT:Gangneung;RTCM 3.3;1005(10),1077(1);2;GPS+GLO;NET;KOR;37.75;128.90;1;0",
            "-b", "1",
        ]);
        Input = LocalHttpServer.Connect(inputPort);
    }

    public int Port { get; } = LocalHttpServer.FreePort();

    public TcpClient Input { get; }


    public void Dispose()
    {
        Input.Dispose();
        _process.Dispose();
    }
}
