using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenbevo.Services;

/// <summary>What is playing, as the card shows it.</summary>
public sealed record MediaItem(string Title, string Artist, string Platform, bool IsVideo);

/// <summary>Holds the media session's state, handed in by the Windows media session watcher.</summary>
public sealed class NowPlayingService : ObservableObject
{
    public bool IsPlaying { get; private set; }

    public MediaItem? Current { get; private set; }

    /// <summary>
    /// Takes the current session's state; a null source app means there is no session.
    /// </summary>
    public void Update(string? sourceApp, string? title, string? artist, bool isPlaying, bool isVideo)
    {
        Current = sourceApp == null ? null : new MediaItem(title ?? "", artist ?? "", PlatformName(sourceApp), isVideo);
        IsPlaying = Current != null && isPlaying;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The source app's name without its path or ".exe".</summary>
    private static string PlatformName(string sourceApp)
    {
        var name = sourceApp[(sourceApp.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
