using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// One user's watch time added to one local-date bucket.
/// </summary>
/// <param name="UserId">The user.</param>
/// <param name="Date">The local date the time counts towards.</param>
/// <param name="Seconds">Seconds to add (may be a fraction for a report covering two days).</param>
/// <param name="Plays">Playbacks to add (1 if this call opened a new one, else 0).</param>
/// <param name="Activity">The UTC instant of the activity.</param>
public record WatchIncrement(Guid UserId, DateOnly Date, double Seconds, int Plays, DateTime Activity);

/// <summary>
/// Turns a stream of playback reports into per-user watch-time increments.
/// Playback is identified across reports by a caller-chosen key.
///
/// Each report credits the time elapsed since the previous one, capped at
/// <see cref="MaxDelta"/>, so buffering and seeking do not produce phantom watch time.
/// </summary>
public class WatchTimeTracker
{
    /// <summary>
    /// Longest stretch credited for a single report.
    /// </summary>
    public static readonly TimeSpan MaxDelta = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a playback may go without a report before it is considered over and closed.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    private readonly TimeZoneInfo _timeZone;
    /// <summary>
    /// Keys are compared ordinally, exactly as the caller builds them.
    /// </summary>
    private readonly Dictionary<string, Playback> _playbacks = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _playbacks only. Increments are built outside the lock from values read inside it.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="WatchTimeTracker"/> class.
    /// </summary>
    /// <param name="timeZone">The time zone whose local days watch time is bucketed into.</param>
    public WatchTimeTracker(TimeZoneInfo timeZone)
    {
        _timeZone = timeZone;
    }

    /// <summary>
    /// Gets the number of playbacks currently being timed.
    /// </summary>
    public int ActiveCount
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _playbacks.Count;
            }
        }
    }

    /// <summary>
    /// Records the start of a playback and counts one play per user, crediting no time.
    /// </summary>
    /// <param name="key">Playback identity (session + item).</param>
    /// <param name="userIds">Users belonging to the session; watch time is counted per user.</param>
    /// <param name="now">The instant of the report.</param>
    /// <returns>The increments to persist.</returns>
    public IReadOnlyList<WatchIncrement> Start(string key, IReadOnlyCollection<Guid> userIds, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(userIds);

        using (_lock.EnterScope())
        {
            // A repeated start for a live key overwrites it, drops any uncredited time and counts
            // one more play.
            _playbacks[key] = new Playback(now, Paused: false);
        }

        var date = LocalDate(now);
        // This zero-second increment is the only place plays are counted, since Split emits
        // nothing for zero seconds. It is dated by the local day of the start.
        return [.. userIds.Select(id => new WatchIncrement(id, date, 0, Plays: 1, now.UtcDateTime))];
    }

    /// <summary>
    /// Records a progress report, crediting the time since the previous one.
    /// A report for an unknown key starts tracking the playback without crediting time.
    /// </summary>
    /// <param name="key">Playback identity.</param>
    /// <param name="userIds">Users belonging to the session.</param>
    /// <param name="isPaused">Whether the playback is currently paused.</param>
    /// <param name="now">The instant of the report.</param>
    /// <returns>The increments to persist.</returns>
    public IReadOnlyList<WatchIncrement> Progress(
        string key, IReadOnlyCollection<Guid> userIds, bool isPaused, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(userIds);

        TimeSpan watched;
        using (_lock.EnterScope())
        {
            // An unknown key, such as after a restart or a sweep, credits nothing but starts
            // timing from this report.
            watched = _playbacks.TryGetValue(key, out var previous) ? Elapsed(previous, now) : TimeSpan.Zero;
            // The paused flag stored here decides whether the stretch up to the next report
            // counts.
            _playbacks[key] = new Playback(now, Paused: isPaused);
        }

        return Split(userIds, watched, now);
    }

    /// <summary>
    /// Closes a playback, crediting the final stretch.
    /// </summary>
    /// <param name="key">Playback identity.</param>
    /// <param name="userIds">Users belonging to the session.</param>
    /// <param name="now">The instant of the report.</param>
    /// <returns>The increments to persist.</returns>
    public IReadOnlyList<WatchIncrement> Stop(string key, IReadOnlyCollection<Guid> userIds, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(userIds);

        TimeSpan watched;
        using (_lock.EnterScope())
        {
            // Stop for an unknown key credits nothing, and removal ends timing either way.
            watched = _playbacks.Remove(key, out var previous) ? Elapsed(previous, now) : TimeSpan.Zero;
        }

        return Split(userIds, watched, now);
    }

    /// <summary>
    /// Removes playbacks that have gone quiet, so tracking a session that vanished without a
    /// stop report does not leak. No increments are produced:
    /// whatever was last reported is what is counted.
    /// </summary>
    /// <param name="now">The instant to judge staleness against.</param>
    /// <returns>The number of playbacks closed.</returns>
    public int CloseStale(DateTimeOffset now)
    {
        using (_lock.EnterScope())
        {
            // The test is strictly greater, so a playback quiet for exactly StaleAfter survives
            // this sweep.
            var stale = _playbacks
                .Where(p => now - p.Value.LastReport > StaleAfter)
                .Select(p => p.Key)
                .ToList();

            foreach (var key in stale)
            {
                _playbacks.Remove(key);
            }

            return stale.Count;
        }
    }

    /// <summary>
    /// Time of real playback between two reports, capped.
    /// </summary>
    private static TimeSpan Elapsed(Playback playback, DateTimeOffset now)
    {
        var delta = now - playback.LastReport;
        // Non-positive gaps (reports out of order) credit nothing, and so do gaps past StaleAfter,
        // rather than the cap. Example: 45 s credits 45 s, 90 s credits 60 s, 6 min credits 0.
        if (playback.Paused || delta <= TimeSpan.Zero || delta > StaleAfter)
        {
            return TimeSpan.Zero;
        }

        return delta > MaxDelta ? MaxDelta : delta;
    }

    /// <summary>
    /// Credits a stretch of watching to the local day it started on, or — if it crossed local
    /// midnight — splits it at midnight between the day it started and the day it ended.
    /// </summary>
    private List<WatchIncrement> Split(IReadOnlyCollection<Guid> userIds, TimeSpan watched, DateTimeOffset now)
    {
        var increments = new List<WatchIncrement>();
        if (watched <= TimeSpan.Zero)
        {
            return increments;
        }

        // Watched is at most MaxDelta, so the stretch spans at most two local dates.
        var end = TimeZoneInfo.ConvertTime(now, _timeZone);
        var start = TimeZoneInfo.ConvertTime(now - watched, _timeZone);
        var endDate = DateOnly.FromDateTime(end.DateTime);
        var startDate = DateOnly.FromDateTime(start.DateTime);

        // end.TimeOfDay is the time since local midnight. Example: 60 s ending at 00:00:20 gives
        // 20 s to the end day and 40 s to the start day.
        var secondsOnEndDay = startDate == endDate
            ? watched.TotalSeconds
            : Math.Min(watched.TotalSeconds, end.TimeOfDay.TotalSeconds);
        var secondsOnStartDay = watched.TotalSeconds - secondsOnEndDay;

        foreach (var userId in userIds)
        {
            if (secondsOnStartDay > 0)
            {
                increments.Add(new WatchIncrement(
                    userId,
                    startDate,
                    secondsOnStartDay,
                    Plays: 0,
                    (now - TimeSpan.FromSeconds(secondsOnEndDay)).UtcDateTime));
            }

            if (secondsOnEndDay > 0)
            {
                increments.Add(new WatchIncrement(userId, endDate, secondsOnEndDay, Plays: 0, now.UtcDateTime));
            }
        }

        return increments;
    }

    private DateOnly LocalDate(DateTimeOffset time) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time, _timeZone).DateTime);

    /// <summary>
    /// Paused is the state as of LastReport and governs the stretch that follows it.
    /// </summary>
    private readonly record struct Playback(DateTimeOffset LastReport, bool Paused);
}
