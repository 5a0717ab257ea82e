/*
 * Drives the pomodoro and deep-work timers with a fake clock. The tests expect the remaining time
 * to count down a second at a time, the timer to end on its own at zero, and a deep-work start to
 * replace a running pomodoro until it is stopped.
 */
using Microsoft.Extensions.Time.Testing;

namespace Zenbevo.Tests;

public class FocusTests
{
    private readonly FakeTimeProvider _time = new();

    [Fact]
    public void PomodoroTicksDownAndEndsAtZero()
    {
        var pomodoro = TestApp.Create(_time).Pomodoro;
        var changes = 0;
        pomodoro.PropertyChanged += (_, _) => changes++;
        pomodoro.StartPomodoro();
        Assert.True(pomodoro.IsActive);
        Assert.Equal("pomodoro", pomodoro.Label);
        Assert.Equal("25:00", pomodoro.FormattedRemaining);

        _time.Seconds(1);
        Assert.Equal("24:59", pomodoro.FormattedRemaining);
        // Counted from just before the start, so the two raises are expected to come from starting
        // and from the single one-second tick.
        Assert.Equal(2, changes);

        // This brings the total to 1500 seconds, exactly the 25:00 shown at the start, so the
        // timer should be over.
        _time.Seconds(25 * 60 - 1);
        Assert.False(pomodoro.IsActive);
    }

    [Fact]
    public void DeepWorkReplacesRunningTimerUntilStopped()
    {
        var pomodoro = TestApp.Create(_time).Pomodoro;
        pomodoro.StartPomodoro();
        pomodoro.StartDeepWork(90);
        Assert.Equal("deep work", pomodoro.Label);
        Assert.Equal("90:00", pomodoro.FormattedRemaining);

        // 25 minutes would have ended the replaced pomodoro, yet the deep-work timer should still
        // run, with 90 − 25 = 65 minutes left.
        _time.Seconds(25 * 60);
        Assert.True(pomodoro.IsActive);
        Assert.Equal("65:00", pomodoro.FormattedRemaining);

        pomodoro.Stop();
        Assert.False(pomodoro.IsActive);
    }
}
