using System.Diagnostics;

namespace DorriRix.Tests;

/// <summary>A server program that a test starts on 127.0.0.1: ready once its port answers, killed on Dispose.</summary>
internal sealed class ServerProcess : IDisposable
{
    private readonly Process _process;

    public ServerProcess(string program, int port, IEnumerable<string> arguments)
    {
        _process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        // A test that never ends (its dispatcher gone) must not leave the server behind the test run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        LocalHttpServer.Connect(port).Dispose();
    }

    /// <summary>A file under the repository's stubs/ folder, found upwards from the test binaries.</summary>
    public static string Stub(string path)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", path)))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", path);
    }

    public void Dispose()
    {
        if (_process.HasExited) return;
        _process.Kill();
        _process.WaitForExit();
    }
}
