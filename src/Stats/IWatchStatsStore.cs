namespace Jellyfin.Plugin.Herald.Stats
{
    /// <summary>
    /// Persistence for aggregated watch time.
    /// </summary>
    public interface IWatchStatsStore
    {
        /// <summary>Add a batch of watch increments.</summary>
        void Add(IReadOnlyCollection<WatchIncrement> increments);

        /// <summary>Every stored row from the given day on, across all users.</summary>
        IReadOnlyList<DailyWatchStat> GetSince(DateOnly from);

        /// <summary>Delete every stored row for a day before the cutoff. Returns how many rows were removed.</summary>
        int DeleteBefore(DateOnly cutoff);
    }
}
