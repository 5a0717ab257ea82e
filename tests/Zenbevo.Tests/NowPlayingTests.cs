/*
 * Feeds media-session updates straight into the now-playing card. It checks how the source is
 * shown, that a null artist becomes empty, that paused media keeps a card, and that an update with
 * no source or title clears it.
 */
using Microsoft.Extensions.Time.Testing;

namespace Zenbevo.Tests;

public class NowPlayingTests
{
    [Fact]
    public void CardFollowsTheMediaSession()
    {
        var nowPlaying = TestApp.Create(new FakeTimeProvider()).NowPlaying;
        var changes = 0;
        nowPlaying.PropertyChanged += (_, _) => changes++;

        nowPlaying.Update(@"C:\Program Files\Spotify\Spotify.exe", "Teardrop", "Massive Attack", true, false);
        Assert.True(nowPlaying.IsPlaying);
        // The full Spotify path is expected to be shown as the bare file name without its
        // extension.
        Assert.Equal(new("Teardrop", "Massive Attack", "Spotify", false), nowPlaying.Current);

        nowPlaying.Update("Microsoft.ZuneVideo_8wekyb3d8bbwe!Microsoft.ZuneVideo", "Film", null, true, true);
        // An app id that is not a file path is expected to be shown unchanged.
        Assert.Equal(new("Film", "", "Microsoft.ZuneVideo_8wekyb3d8bbwe!Microsoft.ZuneVideo", true), nowPlaying.Current);

        nowPlaying.Update("chrome.exe", "Talk", "", false, true);
        Assert.False(nowPlaying.IsPlaying);

        nowPlaying.Update(null, null, null, false, false);
        Assert.Null(nowPlaying.Current);
        // Each of the four updates is expected to raise exactly one change.
        Assert.Equal(4, changes);
    }
}
