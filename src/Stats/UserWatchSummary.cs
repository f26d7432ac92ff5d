using System;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// Aggregated watch time for one user over a reporting window.
/// </summary>
public class UserWatchSummary
{
    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Gets or sets the user name, or <c>null</c> if the user has been deleted.
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Gets or sets the total watch time in seconds.
    /// </summary>
    public long WatchedSeconds { get; set; }

    /// <summary>
    /// Gets or sets the total watch time in hours, for display.
    /// </summary>
    public double WatchedHours { get; set; }

    /// <summary>
    /// Gets or sets the number of playbacks started.
    /// </summary>
    public int PlayCount { get; set; }

    /// <summary>
    /// Gets or sets the latest activity in the window, or <c>null</c> if there was none.
    /// </summary>
    public DateTime? LastActivity { get; set; }
}
