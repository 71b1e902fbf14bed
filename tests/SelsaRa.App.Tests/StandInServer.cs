using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using SelsaRa.App.Tests;

// One web stand-in for the whole test run: no test's request ever goes to the real host.
[assembly: AssemblyFixture(typeof(StandInServer))]

namespace SelsaRa.App.Tests;

/// <summary>
/// Runs the web stand-in (stubs/server.py) on a free port of 127.0.0.1 for the test run and points SELSARA_SERVER_URL
/// at it; stops it at the end.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public string Origin { get; }

    public StandInServer()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "server.py")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }

        _process = Process.Start(new ProcessStartInfo("python3", ["stubs/server.py", "0", "--stdin"])
        {
            WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _process.BeginErrorReadLine(); // its request log is dropped
        Origin = _process.StandardOutput.ReadLine()!.Split(" on ")[1];
        Environment.SetEnvironmentVariable("SELSARA_SERVER_URL", Origin);
    }

    /// <summary>Calls one of the stand-in's test endpoints (/test/purchases, /test/data/&lt;file&gt;, /test/reset).</summary>
    public void Post(string path, object body)
    {
        using var http = new HttpClient();
        http.PostAsJsonAsync(Origin + path, body).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    /// <summary>Points SELSARA_SERVER_URL elsewhere (null: unset) until disposed.</summary>
    public IDisposable Pointing(string? origin)
    {
        Environment.SetEnvironmentVariable("SELSARA_SERVER_URL", origin);
        return new TestApp.Restore(() => Environment.SetEnvironmentVariable("SELSARA_SERVER_URL", Origin));
    }

    /// <summary>An origin where nothing listens.</summary>
    public static string DeadOrigin()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELSARA_SERVER_URL", null);
        // Closing its input stops the server (it cleans up after itself); that also happens if the test run dies.
        _process.StandardInput.Close();
        _process.WaitForExit();
        _process.Dispose();
    }
}
