using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Herald.Stats;

/// <summary>
/// Daily scheduled task that drops watch-time aggregates past the retention window.
/// </summary>
public class StatsCleanupTask : IScheduledTask
{
    private readonly StatsService _stats;
    private readonly ILogger<StatsCleanupTask> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatsCleanupTask"/> class.
    /// </summary>
    /// <param name="stats">The stats service.</param>
    /// <param name="logger">The logger.</param>
    public StatsCleanupTask(StatsService stats, ILogger<StatsCleanupTask> logger)
    {
        _stats = stats;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Clean up Herald watch-time stats";

    /// <inheritdoc />
    public string Key => "HeraldStatsCleanup";

    /// <inheritdoc />
    public string Description => "Deletes daily watch-time aggregates older than 90 days.";

    /// <inheritdoc />
    public string Category => "Herald";

    /// <inheritdoc />
    public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // Removes rows dated before today minus RetentionDays. The Description text repeats the
        // 90, so change both together.
        var deleted = _stats.Cleanup();
        _logger.LogInformation("Removed {Count} watch-time rows older than {Days} days", deleted, StatsService.RetentionDays);

        // The work is one store call, so progress jumps straight to 100 percent.
        progress.Report(100);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() =>
    [
        new TaskTriggerInfo
        {
            // A time of day of 3.5 hours means a daily run at 03:30.
            Type = TaskTriggerInfoType.DailyTrigger,
            TimeOfDayTicks = TimeSpan.FromHours(3.5).Ticks
        }
    ];
}
