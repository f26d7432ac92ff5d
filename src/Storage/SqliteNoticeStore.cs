/*
 * Maps notices and their acknowledgements to the notices and notice_acks tables. It reads on plain
 * connections from HeraldDatabase and writes inside its transactions. Ids are stored as "N"
 * strings, times as UTC round-trip text, and the list of targeted users as a JSON array of id
 * strings in a single column. Acknowledgements are keyed by notice, revision and user, so each
 * user holds at most one stored action per revision of a notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jellyfin.Plugin.Herald.Notices;
using Microsoft.Data.Sqlite;

namespace Jellyfin.Plugin.Herald.Storage;

/// <summary>
/// SQLite-backed persistence for notices and their acknowledgements.
/// </summary>
public class SqliteNoticeStore : INoticeStore
{
    /// <summary>
    /// The order of these names fixes the ordinals ReadNotice reads by position; accept_delay sits
    /// last, at ordinal 10. Moving a name here shifts every index there.
    /// </summary>
    private const string NoticeColumns = "id, title, body, require_accept, enabled, target_all, target_users, revision, created_at, updated_at, accept_delay";
    /// <summary>
    /// This column order matches the ordinals 0 to 4 used in ReadAcks.
    /// </summary>
    private const string AckColumns = "notice_id, revision, user_id, action, timestamp";

    private readonly HeraldDatabase _database;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteNoticeStore"/> class.
    /// </summary>
    /// <param name="database">The Herald database.</param>
    public SqliteNoticeStore(HeraldDatabase database)
    {
        _database = database;
    }

    /// <inheritdoc />
    public IReadOnlyList<Notice> GetNotices()
    {
        return _database.Read(connection =>
        {
            // Sorting by creation time and then by id keeps the order stable when two notices
            // share a timestamp.
            using var command = Db.Command(connection, null, "SELECT " + NoticeColumns + " FROM notices ORDER BY created_at, id;");
            using var reader = command.ExecuteReader();
            var notices = new List<Notice>();
            while (reader.Read())
            {
                notices.Add(ReadNotice(reader));
            }

            return notices;
        });
    }

    /// <inheritdoc />
    public Notice? GetNotice(Guid id)
    {
        return _database.Read(connection =>
        {
            using var command = Db.Command(connection, null, "SELECT " + NoticeColumns + " FROM notices WHERE id = $id;");
            command.Parameters.AddWithValue("$id", Db.Id(id));
            using var reader = command.ExecuteReader();
            // The id is the primary key, so at most one row comes back; no row yields null.
            return reader.Read() ? ReadNotice(reader) : null;
        });
    }

    /// <inheritdoc />
    public void SaveNotice(Notice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        _database.Write((connection, transaction) =>
        {
            // An upsert: a new id inserts a row, while an existing id overwrites every column
            // except created_at. The stored creation time therefore survives a save whose
            // CreatedAt differs.
            using var command = Db.Command(connection, transaction, """
                INSERT INTO notices (id, title, body, require_accept, enabled, target_all, target_users, revision, created_at, updated_at, accept_delay)
                VALUES ($id, $title, $body, $requireAccept, $enabled, $targetAll, $targetUsers, $revision, $createdAt, $updatedAt, $acceptDelay)
                ON CONFLICT (id) DO UPDATE SET
                    title = excluded.title,
                    body = excluded.body,
                    require_accept = excluded.require_accept,
                    accept_delay = excluded.accept_delay,
                    enabled = excluded.enabled,
                    target_all = excluded.target_all,
                    target_users = excluded.target_users,
                    revision = excluded.revision,
                    updated_at = excluded.updated_at;
                """);
            command.Parameters.AddWithValue("$id", Db.Id(notice.Id));
            command.Parameters.AddWithValue("$title", notice.Title);
            command.Parameters.AddWithValue("$body", notice.Body);
            // Booleans are bound as SQLite integers 1 and 0; GetBoolean in ReadNotice turns them
            // back into bools.
            command.Parameters.AddWithValue("$requireAccept", notice.RequireAccept);
            command.Parameters.AddWithValue("$enabled", notice.Enabled);
            command.Parameters.AddWithValue("$targetAll", notice.Target.AllUsers);
            // Example: two targeted users are stored as a JSON array of two 32-hex-digit strings,
            // and an empty list is stored as an empty array.
            command.Parameters.AddWithValue("$targetUsers", JsonSerializer.Serialize(notice.Target.UserIds.Select(Db.Id)));
            command.Parameters.AddWithValue("$revision", notice.Revision);
            command.Parameters.AddWithValue("$createdAt", Db.Time(notice.CreatedAt));
            command.Parameters.AddWithValue("$updatedAt", Db.Time(notice.UpdatedAt));
            command.Parameters.AddWithValue("$acceptDelay", notice.AcceptDelaySeconds);
            return command.ExecuteNonQuery();
        });
    }

    /// <inheritdoc />
    public bool DeleteNotice(Guid id)
    {
        return _database.Write((connection, transaction) =>
        {
            // Acknowledgements for every revision are removed before the notice, in the same
            // transaction. If the notice row does not exist, its acknowledgements are still
            // deleted and the method returns false.
            using (var acks = Db.Command(connection, transaction, "DELETE FROM notice_acks WHERE notice_id = $id;"))
            {
                acks.Parameters.AddWithValue("$id", Db.Id(id));
                acks.ExecuteNonQuery();
            }

            using var notice = Db.Command(connection, transaction, "DELETE FROM notices WHERE id = $id;");
            notice.Parameters.AddWithValue("$id", Db.Id(id));
            // True only when a notice row was actually removed.
            return notice.ExecuteNonQuery() > 0;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<NoticeAck> GetAcksByUser(Guid userId)
    {
        return _database.Read(connection =>
        {
            using var command = Db.Command(connection, null, "SELECT " + AckColumns + " FROM notice_acks WHERE user_id = $userId;");
            command.Parameters.AddWithValue("$userId", Db.Id(userId));
            // Returns the user's acknowledgements for every notice and revision, in no defined
            // order.
            return ReadAcks(command);
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<NoticeAck> GetAcks(Guid noticeId, int revision)
    {
        return _database.Read(connection =>
        {
            // Sorting by timestamp as text matches time order because Db.Time writes every value
            // in the same fixed UTC layout.
            using var command = Db.Command(connection, null, "SELECT " + AckColumns + " FROM notice_acks WHERE notice_id = $noticeId AND revision = $revision ORDER BY timestamp;");
            command.Parameters.AddWithValue("$noticeId", Db.Id(noticeId));
            command.Parameters.AddWithValue("$revision", revision);
            return ReadAcks(command);
        });
    }

    /// <inheritdoc />
    public void AddAck(NoticeAck ack)
    {
        ArgumentNullException.ThrowIfNull(ack);
        _database.Write((connection, transaction) =>
        {
            // INSERT OR IGNORE means a repeat for the same notice, revision and user changes
            // nothing. The first stored action and timestamp stay in place, and no error is
            // raised.
            using var command = Db.Command(connection, transaction, """
                INSERT OR IGNORE INTO notice_acks (notice_id, revision, user_id, action, timestamp)
                VALUES ($noticeId, $revision, $userId, $action, $timestamp);
                """);
            command.Parameters.AddWithValue("$noticeId", Db.Id(ack.NoticeId));
            command.Parameters.AddWithValue("$revision", ack.Revision);
            command.Parameters.AddWithValue("$userId", Db.Id(ack.UserId));
            // The enum is stored as its integer value and cast back in ReadAcks, so changing the
            // numbers of AckAction members would change the meaning of rows already stored.
            command.Parameters.AddWithValue("$action", (int)ack.Action);
            command.Parameters.AddWithValue("$timestamp", Db.Time(ack.Timestamp));
            return command.ExecuteNonQuery();
        });
    }

    private static List<NoticeAck> ReadAcks(SqliteCommand command)
    {
        using var reader = command.ExecuteReader();
        var acks = new List<NoticeAck>();
        while (reader.Read())
        {
            acks.Add(new NoticeAck
            {
                NoticeId = Db.Id(reader.GetString(0)),
                Revision = reader.GetInt32(1),
                UserId = Db.Id(reader.GetString(2)),
                Action = (AckAction)reader.GetInt32(3),
                Timestamp = Db.Time(reader.GetString(4))
            });
        }

        return acks;
    }

    private static Notice ReadNotice(SqliteDataReader reader)
    {
        // A JSON null in the column deserializes to null, and the fallback turns that into an
        // empty list of users.
        var userIds = JsonSerializer.Deserialize<List<string>>(reader.GetString(6)) ?? [];
        return new Notice
        {
            Id = Db.Id(reader.GetString(0)),
            Title = reader.GetString(1),
            Body = reader.GetString(2),
            RequireAccept = reader.GetBoolean(3),
            AcceptDelaySeconds = reader.GetInt32(10),
            Enabled = reader.GetBoolean(4),
            Target = new NoticeTarget
            {
                AllUsers = reader.GetBoolean(5),
                UserIds = userIds.Select(Db.Id).ToList()
            },
            Revision = reader.GetInt32(7),
            CreatedAt = Db.Time(reader.GetString(8)),
            UpdatedAt = Db.Time(reader.GetString(9))
        };
    }
}
