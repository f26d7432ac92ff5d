using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// Aggregation and retention logic for watch-time stats.
/// </summary>
public class StatsService
{
    /// <summary>
    /// Days of daily aggregates kept before the cleanup task drops them.
    /// </summary>
    public const int RetentionDays = 90;

    private readonly IWatchStatsStore _store;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatsService"/> class.
    /// </summary>
    /// <param name="store">The persistence.</param>
    /// <param name="timeProvider">The server's clock.</param>
    public StatsService(IWatchStatsStore store, TimeProvider timeProvider)
    {
        _store = store;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Gets "today" in the server's configured time zone — the day a playback is counted against.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);

    /// <summary>
    /// Summarizes the last <paramref name="days"/> days per user.
    /// </summary>
    /// <param name="days">Window size in days, ending today.</param>
    /// <param name="userNames">Name per known user; users with no watch time still appear.</param>
    /// <returns>One summary per user, ordered by name, users without a name last.</returns>
    public IReadOnlyList<UserWatchSummary> GetSummary(int days, IReadOnlyDictionary<Guid, string> userNames)
    {
        ArgumentNullException.ThrowIfNull(userNames);

        // Days is held to 1..RetentionDays, so zero or negative means today only. Example: days =
        // 7 gives since = Today - 6, seven dates including today.
        days = Math.Clamp(days, 1, RetentionDays);
        var since = Today.AddDays(1 - days);

        var stats = _store.GetSince(since);
        // A lookup gives an empty sequence for a missing key, so users without rows get zeros and
        // a null LastActivity.
        var byUser = stats.ToLookup(s => s.UserId);

        // The union keeps users who have rows but no name, such as deleted ones. Their UserName is
        // null.
        return userNames.Keys
            .Union(stats.Select(s => s.UserId))
            .Select(userId =>
            {
                var rows = byUser[userId].ToList();
                // Seconds stay fractional until here, so split pieces are not rounded away one by
                // one. Example: 5400 s gives 1.5 hours.
                var seconds = rows.Sum(r => r.WatchedSeconds);
                return new UserWatchSummary
                {
                    UserId = userId,
                    UserName = userNames.GetValueOrDefault(userId),
                    WatchedSeconds = (long)Math.Round(seconds),
                    WatchedHours = Math.Round(seconds / 3600.0, 2),
                    PlayCount = rows.Sum(r => r.PlayCount),
                    LastActivity = rows.Count == 0 ? null : rows.Max(r => r.LastActivity)
                };
            })
            .OrderBy(s => s.UserName is null)
            .ThenBy(s => s.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Drops daily aggregates past the retention window.
    /// </summary>
    /// <returns>The number of rows removed.</returns>
    public int Cleanup() => _store.DeleteBefore(Today.AddDays(-RetentionDays));
}
