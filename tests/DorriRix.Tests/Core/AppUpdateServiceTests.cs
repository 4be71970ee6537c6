/*
 * Runs the update check and the package download against a local HTTP server. The server answers
 * one path with a version manifest and every other path with the package bytes. The manifest's
 * declared hash is passed in, so one test gets the package's true SHA-256 and the other a hash
 * that cannot match.
 */
using System.Security.Cryptography;
using System.Text;
using DorriRix.Core.Update;

namespace DorriRix.Tests.Core;

public class AppUpdateServiceTests
{
    private static readonly byte[] Package = Encoding.ASCII.GetBytes("new build of the app");

    /// <summary>
    /// The manifest is a raw interpolated string whose doubled braces mark the holes, so the
    /// declared size is the package's real byte count.
    /// </summary>
    private static LocalHttpServer Serve(string sha256) => new(context =>
    {
        var body = context.Request.Url!.AbsolutePath == "/updates/latest.json"
            ? Encoding.UTF8.GetBytes($$"""{"versionCode":42,"versionName":"1.2.0","file":"app-1.2.0.apk","size":{{Package.Length}},"sha256":"{{sha256}}"}""")
            : Package;
        context.Response.OutputStream.Write(body);
    });

    [Fact]
    public async Task FindsNewerVersionAndDownloadsVerifiedPackage()
    {
        // Convert.ToHexString yields uppercase hex, so the hash comparison has to accept that case
        // for this test to pass.
        using var server = Serve(Convert.ToHexString(SHA256.HashData(Package)));
        var service = new AppUpdateService();

        var result = await service.CheckForUpdateAsync(server.Url("/updates/latest.json"), "1.1.0", 30);
        Assert.True(result.IsUpdateAvailable);
        // The manifest names only the file, and it comes back resolved against the manifest's own
        // URL as a sibling under the updates path.
        Assert.Equal(server.Url("/updates/app-1.2.0.apk"), result.FileUrl);

        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.apk");
        await service.DownloadAndVerifyPackageAsync(result.FileUrl, path, result.ExpectedSha256);
        Assert.Equal(Package, File.ReadAllBytes(path));

        // Version 1.2.0 with code 42 equals the manifest, so no update is offered.
        Assert.False((await service.CheckForUpdateAsync(server.Url("/updates/latest.json"), "1.2.0", 42)).IsUpdateAvailable);
    }

    [Fact]
    public async Task RefusesPackageWithWrongHash()
    {
        using var server = Serve(new string('0', 64));
        var service = new AppUpdateService();
        var result = await service.CheckForUpdateAsync(server.Url("/updates/latest.json"), "1.1.0", 30);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.apk");

        // The declared hash is 64 zero digits; the download must throw and leave nothing at the
        // target path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndVerifyPackageAsync(result.FileUrl, path, result.ExpectedSha256));
        Assert.False(File.Exists(path));
    }
}
