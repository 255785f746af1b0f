using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// The tests share one temporary HOME and the LICENSE_API_URL setting, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestEnvironment
{
    /// <summary>
    /// Sessions, keys and the data cache go to a temporary HOME, never the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("scanner-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// A licence server on this machine that gives every request the same answer, and points
/// LICENSE_API_URL at itself.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(HttpStatusCode status, string body)
    {
        var url = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("LICENSE_API_URL", url);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                context.Response.StatusCode = (int)status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Points LICENSE_API_URL at a port where nothing listens.
    /// </summary>
    public static void PointAtDeadPort() =>
        Environment.SetEnvironmentVariable("LICENSE_API_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/");

    public void Dispose() => _listener.Close();
}
