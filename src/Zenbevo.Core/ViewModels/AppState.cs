using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using Zenbevo.Services;

namespace Zenbevo.ViewModels;

/// <summary>
/// Everything the views show and do. The Windows pieces (foreground app, microphone, browser,
/// installer) are handed in by App, or by the tests in their place.
/// </summary>
public sealed class AppState : ObservableObject
{
    private readonly ApiClient _api;
    private readonly Action<string> _openUrl;
    private bool _isAuthenticated;
    private IReadOnlyList<string> _blockedApps = [];

    public AppState(string version, Func<string?> foregroundApp, Func<IWaveIn> microphone, Action<string> openUrl,
        Action<string> runInstaller, string? dataDir = null, TimeProvider? time = null)
    {
        dataDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenbevo");
        Directory.CreateDirectory(dataDir);
        time ??= TimeProvider.System;
        _api = new ApiClient(dataDir);
        _openUrl = openUrl;
        SyncManager = new SyncManager(_api, dataDir, time);
        Tracker = new ActivityTracker(foregroundApp, SyncManager, time);
        Tracker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ActivityTracker.TodayMs)) return;
            OnPropertyChanged(nameof(TodayTrackedMs));
            OnPropertyChanged(nameof(TopApps));
        };
        Pomodoro = new PomodoroTimer(time);
        NowPlaying = new NowPlayingService();
        Recorder = new MeetingRecorder(_api, microphone, time);
        UpdateManager = new UpdateManager(_api, version, runInstaller);
    }

    public ActivityTracker Tracker { get; }
    public PomodoroTimer Pomodoro { get; }
    public NowPlayingService NowPlaying { get; }
    public SyncManager SyncManager { get; }
    public MeetingRecorder Recorder { get; }
    public UpdateManager UpdateManager { get; }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetProperty(ref _isAuthenticated, value);
    }

    public IReadOnlyList<string> BlockedApps
    {
        get => _blockedApps;
        private set => SetProperty(ref _blockedApps, value);
    }

    public long TodayTrackedMs => Tracker.TodayMs.Values.Sum();

    /// <summary>Today's apps, most time first.</summary>
    public IReadOnlyList<(string Name, long Ms)> TopApps =>
        Tracker.TodayMs.OrderByDescending(a => a.Value).Select(a => (a.Key, a.Value)).ToList();

    public bool IsIncognito
    {
        get => Tracker.IsIncognito;
        set
        {
            if (value == Tracker.IsIncognito) return;
            Tracker.IsIncognito = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Restores the saved session and starts tracking and sync.</summary>
    public async Task StartAsync()
    {
        Tracker.Start();
        SyncManager.Start();
        if (_api.RestoreSession())
            await OnSignedInAsync();
    }

    public async Task SignInAsync(string email, string password)
    {
        var answer = await _api.PostAsync<TokenAnswer>("api/auth/login", new { email, password });
        _api.SetToken(answer.Token);
        await OnSignedInAsync();
    }

    /// <summary>
    /// Opens the account's Google sign-in in the browser, which comes back to a listener on this
    /// machine's loopback with the token or an error.
    /// </summary>
    public async Task SignInWithGoogleAsync()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var redirect = $"http://127.0.0.1:{port}/callback";
        _openUrl($"{_api.BaseUrl}/auth/google?redirect_uri={Uri.EscapeDataString(redirect)}");

        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(2));
        var token = context.Request.QueryString["token"];
        var error = context.Request.QueryString["error"] ?? "sign-in failed";
        var page = Encoding.UTF8.GetBytes(token != null
            ? "<html><body>signed in to zenbevo. you can close this tab.</body></html>"
            : $"<html><body>zenbevo sign-in failed: {WebUtility.HtmlEncode(error)}</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();

        if (token == null) throw new InvalidOperationException(error);
        _api.SetToken(token);
        await OnSignedInAsync();
    }

    public async Task SignOutAsync()
    {
        try
        {
            (await _api.SendAsync(HttpMethod.Post, "api/auth/logout", null)).Dispose();
        }
        catch (HttpRequestException)
        {
            // The token is forgotten here all the same, so the account is signed out on this machine.
        }
        _api.SetToken(null);
        BlockedApps = [];
        IsAuthenticated = false;
    }

    private async Task OnSignedInAsync()
    {
        IsAuthenticated = true;
        try
        {
            BlockedApps = await _api.GetAsync<List<string>>("api/blocked-apps");
        }
        catch (HttpRequestException)
        {
            // Offline at start: the list stays as it was until the next sign-in.
        }
        await SyncManager.SyncAsync();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private sealed record TokenAnswer(string Token);
}
