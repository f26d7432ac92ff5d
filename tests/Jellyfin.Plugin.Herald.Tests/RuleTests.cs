/*
 * Tests the plug-in's rule classes directly, without HTTP: NoticeRules validation, NoticeService's
 * pending logic over a SQLite store, WatchTimeTracker's credit and midnight split, StatsService's
 * window and ordering, HeraldDatabase migrations and the index.html injection. Each database test
 * opens a new file under a fresh temporary path. Time comes from fixed DateTimeOffset values or
 * FakeTimeProvider, so results never depend on the machine clock.
 */
using Jellyfin.Plugin.Herald.Injection;
using Jellyfin.Plugin.Herald.Notices;
using Jellyfin.Plugin.Herald.Stats;
using Jellyfin.Plugin.Herald.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace Jellyfin.Plugin.Herald.Tests;

/// <summary>
/// The rules the jobs rest on: drafts, answers, pending, watch-time accounting, the stats window,
/// the database's schema versions and the index.html injection.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Random ids whose only role is to tell the targeted user apart from one who is not targeted.
    /// </summary>
    private static readonly Guid User = Guid.NewGuid();
    private static readonly Guid Other = Guid.NewGuid();

    /// <summary>
    /// Each call points at a new temporary directory, so no two tests share a database file.
    /// </summary>
    private static HeraldDatabase NewDatabase() =>
        new(Path.Combine(HeraldHost.TempPath(), "herald.db"), NullLogger<HeraldDatabase>.Instance);

    /// <summary>
    /// RequireAccept is always true here, and when no target is given the draft's Target is left
    /// null.
    /// </summary>
    private static NoticeDraft Draft(string title = "Title", string body = "Body", int delay = 0, NoticeTarget? target = null) =>
        new() { Title = title, Body = body, RequireAccept = true, AcceptDelaySeconds = delay, Target = target! };

    /// <summary>
    /// Each row pairs a draft with the error ValidateDraft must return, or null if the draft is
    /// valid. The first row sits exactly on every limit: a 200-character title padded with spaces
    /// that are trimmed before counting, a 20000-character body and a 600-second delay. Each error
    /// row goes one past a single limit.
    /// </summary>
    public static TheoryData<NoticeDraft, string?> Drafts => new()
    {
        { Draft(title: " " + new string('x', 200) + " ", body: new string('b', 20000), delay: 600), null },
        { Draft(title: "   "), "Title is required." },
        { Draft(title: new string('x', 201)), "Title is too long." },
        { Draft(body: new string('b', 20001)), "Body is too long." },
        { Draft(delay: -1), "The wait before accepting has to be between 0 and 600 seconds." },
        { Draft(delay: 601), "The wait before accepting has to be between 0 and 600 seconds." },
        { Draft(target: new NoticeTarget { AllUsers = false }), "Select at least one user or address all users." },
        { Draft(target: new NoticeTarget { AllUsers = false, UserIds = [User] }), null },
    };

    [Theory]
    [MemberData(nameof(Drafts))]
    public void ValidateDraft_HoldsTheLimitsAndTheTargetRule(NoticeDraft draft, string? expected)
    {
        Assert.Equal(expected, NoticeRules.ValidateDraft(draft));
    }

    [Theory]
    [InlineData("missing", AckAction.Accepted, AckResult.NotFound)]
    [InlineData("disabled", AckAction.Accepted, AckResult.NotFound)]
    [InlineData("untargeted", AckAction.Accepted, AckResult.NotFound)]
    [InlineData("stale", AckAction.Accepted, AckResult.RevisionMismatch)]
    [InlineData("acceptOnly", AckAction.Dismissed, AckResult.AcceptRequired)]
    [InlineData("acceptOnly", AckAction.Accepted, AckResult.Ok)]
    [InlineData("dismissable", AckAction.Dismissed, AckResult.Ok)]
    public void ValidateAck_DecidesEachOutcome(string state, AckAction action, AckResult expected)
    {
        // The state string breaks one thing at a time: disabled clears Enabled, dismissable clears
        // RequireAccept and untargeted targets Other instead of User. The notice is always at
        // revision 3.
        var notice = new Notice
        {
            Enabled = state != "disabled",
            RequireAccept = state != "dismissable",
            Revision = 3,
            Target = new NoticeTarget { AllUsers = false, UserIds = [state == "untargeted" ? Other : User] },
        };

        // missing passes null and stale answers revision 2 against 3. A stale revision gives
        // RevisionMismatch, and an accept-only notice refuses Dismissed with AcceptRequired.
        var result = NoticeRules.ValidateAck(state == "missing" ? null : notice, User, state == "stale" ? 2 : 3, action);

        Assert.Equal(expected, result);
    }

    [Fact]
    public void Pending_SurvivesEdits_HidesWhileDisabled_AndIsAskedAgainAfterReshow()
    {
        var service = new NoticeService(new SqliteNoticeStore(NewDatabase()), new FakeTimeProvider(), NullLogger<NoticeService>.Instance);
        // A NoticeTarget with default values reaches both User and Other, as Other's pending list
        // shows later.
        var notice = service.Create(Draft(target: new NoticeTarget()));
        Assert.Equal(AckResult.Ok, service.Acknowledge(User, notice.Id, 1, AckAction.Accepted));

        // Edits keep revision 1, so User's acceptance still covers the notice.
        service.Update(notice.Id, Draft(title: "Edited", target: new NoticeTarget()));
        Assert.Empty(service.GetPending(User));

        // Disabling hides the notice even from Other, who never answered.
        service.Update(notice.Id, new NoticeDraft { Title = "Off", Enabled = false, Body = "Body", Target = new NoticeTarget() });
        Assert.Empty(service.GetPending(Other));

        // Re-enabling shows the notice to Other again while User stays answered; only Reshow moves
        // it to revision 2 and asks User again.
        service.Update(notice.Id, Draft(title: "On", target: new NoticeTarget()));
        Assert.Empty(service.GetPending(User));
        Assert.Single(service.GetPending(Other));

        service.Reshow(notice.Id);
        Assert.Equal(2, Assert.Single(service.GetPending(User)).Revision);
    }

    /// <summary>
    /// A 45-second gap is credited in full and 90 is capped at 60. A paused gap earns nothing, as
    /// does a 301-second gap that counts as stale, and so does a negative gap from a clock that
    /// went backwards.
    /// </summary>
    [Theory]
    [InlineData(false, 45, 45)]
    [InlineData(false, 90, 60)]
    [InlineData(true, 45, 0)]
    [InlineData(false, 301, 0)]
    [InlineData(false, -5, 0)]
    public void Tracker_CreditsTheGapSinceTheLastReport_CappedAndNeverWhilePausedOrStale(bool paused, int gapSeconds, double credited)
    {
        var tracker = new WatchTimeTracker(TimeZoneInfo.Utc);
        var start = new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
        // Start and a first Progress at the same instant set the paused flag for the following
        // gap, which the second Progress then credits.
        tracker.Start("key", [User], start);
        tracker.Progress("key", [User], paused, start);

        var increments = tracker.Progress("key", [User], false, start.AddSeconds(gapSeconds));

        Assert.Equal(credited, increments.Sum(i => i.Seconds));
    }

    [Fact]
    public void Tracker_SplitsAtLocalMidnight_AndClosesOnlyPlaybacksQuietPastFiveMinutes()
    {
        // A fixed UTC+2 zone with no daylight rules puts local midnight at a known instant.
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+2", TimeSpan.FromHours(2), "UTC+2", "UTC+2");
        var tracker = new WatchTimeTracker(zone);
        var beforeMidnight = new DateTimeOffset(2026, 12, 14, 23, 59, 30, TimeSpan.FromHours(2));
        tracker.Start("a", [User], beforeMidnight);

        // Playback starts 30 seconds before local midnight and stops 50 seconds later, so 30
        // seconds go to the first day and 20 to the next.
        var increments = tracker.Stop("a", [User], beforeMidnight.AddSeconds(50));

        Assert.Equal([(new DateOnly(2026, 12, 14), 30.0), (new DateOnly(2026, 12, 15), 20.0)], increments.Select(i => (i.Date, i.Seconds)));

        // quiet last reported exactly StaleAfter before the check and stays open, while quieter is
        // one second older and is closed. Playback a was already removed by Stop, so one playback
        // is closed and one remains active.
        tracker.Start("quiet", [User], beforeMidnight);
        tracker.Start("quieter", [User], beforeMidnight.AddSeconds(-1));
        Assert.Equal(1, tracker.CloseStale(beforeMidnight + WatchTimeTracker.StaleAfter));
        Assert.Equal(1, tracker.ActiveCount);
    }

    [Fact]
    public void StatsSummary_ClampsTheWindow_AndPutsUsersWithoutANameLast()
    {
        // The clock is fixed at noon UTC, so stats.Today is a known date.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero));
        var store = new SqliteWatchStatsStore(NewDatabase());
        var stats = new StatsService(store, time);
        var (alice, bob, gone) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var now = time.GetUtcNow().UtcDateTime;
        // gone has no entry in the names map, bob has a row one day back, and alice has one row 89
        // days back and one 90 days back.
        store.Add(
        [
            new WatchIncrement(gone, stats.Today, 60, 1, now),
            new WatchIncrement(bob, stats.Today.AddDays(-1), 60, 1, now),
            new WatchIncrement(alice, stats.Today.AddDays(-89), 60, 1, now),
            new WatchIncrement(alice, stats.Today.AddDays(-90), 60, 1, now),
        ]);
        var names = new Dictionary<Guid, string> { [bob] = "bob", [alice] = "Alice" };

        // A window of 0 days covers today only, so named users show zero while gone's 60 seconds
        // from today still count. A window of 500 days is cut to 90, so alice gets 60 rather than
        // 120 because her row 90 days back falls outside. Named users sort by name, and the user
        // with no name comes last.
        var today = stats.GetSummary(0, names);
        var all = stats.GetSummary(500, names);

        Assert.Equal([("Alice", 0L), ("bob", 0L), (null, 60L)], today.Select(s => (s.UserName, s.WatchedSeconds)));
        Assert.Equal([("Alice", 60L), ("bob", 60L), (null, 60L)], all.Select(s => (s.UserName, s.WatchedSeconds)));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(4, false)]
    public void Database_MigratesAnOlderFile_AndRefusesANewerOne(int version, bool migrates)
    {
        // Builds an older notices table by hand, with no accept-delay column, and stamps the
        // chosen user_version before HeraldDatabase opens the file.
        var database = NewDatabase();
        Directory.CreateDirectory(Path.GetDirectoryName(database.DatabasePath)!);
        // Pooling=False makes Dispose really close the file, so no pooled connection still holds
        // it when HeraldDatabase opens it.
        using (var connection = new SqliteConnection("Data Source=" + database.DatabasePath + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"""
                CREATE TABLE notices (id TEXT NOT NULL PRIMARY KEY, title TEXT NOT NULL, body TEXT NOT NULL, require_accept INTEGER NOT NULL,
                    enabled INTEGER NOT NULL, target_all INTEGER NOT NULL, target_users TEXT NOT NULL, revision INTEGER NOT NULL,
                    created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                INSERT INTO notices VALUES ('{Guid.Empty:N}', 'Old', 'Body', 1, 1, 1, '[]', 2, '2026-01-01T00:00:00.0000000Z', '2026-01-01T00:00:00.0000000Z');
                PRAGMA user_version = {version};
                """;
            command.ExecuteNonQuery();
        }

        // Version 4 is newer than 3, the last version the migrations reach, so EnsureCreated must
        // throw instead of opening the file.
        if (!migrates)
        {
            Assert.Throws<InvalidOperationException>(database.EnsureCreated);
            return;
        }

        // Once the store has read the file, the old row keeps its title and revision 2, has an
        // accept delay of 0, and user_version reads 3.
        var notice = Assert.Single(new SqliteNoticeStore(database).GetNotices());
        Assert.Equal(("Old", 2, 0), (notice.Title, notice.Revision, notice.AcceptDelaySeconds));
        Assert.Equal(3L, database.Read(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version;";
            return command.ExecuteScalar();
        }));
    }

    [Fact]
    public void Inject_AddsTheTagOnceBeforeTheLastBodyClose()
    {
        // The body closing tag appears twice, the first time inside a template, and the script tag
        // must go before the last one.
        var html = "<html><body><template></body></template></body></html>";

        var once = IndexHtmlTransformer.Inject(html);

        Assert.Equal("<html><body><template></body></template>" + IndexHtmlTransformer.ScriptTag + "</body></html>", once);
        // Transform returns already-injected HTML unchanged, so the tag is never added twice.
        Assert.Equal(once, IndexHtmlTransformer.Transform(new IndexHtmlPayload { Contents = once }));
    }
}
