/*
 * Runs the activity tracker on a fake clock fed by a changeable foreground app. The tests check
 * per-app times and their order, the daily total, incognito pauses, the reset at midnight,
 * finished sessions queued for sync, their upload once signed in, and that events the server
 * refuses are still queued after a restart.
 */
using Microsoft.Extensions.Time.Testing;
using Zenbevo.Helpers;

namespace Zenbevo.Tests;

public class TrackingTests
{
    /// <summary>
    /// A fixed start time keeps the day boundary in the same place on every run.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Read through the foreground callback each time the tracker samples.
    /// </summary>
    private string? _foreground;

    [Fact]
    public async Task TwoAppsInTurnGiveTimesOrderAndTotal()
    {
        var state = TestApp.Create(_time, () => _foreground);
        var changed = new List<string?>();
        state.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await state.StartAsync();

        _foreground = "code";
        _time.Seconds(1);
        Assert.Equal("code", state.Tracker.CurrentApp);
        _time.Seconds(3);
        _foreground = "chrome";
        _time.Seconds(6);

        // By these numbers each second is credited to the app seen at its start: code from tick 1
        // to tick 5 (4 s), chrome from tick 5 to tick 10 (5 s), and 9 s in all.
        Assert.Equal([("chrome", 5000L), ("code", 4000L)], state.TopApps);
        Assert.Equal(9000, state.TodayTrackedMs);
        Assert.Contains(nameof(state.TopApps), changed);
        // Only the finished code session is queued; the chrome session is still open.
        Assert.Equal(1, state.SyncManager.State.PendingCount);
    }

    [Fact]
    public async Task IncognitoCountsAndQueuesNothing()
    {
        var state = TestApp.Create(_time, () => _foreground);
        await state.StartAsync();
        _foreground = "code";
        _time.Seconds(3);

        state.IsIncognito = true;
        _time.Seconds(10);
        Assert.Null(state.Tracker.CurrentApp);
        // Ticks 1 to 3 count 2 s for code; none of the ten incognito seconds are added.
        Assert.Equal(2000, state.TodayTrackedMs);
        // Going incognito closed the code session, and nothing is queued for the incognito time.
        Assert.Equal(1, state.SyncManager.State.PendingCount);

        state.IsIncognito = false;
        _time.Seconds(2);
        Assert.Equal(4000, state.TodayTrackedMs);
    }

    [Fact]
    public async Task NewDayStartsFromZero()
    {
        _time.SetUtcNow(new DateTimeOffset(2026, 12, 13, 23, 59, 50, TimeSpan.Zero));
        var state = TestApp.Create(_time, () => "code");
        await state.StartAsync();
        _time.Seconds(15);
        // 23:59:51 to 23:59:59 is yesterday's; the second that crosses midnight counts for today.
        Assert.Equal(6000, state.TodayTrackedMs);
    }

    [Fact]
    public async Task EventsReachServerAfterSignIn()
    {
        var state = TestApp.Create(_time, () => _foreground);
        await state.StartAsync();
        _foreground = "code";
        _time.Seconds(3);
        _foreground = "slack";
        _time.Seconds(2);
        _foreground = null;
        _time.Seconds(1);
        // The code and slack sessions are queued once the foreground goes null.
        Assert.Equal(2, state.SyncManager.State.PendingCount);

        // Earlier tests may already have sent events for this account to the shared server.
        var before = TestApp.Server.Events.GetValueOrDefault(TestApp.Email)?.Count ?? 0;
        await state.SignInAsync(TestApp.Email, TestApp.Password);
        // Sign-in is expected to send the queued events without an explicit sync call.
        Assert.Equal(0, state.SyncManager.State.PendingCount);
        Assert.Equal(before + 2, TestApp.Server.Events[TestApp.Email].Count);
    }

    [Fact]
    public async Task RefusedEventsStayQueuedAcrossRestart()
    {
        var dir = TestApp.NewDataDir();
        // A saved token the server never issued, so every sync is answered with 401.
        File.WriteAllText(Path.Combine(dir, "session.json"), """{"token":"unknown"}""");
        var state = TestApp.Create(_time, () => _foreground, dataDir: dir);
        await state.StartAsync();
        _foreground = "code";
        _time.Seconds(2);
        _foreground = null;
        _time.Seconds(1);

        await state.SyncManager.SyncAsync();
        Assert.Equal(1, state.SyncManager.State.PendingCount);
        // A new instance over the same directory reads the queue back, so the queue is kept on
        // disk.
        Assert.Equal(1, TestApp.Create(_time, dataDir: dir).SyncManager.State.PendingCount);
    }

    [Theory]
    [InlineData(59_999, "0m")]
    [InlineData(125 * 60_000 + 30_000, "2h 05m")]
    public void DurationsShowHoursAndMinutes(long ms, string shown) =>
        Assert.Equal(shown, DateHelpers.FormatDuration(ms));
}
