using System.Text;
using Avalonia.Headless.XUnit;
using DorriRix.Abstractions.Ntrip;
using DorriRix.Tests.Core;
using DorriRix.ViewModels;
using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.ViewModels;

public class NtripTests
{
    private static void UseCaster(MainViewModel vm, int port, string password)
    {
        vm.NtripHost = "127.0.0.1";
        vm.NtripPort = port;
        vm.NtripMountPoint = "MNT";
        vm.NtripUsername = "user";
        vm.NtripPassword = password;
    }

    [AvaloniaFact]
    public async Task CasterCorrectionsReachReplayReceiverAfterTestGga()
    {
        using var caster = new NtripCaster();
        var vm = Fresh();
        UseCaster(vm, caster.Port, "pass");

        vm.ToggleNtripCommand.Execute(null);
        // The command is not awaited here, so the streaming state is polled until it is reached.
        await Until(() => vm.NtripState == NtripConnectionState.Streaming);
        // Without a receiver the caster hears the test position (the fallback point, 37.629 / 128.746).
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // With -b 1 the caster sends the client's GGA back on the input connection, so the test
        // reads it there as one line; the token limits the wait to ten seconds.
        var gga = await new StreamReader(caster.Input.GetStream(), Encoding.ASCII).ReadLineAsync(timeout.Token);
        Assert.StartsWith("$GNGGA,", gga);
        // 3737.74000,N is 37 degrees 37.74 minutes, 37.74 / 60 = 0.629, so 37.629; 12844.76000,E
        // likewise gives 128.746; the 1 after E is the fix quality field.
        Assert.Contains(",3737.74000,N,12844.76000,E,1,", gga);

        // Connecting the simulated receiver restarts NTRIP to feed it; it reports RTK FIX once RTCM arrives.
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        // One 1005 frame followed by one 1077 frame forms the correction stream.
        var rtcm = RtcmFrameFilterTests.Frame(1005).Concat(RtcmFrameFilterTests.Frame(1077, 40)).ToArray();
        await Until(() =>
        {
            // The frames are written again on every poll, so RTCM keeps arriving whenever NTRIP
            // restarts to feed the receiver.
            caster.Input.GetStream().Write(rtcm);
            return vm.FixBadgeText == "RTK FIX";
        });
        await Until(() => vm.IsNtripLampGreen);
        Assert.StartsWith("NTRIP: 스트리밍 중", vm.NtripStatusText);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task WrongPasswordShowsBadCredentialsDialog()
    {
        using var caster = new NtripCaster();
        var vm = Fresh();
        UseCaster(vm, caster.Port, "wrong");

        vm.ToggleNtripCommand.Execute(null);
        // The caster rejects the user with the wrong password; the view model turns that into an
        // error dialog and leaves NTRIP inactive.
        await Until(() => vm.ShowErrorDialog);

        Assert.Equal("NTRIP 연결 실패", vm.ErrorDialogTitle);
        Assert.Equal("NTRIP 아이디 또는 비밀번호가 맞지 않습니다 (캐스터가 'user' 계정을 거절했습니다)", vm.ErrorDialogMessage);
        Assert.False(vm.IsNtripActive);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task OpeningSettingsLoadsMountPointsAndAutoSelectPicksNearest()
    {
        using var server = new LocalHttpServer(context =>
        {
            // Three streams are listed; VRS has empty latitude and longitude, so it cannot be
            // chosen as nearest.
            context.Response.ContentType = "gnss/sourcetable";
            using var writer = new StreamWriter(context.Response.OutputStream);
            writer.Write(
                "STR;SEOUL;Seoul;RTCM 3.2;1005;2;GPS;NET;KOR;37.56;126.97;0;0;none;N;N;0;\r\n" +
                "STR;VRS;Network;RTCM 3.2;1005;2;GPS;NET;KOR;;;1;1;none;B;N;0;\r\n" +
                "STR;GANG;Gangneung;RTCM 3.3;1005;2;GPS;NET;KOR;37.75;128.90;0;0;none;N;N;0;\r\n" +
                "ENDSOURCETABLE\r\n");
        });
        // The simulated receiver drives around 37.618 / 128.749, nearest to GANG.
        var vm = await ConnectedToReplay();
        UseCaster(vm, server.Port, "pass");
        // With auto select on, opening the settings loads the list and picks the stream nearest to
        // the current position.
        vm.AutoSelectMountPoint = true;

        vm.ToggleSettingsCommand.Execute(null);
        await Until(() => vm.MountPoints.Count > 0 && !vm.IsLoadingMountPoints);

        // The list keeps the sourcetable's order, not the order by distance.
        Assert.Equal(["SEOUL", "VRS", "GANG"], vm.MountPoints.Select(m => m.MountPoint));
        Assert.Equal("GANG", vm.SelectedMountPoint?.MountPoint);
        Assert.Equal("GANG", vm.NtripMountPoint);
        Assert.Equal("지금 자리에서 가장 가까운 기준국 GANG · Gangneung 를 골랐습니다", vm.MountPointStatusText);
        await vm.DisposeAsync();
    }
}
