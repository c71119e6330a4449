namespace WorkstationAccessClient;

public static class DurationText
{
    /// <summary>
    /// "m:ss" under an hour, else "h:mm:ss"; a negative span reads "0:00".
    /// </summary>
    public static string Compact(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }
}
