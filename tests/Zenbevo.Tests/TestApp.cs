using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Zenbevo.Hosts;
using Zenbevo.ViewModels;
using ZenbevoApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenbevo.Tests;

/// <summary>Builds AppState as App does, with the stand-in hosts, against one stand-in server.</summary>
public static class TestApp
{
    public const string Email = "ada@example.com";
    public const string Password = "correct horse";

    /// <summary>
    /// Shared by every test in the run, so its tokens and events build up across tests.
    /// </summary>
    public static readonly Store Server;

    /// <summary>
    /// Port 0 lets the system choose a free port, and the real address is put in the environment
    /// before any AppState is built.
    /// </summary>
    static TestApp()
    {
        var server = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        server.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("ZENBEVO_API_URL", server.Urls.First());
        // The same Store instance the server's routes use, registered as a singleton in
        // StubServer.Create.
        Server = server.Services.GetRequiredService<Store>();
    }

    public static string NewDataDir() => Directory.CreateTempSubdirectory("zenbevo-test-").FullName;

    /// <summary>
    /// Defaults: no foreground app, a new tone microphone each time the app asks for one, an
    /// installer that does nothing, a fresh data directory and version 1.0.0.
    /// </summary>
    public static AppState Create(FakeTimeProvider time, Func<string?>? foregroundApp = null, ToneMicrophone? microphone = null,
        Action<string>? runInstaller = null, string? dataDir = null, string version = "1.0.0") =>
        new(version, foregroundApp ?? (() => null), () => microphone ?? new ToneMicrophone(), StandInBrowser.Open,
            runInstaller ?? (_ => { }), dataDir ?? NewDataDir(), time);

    /// <summary>Moves the clock on a second at a time, as the app's timers see it.</summary>
    public static void Seconds(this FakeTimeProvider time, int seconds)
    {
        // A count of zero or less does not move the clock.
        for (var i = 0; i < seconds; i++) time.Advance(TimeSpan.FromSeconds(1));
    }
}
