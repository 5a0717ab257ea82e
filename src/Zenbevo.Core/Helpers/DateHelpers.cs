namespace Zenbevo.Helpers;

public static class DateHelpers
{
    /// <summary>Hours and minutes, as the views show a duration: "2h 05m", "12m", "0m".</summary>
    public static string FormatDuration(long ms)
    {
        var minutes = ms / 60_000;
        return minutes >= 60 ? $"{minutes / 60}h {minutes % 60:D2}m" : $"{minutes}m";
    }

    /// <summary>Minutes and seconds of a running timer: "04:59", "90:00".</summary>
    public static string FormatClock(TimeSpan span) =>
        $"{(int)span.TotalMinutes:D2}:{span.Seconds:D2}";
}
