using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zenbevo.Services;

/// <summary>
/// Talks to the zenbevo API at ZENBEVO_API_URL (default https://app.example) with the account's
/// bearer token, which is kept in session.json in the data folder so a restart stays signed in.
/// </summary>
public sealed class ApiClient
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _sessionPath;

    public ApiClient(string dataDir)
    {
        BaseUrl = (Environment.GetEnvironmentVariable("ZENBEVO_API_URL") ?? "https://app.example").TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
        _sessionPath = Path.Combine(dataDir, "session.json");
    }

    public string BaseUrl { get; }

    public string? Token { get; private set; }

    /// <summary>Takes the token saved by an earlier run; true when there was one.</summary>
    public bool RestoreSession()
    {
        if (!File.Exists(_sessionPath)) return false;
        Token = JsonSerializer.Deserialize<Session>(File.ReadAllText(_sessionPath), Json)?.Token;
        return Token != null;
    }

    /// <summary>Keeps the token for later calls and runs, or forgets it when null.</summary>
    public void SetToken(string? token)
    {
        Token = token;
        if (token == null)
            File.Delete(_sessionPath);
        else
            File.WriteAllText(_sessionPath, JsonSerializer.Serialize(new Session(token), Json));
    }

    public Task<T> GetAsync<T>(string path) => ReadAsync<T>(HttpMethod.Get, path, null);

    public Task<T> PostAsync<T>(string path, object body) =>
        ReadAsync<T>(HttpMethod.Post, path, body as HttpContent ?? JsonContent.Create(body, options: Json));

    /// <summary>Sends a request; a non-success answer throws with the server's error text.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (Token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        var response = await _http.SendAsync(request, completion);
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string? error = null;
            try { error = (await response.Content.ReadFromJsonAsync<ErrorAnswer>(Json))?.Error; }
            catch (JsonException) { }
            throw new HttpRequestException(error ?? $"{(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        }
    }

    private async Task<T> ReadAsync<T>(HttpMethod method, string path, HttpContent? content)
    {
        using var response = await SendAsync(method, path, content);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    private sealed record Session(string Token);

    private sealed record ErrorAnswer(string? Error);
}
