using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenbevo.Services;

/// <summary>
/// Asks the server for the latest version, and downloads and runs its installer when it is newer
/// than this one.
/// </summary>
public sealed class UpdateManager : ObservableObject
{
    private readonly ApiClient _api;
    private readonly Version _current;
    private readonly Action<string> _runInstaller;
    private bool _updateAvailable;
    private bool _isDownloading;
    private int _downloadProgress;
    private string? _latestVersion;
    private string? _downloadUrl;

    public UpdateManager(ApiClient api, string currentVersion, Action<string> runInstaller)
    {
        _api = api;
        _current = Version.Parse(currentVersion);
        _runInstaller = runInstaller;
    }

    public bool UpdateAvailable
    {
        get => _updateAvailable;
        private set => SetProperty(ref _updateAvailable, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetProperty(ref _isDownloading, value);
    }

    /// <summary>0 to 100 while the installer downloads.</summary>
    public int DownloadProgress
    {
        get => _downloadProgress;
        private set => SetProperty(ref _downloadProgress, value);
    }

    public string? LatestVersion
    {
        get => _latestVersion;
        private set => SetProperty(ref _latestVersion, value);
    }

    public string? DownloadUrl
    {
        get => _downloadUrl;
        private set => SetProperty(ref _downloadUrl, value);
    }

    public async Task CheckForUpdatesAsync()
    {
        try
        {
            var latest = await _api.GetAsync<LatestAnswer>("api/updates/latest");
            LatestVersion = latest.Version;
            DownloadUrl = latest.Url;
            UpdateAvailable = Version.Parse(latest.Version) > _current;
        }
        catch (HttpRequestException)
        {
            UpdateAvailable = false;
        }
    }

    /// <summary>Streams the installer to the temp folder, then hands it to the host to run.</summary>
    public async Task DownloadAndInstallAsync()
    {
        if (DownloadUrl == null || IsDownloading) return;
        DownloadProgress = 0;
        IsDownloading = true;
        try
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(DownloadUrl).LocalPath));
            using (var response = await _api.SendAsync(HttpMethod.Get, DownloadUrl, null, HttpCompletionOption.ResponseHeadersRead))
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(path))
            {
                var total = response.Content.Headers.ContentLength ?? 0;
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) DownloadProgress = (int)(done * 100 / total);
                }
            }
            DownloadProgress = 100;
            _runInstaller(path);
        }
        catch (HttpRequestException)
        {
            // The update stays on offer for another try.
        }
        finally
        {
            IsDownloading = false;
        }
    }

    private sealed record LatestAnswer(string Version, string Url);
}
