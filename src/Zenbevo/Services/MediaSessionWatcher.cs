using Windows.Media;
using Windows.Media.Control;

namespace Zenbevo.Services;

/// <summary>Follows Windows' current media session and hands each change to NowPlayingService.</summary>
public sealed class MediaSessionWatcher
{
    private readonly NowPlayingService _nowPlaying;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;

    public MediaSessionWatcher(NowPlayingService nowPlaying) => _nowPlaying = nowPlaying;

    public async Task StartAsync()
    {
        _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        _manager.CurrentSessionChanged += (manager, _) => Follow(manager.GetCurrentSession());
        Follow(_manager.GetCurrentSession());
    }

    private void Follow(GlobalSystemMediaTransportControlsSession? session)
    {
        if (_session != null)
        {
            _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
        }
        _session = session;
        if (session != null)
        {
            session.MediaPropertiesChanged += OnMediaPropertiesChanged;
            session.PlaybackInfoChanged += OnPlaybackInfoChanged;
        }
        _ = RefreshAsync();
    }

    private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e) => _ = RefreshAsync();

    private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs e) => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        if (_session is not { } session)
        {
            _nowPlaying.Update(null, null, null, false, false);
            return;
        }
        var media = await session.TryGetMediaPropertiesAsync();
        var playback = session.GetPlaybackInfo();
        _nowPlaying.Update(session.SourceAppUserModelId, media?.Title, media?.Artist,
            playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            playback.PlaybackType == MediaPlaybackType.Video);
    }
}
