using System;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// Aggregated watch time for one user on one local day.
/// </summary>
public class DailyWatchStat
{
    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Gets or sets the local day, using the server's timezone.
    /// </summary>
    public DateOnly Date { get; set; }

    /// <summary>
    /// Gets or sets the watched seconds for the day.
    /// </summary>
    public double WatchedSeconds { get; set; }

    /// <summary>
    /// Gets or sets the number of sessions started for the day.
    /// </summary>
    public int PlayCount { get; set; }

    /// <summary>
    /// Gets or sets the last recorded activity, in UTC.
    /// </summary>
    public DateTime LastActivity { get; set; }
}
