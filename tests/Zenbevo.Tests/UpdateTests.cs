using Microsoft.Extensions.Time.Testing;

namespace Zenbevo.Tests;

public class UpdateTests
{
    [Fact]
    public async Task NewerVersionIsDownloadedAndInstalled()
    {
        byte[]? installed = null;
        // Reads the file when the installer is called, so the check does not depend on whether the
        // download stays on disk afterwards.
        var updates = TestApp.Create(new FakeTimeProvider(), runInstaller: path => installed = File.ReadAllBytes(path)).UpdateManager;
        var progress = new List<int>();
        updates.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(updates.DownloadProgress)) progress.Add(updates.DownloadProgress);
        };

        await updates.CheckForUpdatesAsync();
        Assert.True(updates.UpdateAvailable);
        Assert.Equal("1.1.0", updates.LatestVersion);

        await updates.DownloadAndInstallAsync();
        Assert.Equal(100, progress[^1]);
        // Progress may repeat a value but never goes back.
        Assert.Equal(progress.Order(), progress);
        Assert.False(updates.IsDownloading);
        var served = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "downloads", "zenbevo-setup-1.1.0.exe"));
        Assert.Equal(served, installed);
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        // Same version as the server's latest, so nothing is offered.
        var updates = TestApp.Create(new FakeTimeProvider(), version: "1.1.0").UpdateManager;
        await updates.CheckForUpdatesAsync();
        Assert.False(updates.UpdateAvailable);
    }
}
