/*
 * Rolls watch increments up into one row per user per local day in watch_daily, and reads or
 * prunes those rows by date. Add sends a whole batch through one write transaction. GetSince and
 * DeleteBefore compare dates as yyyy-MM-dd text, which sorts in the same order as the days
 * themselves.
 */
using System;
using System.Collections.Generic;
using Jellyfin.Plugin.Herald.Stats;
using Microsoft.Data.Sqlite;

namespace Jellyfin.Plugin.Herald.Storage;

/// <summary>
/// SQLite-backed rollup of watch time per user per local day.
/// </summary>
public class SqliteWatchStatsStore : IWatchStatsStore
{
    private readonly HeraldDatabase _database;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteWatchStatsStore"/> class.
    /// </summary>
    /// <param name="database">The Herald database.</param>
    public SqliteWatchStatsStore(HeraldDatabase database)
    {
        _database = database;
    }

    /// <inheritdoc />
    public void Add(IReadOnlyCollection<WatchIncrement> increments)
    {
        ArgumentNullException.ThrowIfNull(increments);
        // An empty batch returns before Write, so it takes no lock, opens no connection and starts
        // no transaction.
        if (increments.Count == 0)
        {
            return;
        }

        _database.Write((connection, transaction) =>
        {
            // An existing row for the same user and day is incremented, not replaced. For example,
            // a row holding 120 s and 1 play, plus an increment of 30 s and 0 plays, becomes 150 s
            // and 1 play. last_activity keeps the later of the two times, compared as text, which
            // works because of the fixed UTC layout Db.Time writes.
            using var command = Db.Command(connection, transaction, """
                INSERT INTO watch_daily (user_id, date, watched_seconds, play_count, last_activity)
                VALUES ($userId, $date, $seconds, $plays, $activity)
                ON CONFLICT (user_id, date) DO UPDATE SET
                    watched_seconds = watched_seconds + excluded.watched_seconds,
                    play_count = play_count + excluded.play_count,
                    last_activity = max(last_activity, excluded.last_activity);
                """);
            // The parameters are created once, and only their values change per increment, so a
            // single command serves the whole batch.
            var user = command.Parameters.Add("$userId", SqliteType.Text);
            var date = command.Parameters.Add("$date", SqliteType.Text);
            var seconds = command.Parameters.Add("$seconds", SqliteType.Real);
            var plays = command.Parameters.Add("$plays", SqliteType.Integer);
            var activity = command.Parameters.Add("$activity", SqliteType.Text);

            // Two increments for the same user and day in one batch both add up, because each runs
            // as its own upsert.
            foreach (var increment in increments)
            {
                user.Value = Db.Id(increment.UserId);
                date.Value = Db.Date(increment.Date);
                seconds.Value = increment.Seconds;
                plays.Value = increment.Plays;
                activity.Value = Db.Time(increment.Activity);
                // If any row throws, the exception leaves Write before the commit, and the whole
                // batch rolls back.
                command.ExecuteNonQuery();
            }

            return increments.Count;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<DailyWatchStat> GetSince(DateOnly from)
    {
        return _database.Read(connection =>
        {
            // The from date is inclusive; rows come back ordered by day and then by user id.
            using var command = Db.Command(connection, null, "SELECT user_id, date, watched_seconds, play_count, last_activity FROM watch_daily WHERE date >= $from ORDER BY date, user_id;");
            command.Parameters.AddWithValue("$from", Db.Date(from));
            using var reader = command.ExecuteReader();
            var stats = new List<DailyWatchStat>();
            while (reader.Read())
            {
                stats.Add(new DailyWatchStat
                {
                    UserId = Db.Id(reader.GetString(0)),
                    Date = Db.Date(reader.GetString(1)),
                    WatchedSeconds = reader.GetDouble(2),
                    PlayCount = reader.GetInt32(3),
                    LastActivity = Db.Time(reader.GetString(4))
                });
            }

            return stats;
        });
    }

    /// <inheritdoc />
    public int DeleteBefore(DateOnly cutoff)
    {
        return _database.Write((connection, transaction) =>
        {
            // The cutoff is exclusive, so rows dated on the cutoff day itself are kept; the return
            // value is the number of rows deleted.
            using var command = Db.Command(connection, transaction, "DELETE FROM watch_daily WHERE date < $cutoff;");
            command.Parameters.AddWithValue("$cutoff", Db.Date(cutoff));
            return command.ExecuteNonQuery();
        });
    }
}
