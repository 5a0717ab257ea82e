// Stand-in for the zenbevo API server (and for Google's sign-in page): serves every route the app
// calls, in memory, from the accounts, blocked apps and latest version in data.json beside it.
using System.Collections.Concurrent;
using System.Text.Json;
using NAudio.Wave;

namespace ZenbevoApi;

public sealed record Account(string Email, string Password, List<string> BlockedApps);

public sealed record Latest(string Version, string File);

public sealed record Data(List<Account> Accounts, Latest Latest);

public sealed record ActivityEvent(string App, DateTimeOffset StartedAt, DateTimeOffset EndedAt);

public sealed class Recording(string title)
{
    public string Title { get; } = title;
    public int Polls;
}

/// <summary>What the server holds: its data, the tokens it gave out, and what it was sent.</summary>
public sealed class Store(Data data)
{
    public Data Data { get; } = data;
    public ConcurrentDictionary<string, Account> Tokens { get; } = new();
    public ConcurrentDictionary<string, ConcurrentQueue<ActivityEvent>> Events { get; } = new();
    public ConcurrentDictionary<string, Recording> Recordings { get; } = new();

    public string NewToken(Account account)
    {
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = account;
        return token;
    }

    public Account? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && Tokens.TryGetValue(header["Bearer ".Length..], out var account) ? account : null;
    }
}

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dir = AppContext.BaseDirectory;
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(dir, "data.json")), JsonSerializerOptions.Web)!;
        var store = new Store(data);
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        IResult Unauthorized() => Results.Json(new { error = "unauthorized" }, statusCode: 401);

        app.MapPost("/api/auth/login", (LoginRequest login) =>
        {
            var account = data.Accounts.FirstOrDefault(a =>
                string.Equals(a.Email, login.Email, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
            return account == null
                ? Results.Json(new { error = "invalid email or password" }, statusCode: 401)
                : Results.Json(new { token = store.NewToken(account) });
        });

        // Signs in as the first account in data.json at once, with no page and no credentials
        // asked for, where Google's sign-in page would have the user choose an account before
        // sending the browser back.
        app.MapGet("/auth/google", (string redirect_uri) =>
            Results.Redirect($"{redirect_uri}?token={store.NewToken(data.Accounts[0])}"));

        app.MapPost("/api/auth/logout", (HttpRequest request) =>
        {
            if (store.Caller(request) == null) return Unauthorized();
            store.Tokens.TryRemove(request.Headers.Authorization.ToString()["Bearer ".Length..], out _);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/blocked-apps", (HttpRequest request) =>
            store.Caller(request) is { } account ? Results.Json(account.BlockedApps) : Unauthorized());

        app.MapPost("/api/events", (HttpRequest request, List<ActivityEvent> events) =>
        {
            if (store.Caller(request) is not { } account) return Unauthorized();
            var stored = store.Events.GetOrAdd(account.Email, _ => new());
            foreach (var e in events) stored.Enqueue(e);
            return Results.Json(new { count = stored.Count });
        });

        app.MapPost("/api/recordings", async (HttpRequest request) =>
        {
            if (store.Caller(request) == null) return Unauthorized();
            var form = await request.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.Json(new { error = "no recording" }, statusCode: 400);
            using var audio = new MemoryStream();
            await file.CopyToAsync(audio);
            audio.Position = 0;
            using var wav = new WaveFileReader(audio);
            var id = Guid.NewGuid().ToString("N");
            store.Recordings[id] = new Recording($"{form["app"]} meeting ({wav.TotalTime:m\\:ss})");
            return Results.Json(new { id });
        }).DisableAntiforgery();

        app.MapGet("/api/recordings/{id}", (HttpRequest request, string id) =>
        {
            if (store.Caller(request) == null) return Unauthorized();
            if (!store.Recordings.TryGetValue(id, out var recording)) return Results.Json(new { error = "no such recording" }, statusCode: 404);
            // Transcribing on the first poll, completed from the second on.
            return Interlocked.Increment(ref recording.Polls) < 2
                ? Results.Json(new { id, status = "Transcribing" })
                : Results.Json(new { id, status = "completed", title = recording.Title });
        });

        app.MapGet("/api/updates/latest", (HttpRequest request) =>
            Results.Json(new { version = data.Latest.Version, url = $"{request.Scheme}://{request.Host}/downloads/{data.Latest.File}" }));

        app.MapGet("/downloads/{file}", (string file) =>
        {
            var path = Path.Combine(dir, "downloads", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        return app;
    }

    private sealed record LoginRequest(string Email, string Password);
}
