/*
 * Tests the view model's server map sheet against a pyftpdlib FTP server that MapFtpServer starts
 * once for the test class as a class fixture. Each test's Fresh points DORRIRIX_MAP_SERVER at the
 * server's host and port before making the view model. The tests check that round folders and maps
 * are listed, that a ticked map is downloaded into the app's image folder and opened as a layer,
 * that a partial file is resumed, that downloads pause and continue as a switchable network kind
 * changes, and that an unreachable server is reported and retried.
 */
using Avalonia.Headless.XUnit;
using DorriRix.Abstractions.Platform;
using DorriRix.Services;
using DorriRix.Storage;
using DorriRix.Tests.Core;
using DorriRix.ViewModels;

using static DorriRix.Tests.ViewModels.MainViewModelTests;

namespace DorriRix.Tests.ViewModels;

/// <summary>
/// Debian's pyftpdlib on 127.0.0.1 at a free port, serving ROOT/rda-maps/maps with two round folders:
/// "01" (one map) and "03" (two maps, one with a Korean name).
/// </summary>
public sealed class MapFtpServer : IDisposable
{
    private readonly ServerProcess _server;

    public MapFtpServer()
    {
        // The FTP root is a fresh temporary folder, and the maps sit under rda-maps/maps in it,
        // one folder per round.
        var root = Directory.CreateTempSubdirectory("dorririx-ftp-").FullName;
        Maps = Path.Combine(root, "rda-maps", "maps");
        Directory.CreateDirectory(Path.Combine(Maps, "01"));
        Directory.CreateDirectory(Path.Combine(Maps, "03"));
        // GeoTIFFs written by the reader tests' helper serve as the maps; their byte sizes are
        // what the listing must report.
        TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Maps, "01", "안반데기-02_10.00-deskew.tif"));
        TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Maps, "03", "안반데기-08_176.46-deskew.tif"));
        TiffOrthoReaderTests.WriteGeoTiff(Path.Combine(Maps, "03", "field-09_12.00.tif"));

        Port = LocalHttpServer.FreePort();
        // -d serves the root folder; ServerProcess waits until the port answers, so the fixture is
        // ready once constructed.
        _server = new ServerProcess("/usr/bin/python3", Port, ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-d", root]);
    }

    public string Maps { get; }
    public int Port { get; }


    public void Dispose()
    {
        // Clears the variable the tests set, so it does not outlive the class.
        Environment.SetEnvironmentVariable("DORRIRIX_MAP_SERVER", null);
        _server.Dispose();
    }
}

public class ServerMapsTests(MapFtpServer server) : IClassFixture<MapFtpServer>
{
    private MainViewModel Fresh(int port)
    {
        // The variable carries host and port of the FTP server that the new view model lists.
        Environment.SetEnvironmentVariable("DORRIRIX_MAP_SERVER", $"127.0.0.1:{port}");
        Directory.CreateDirectory(TestApp.DataDirectory);
        // Only settings.json is deleted; points and downloaded images are left in place.
        File.Delete(Path.Combine(TestApp.DataDirectory, "settings.json"));
        return App.CreateMainViewModel();
    }


    [AvaloniaFact]
    public async Task RoundsAndMapsAreListedTickedMapOpensAsLayerAndSecondPressDeletesIt()
    {
        var vm = Fresh(server.Port);
        // Listing happens in the background; two maps means round 03 has been read.
        await Until(() => vm.ServerMaps.Count == 2);

        // The rounds come in descending order and the first is selected, so its maps are the ones
        // listed.
        Assert.Equal(["03", "01"], vm.ServerRounds);
        Assert.Equal("03", vm.SelectedServerRound);
        var row = Assert.Single(vm.ServerMaps, m => m.Entry.Name == "안반데기-08_176.46-deskew.tif");
        // The size comes from the FTP listing and must equal the file's size on the server.
        Assert.Equal(new FileInfo(Path.Combine(server.Maps, "03", row.Entry.Name)).Length, row.Entry.SizeBytes);
        // Before any download the row's status shows the size text.
        Assert.Equal(row.Entry.SizeText, row.StatusText);

        // Ticking starts the download; the file lands under ImageDirectory/03 with the same name,
        // byte for byte, and opens as a layer.
        row.IsChecked = true;
        await Until(() => vm.Layers.Count == 1);
        var local = Path.Combine(PickedFileImporter.ImageDirectory, "03", row.Entry.Name);
        Assert.Equal(local, vm.Layers[0].FilePath);
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Maps, "03", row.Entry.Name)), File.ReadAllBytes(local));
        await Until(() => row.IsReady);

        // Deleting takes two presses: the first only arms it and keeps the file, the second
        // removes the file and the layer and sets the row back to not downloaded.
        await vm.DeleteServerMapCommand.ExecuteAsync(row);
        Assert.True(row.IsDeleteArmed);
        Assert.True(File.Exists(local));
        await vm.DeleteServerMapCommand.ExecuteAsync(row);
        Assert.False(File.Exists(local));
        Assert.Empty(vm.Layers);
        Assert.Equal(MapDownloadState.NotDownloaded, row.State);
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task DownloadStoppedHalfWayResumesFromItsPartialFile()
    {
        var vm = Fresh(server.Port);
        // Waits for both rounds before selecting 01, then for that round's single map.
        await Until(() => vm.ServerRounds.Count == 2);
        vm.SelectedServerRound = "01";
        await Until(() => vm.ServerMaps.Count == 1 && vm.ServerMaps[0].Entry.Folder == "01");
        var row = vm.ServerMaps[0];

        // What a stopped download leaves behind: the first half, in the partial file. Its last bytes
        // are marked, so a file fetched again from the start would not match.
        var remote = File.ReadAllBytes(Path.Combine(server.Maps, "01", row.Entry.Name));
        // The first half of the remote file, so 1000 bytes would give 500; its last 16 bytes are
        // then overwritten with 7.
        var part = remote[..(remote.Length / 2)];
        part.AsSpan(part.Length - 16).Fill(7);
        var local = Path.Combine(PickedFileImporter.ImageDirectory, "01", row.Entry.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // The .part file beside the target name is what the download resumes from.
        File.WriteAllBytes(local + ".part", part);
        var statuses = new List<string>();
        // Every status text is collected, because the resume label shows only while the download
        // runs.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ServerMapStatusText)) statuses.Add(vm.ServerMapStatusText);
        };

        row.IsChecked = true;
        await Until(() => row.IsReady);

        Assert.Contains(statuses, s => s.Contains("(이어받기)"));
        // The result must be the marked half followed by the rest of the remote file: a download
        // restarted from zero would carry the original bytes where the marks are; the partial file
        // must be gone.
        Assert.Equal([.. part, .. remote[part.Length..]], File.ReadAllBytes(local));
        Assert.False(File.Exists(local + ".part"));
        await vm.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task AllowedMobileDataResumesWhenTheLostNetworkComesBack()
    {
        var vm = Fresh(server.Port);
        // A settable INetworkInfo lets the test change the network kind; starting on metered data
        // makes the first tick wait for permission.
        var network = new SwitchableNetwork { Current = NetworkKind.Metered };
        vm.NetworkInfo = network;
        await Until(() => vm.ServerMaps.Count == 2);
        var (first, second) = (vm.ServerMaps[0], vm.ServerMaps[1]);
        first.IsChecked = true;
        await Until(() => vm.ShowMeteredWarning);
        // Grants metered data, after which the first map downloads.
        vm.AllowMeteredDownloadCommand.Execute(null);
        await Until(() => first.IsReady);

        // The network watch looks every 5 s: lost, the downloads pause; back on mobile data, a map
        // ticked meanwhile is fetched.
        network.Current = NetworkKind.None;
        await Until(() => vm.ServerMapStatusText.StartsWith("통신이 끊겼습니다"));
        network.Current = NetworkKind.Metered;
        // Ticked once the network is metered again; it downloads without a new permission being
        // given.
        second.IsChecked = true;
        await Until(() => second.IsReady);
        await vm.DisposeAsync();
        // The two downloaded files are removed so later tests do not find them already in round
        // 03.
        foreach (var row in new[] { first, second })
            File.Delete(Path.Combine(PickedFileImporter.ImageDirectory, "03", row.Entry.Name));
    }

    private sealed class SwitchableNetwork : INetworkInfo
    {
        public NetworkKind Current { get; set; }
    }

    [AvaloniaFact]
    public async Task ServerDownIsReportedAndOpeningTheSheetTriesAgain()
    {
        // A free port with no listener makes the server unreachable.
        var vm = Fresh(LocalHttpServer.FreePort());
        await Until(() => vm.ServerMapStatusText.StartsWith("서버에 닿지 못했습니다"));
        Assert.Empty(vm.ServerRounds);

        // With the variable now naming the running server, opening the sheet makes the view model
        // list again.
        Environment.SetEnvironmentVariable("DORRIRIX_MAP_SERVER", $"127.0.0.1:{server.Port}");
        vm.ShowServerMaps = true;
        await Until(() => vm.ServerRounds.Count == 2);
        await vm.DisposeAsync();
    }
}
