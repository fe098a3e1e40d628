using System.Net;
using System.Net.Sockets;

// Tests share the process-wide XDG_CONFIG_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CueTimer.Tests;

/// <summary>Points XDG_CONFIG_HOME (the application-data folder) at a fresh temporary folder.</summary>
public sealed class TempConfigHome : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("cuetimer-test-").FullName;

    public string AppFolder => Path.Combine(Root, "NextCue");

    public TempConfigHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Loopback
{
    /// <summary>A loopback port that nothing listens on at the moment.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public static class Poll
{
    /// <summary>
    /// Reads until the condition holds, for up to three seconds. It awaits rather than sleeps, so
    /// the engine's timers keep the thread pool's few threads.
    /// </summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (true)
        {
            var value = await read();
            if (condition(value)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Still not as expected: {value}");
            await Task.Delay(20);
        }
    }
}
