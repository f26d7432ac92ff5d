/*
 * Subscribes to the session manager's start, progress and stop events and starts a one-minute
 * sweep timer. Each event is reduced to a playback key and a distinct user list, handed to the
 * tracker, and the increments it returns go straight to the store. The timer has the tracker drop
 * playbacks that stopped reporting. StopAsync undoes the subscriptions and the timer, and handler
 * or sweep failures are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// Feeds playback events into the <see cref="WatchTimeTracker"/> and persists the resulting
/// per-user deltas.
/// </summary>
public sealed class PlaybackTrackingService : IHostedService, IDisposable
{
    /// <summary>
    /// At this interval, a playback that has been silent for longer than StaleAfter is dropped
    /// within about a minute of going stale.
    /// </summary>
    private static readonly TimeSpan _sweepInterval = TimeSpan.FromMinutes(1);

    private readonly ISessionManager _sessionManager;
    private readonly WatchTimeTracker _tracker;
    private readonly IWatchStatsStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PlaybackTrackingService> _logger;

    private ITimer? _sweepTimer;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlaybackTrackingService"/> class.
    /// </summary>
    /// <param name="sessionManager">Jellyfin's session manager.</param>
    /// <param name="tracker">The watch-time accounting engine.</param>
    /// <param name="store">The stats persistence.</param>
    /// <param name="timeProvider">The server's clock.</param>
    /// <param name="logger">The logger.</param>
    public PlaybackTrackingService(
        ISessionManager sessionManager,
        WatchTimeTracker tracker,
        IWatchStatsStore store,
        TimeProvider timeProvider,
        ILogger<PlaybackTrackingService> logger)
    {
        _sessionManager = sessionManager;
        _tracker = tracker;
        _store = store;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _sessionManager.PlaybackStart += OnPlaybackStart;
        _sessionManager.PlaybackProgress += OnPlaybackProgress;
        _sessionManager.PlaybackStopped += OnPlaybackStopped;

        // The first tick comes one interval after start, then every interval after that; the
        // callback state is unused.
        _sweepTimer = _timeProvider.CreateTimer(_ => Sweep(), null, _sweepInterval, _sweepInterval);

        _logger.LogInformation("Herald watch-time tracking started");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _sessionManager.PlaybackStart -= OnPlaybackStart;
        _sessionManager.PlaybackProgress -= OnPlaybackProgress;
        _sessionManager.PlaybackStopped -= OnPlaybackStopped;

        _sweepTimer?.Dispose();
        _sweepTimer = null;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => _sweepTimer?.Dispose();

    /// <summary>
    /// Start, progress and stop must build the same key for time to be credited. For example,
    /// session "abc" and an item whose id is formatted with "N" (32 hex digits, no dashes) give
    /// "abc|" followed by those digits. Device id and media source id are the fallbacks, and empty
    /// strings stand in when both are null.
    /// </summary>
    private static string Key(PlaybackProgressEventArgs e) =>
        $"{e.Session?.Id ?? e.DeviceId ?? string.Empty}|{e.Item?.Id.ToString("N", System.Globalization.CultureInfo.InvariantCulture) ?? e.MediaSourceId ?? string.Empty}";

    private static List<Guid> UserIds(PlaybackProgressEventArgs e)
    {
        // Distinct keeps a user listed twice from being credited twice; a null user list gives an
        // empty list, which Handle ignores.
        return e.Users is null ? [] : e.Users.Select(u => u.Id).Distinct().ToList();
    }

    private void OnPlaybackStart(object? sender, PlaybackProgressEventArgs e) =>
        Handle(e, "start", (key, users, now) => _tracker.Start(key, users, now));

    private void OnPlaybackProgress(object? sender, PlaybackProgressEventArgs e)
    {
        // Automated progress reports are bookkeeping, not watching.
        if (e.IsAutomated)
        {
            // Returning here leaves the tracker's last-report time untouched, so the next real
            // report credits at most MaxDelta. If only automated reports arrive, the sweep
            // eventually closes the playback.
            return;
        }

        Handle(e, "progress", (key, users, now) => _tracker.Progress(key, users, e.IsPaused, now));
    }

    private void OnPlaybackStopped(object? sender, PlaybackStopEventArgs e) =>
        Handle(e, "stop", (key, users, now) => _tracker.Stop(key, users, now));

    private void Handle(
        PlaybackProgressEventArgs e,
        string kind,
        Func<string, IReadOnlyCollection<Guid>, DateTimeOffset, IReadOnlyList<WatchIncrement>> report)
    {
        try
        {
            var users = UserIds(e);
            if (users.Count == 0)
            {
                // Nothing reaches the tracker either, so a later progress report with this key
                // starts tracking without crediting time.
                return;
            }

            _store.Add(report(Key(e), users, _timeProvider.GetUtcNow()));
        }
        catch (Exception ex)
        {
            // Catching here keeps a failing tracker or store from throwing into the session
            // manager's event dispatch.
            _logger.LogError(ex, "Failed to record playback {Kind} for watch-time stats", kind);
        }
    }

    private void Sweep()
    {
        try
        {
            var closed = _tracker.CloseStale(_timeProvider.GetUtcNow());
            // Logging only when something closed avoids a debug line every minute.
            if (closed > 0)
            {
                _logger.LogDebug(
                    "Closed {Count} playback(s) without progress reports for over {Minutes} minutes",
                    closed,
                    WatchTimeTracker.StaleAfter.TotalMinutes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to close stale playbacks");
        }
    }
}
