/*
 * Wires Herald into the host's dependency injection container: a shared database object, two
 * stores built on it, the notice and stats services, a watch-time tracker and two hosted services.
 * Everything here is a singleton, so every store and service works through the same HeraldDatabase
 * instance and therefore through its one write lock.
 */
using System;
using System.IO;
using Jellyfin.Plugin.Herald.Injection;
using Jellyfin.Plugin.Herald.Notices;
using Jellyfin.Plugin.Herald.Stats;
using Jellyfin.Plugin.Herald.Storage;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Jellyfin.Plugin.Herald;

/// <summary>
/// Registers Herald's services, repositories, and hosted services.
/// </summary>
public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <summary>
    /// Registers Herald's services, repositories, and hosted services.
    /// </summary>
    /// <param name="serviceCollection">The collection used to register services.</param>
    /// <param name="applicationHost">The Jellyfin application host.</param>
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // TryAdd leaves any TimeProvider that is already registered in place; only when none
        // exists is the system clock added.
        serviceCollection.TryAddSingleton(TimeProvider.System);
        // The database file goes under the server's data path in a herald subfolder; this factory
        // only builds the path, and the folder itself is created on first use by EnsureCreated.
        serviceCollection.AddSingleton(provider => new HeraldDatabase(
            Path.Combine(provider.GetRequiredService<IApplicationPaths>().DataPath, "herald", "herald.db"),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HeraldDatabase>>()));
        serviceCollection.AddSingleton<INoticeStore, SqliteNoticeStore>();
        serviceCollection.AddSingleton<IWatchStatsStore, SqliteWatchStatsStore>();
        serviceCollection.AddSingleton<NoticeService>();
        serviceCollection.AddSingleton<StatsService>();
        // The tracker receives the provider's local time zone once, at construction, and keeps
        // using that zone to decide which local day a watch belongs to.
        serviceCollection.AddSingleton(provider => new WatchTimeTracker(provider.GetRequiredService<TimeProvider>().LocalTimeZone));
        serviceCollection.AddHostedService<PlaybackTrackingService>();
        serviceCollection.AddHostedService<FileTransformationRegistrar>();
    }
}
