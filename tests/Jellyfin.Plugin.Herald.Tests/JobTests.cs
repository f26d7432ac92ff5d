/*
 * Drives the plug-in end to end over HTTP. Each test builds a fresh HeraldHost, takes clients for
 * named users with As, and checks status codes and bodies on the notice, acknowledgement, stats,
 * scheduled-task and script routes. The helpers build drafts, create notices expecting 201 and
 * post answers, so a test can chain create, answer and read in order. The host's Time only moves
 * through explicit Advance calls, so creation order and watch time follow those calls rather than
 * the machine clock. Each host is disposed at the end of its test, so tests share no state.
 */
using System.Net;
using Jellyfin.Plugin.Herald.Api;
using Jellyfin.Plugin.Herald.Injection;
using Jellyfin.Plugin.Herald.Notices;
using Jellyfin.Plugin.Herald.Stats;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using static Jellyfin.Plugin.Herald.Tests.HeraldHost;

namespace Jellyfin.Plugin.Herald.Tests;

/// <summary>
/// One test a job, over HTTP through the stand-in host as Jellyfin joins the plug-in.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Route each user polls for the notices still waiting on their answer; tests read it before
    /// and after answers and reshows.
    /// </summary>
    private const string Pending = "/Herald/Notices/Pending";

    /// <summary>
    /// A null users list targets everyone (AllUsers true, empty UserIds), while passing ids targets
    /// only those users. For example, Draft("Rules") reaches admin, alice and bob, and
    /// Draft("Bob's", [BobId]) reaches bob alone.
    /// </summary>
    private static NoticeDraft Draft(string title, Guid[]? users = null, bool requireAccept = false, bool enabled = true) => new()
    {
        Title = title,
        Body = "Body",
        RequireAccept = requireAccept,
        Enabled = enabled,
        Target = new NoticeTarget { AllUsers = users is null, UserIds = users ?? [] },
    };

    /// <summary>
    /// Fails the test unless the server answers 201 Created; the returned Notice carries the Id and
    /// Revision that later calls need.
    /// </summary>
    private static async Task<Notice> Create(HttpClient admin, NoticeDraft draft)
    {
        var response = await admin.Post("/Herald/Notices", draft);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Read<Notice>())!;
    }

    /// <summary>
    /// The N format writes the id as 32 hex digits without hyphens, as every notice route here
    /// does. The request object is sent as given, so callers can leave fields out to test
    /// rejection.
    /// </summary>
    private static Task<HttpResponseMessage> Ack(HttpClient client, Guid id, object request) =>
        client.Post($"/Herald/Notices/{id:N}/Ack", request);

    /// <summary>
    /// Takes the host clock's local date, which is the date that relative stats days are counted
    /// from in these tests.
    /// </summary>
    private static DateOnly Today(HeraldHost host) => DateOnly.FromDateTime(host.Time.GetLocalNow().DateTime);

    [Fact]
    public async Task PluginLoads_ServesItsPage_AndMigratesItsDatabase()
    {
        using var host = new HeraldHost();
        var admin = host.As("admin");

        var pages = await admin.GetStringAsync("/web/ConfigurationPages?enableInMainMenu=true");
        Assert.Contains("\"Name\":\"Herald\"", pages, StringComparison.Ordinal);
        Assert.Contains("data-role=\"page\"", await admin.GetStringAsync("/web/ConfigurationPage?name=Herald"), StringComparison.Ordinal);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Herald/Notices")).StatusCode);

        using var connection = new SqliteConnection("Data Source=" + Path.Combine(host.DataPath, "herald", "herald.db"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        Assert.Equal(3L, command.ExecuteScalar());
    }

    [Fact]
    public async Task AdminManagesNotices_BadDraftIs400_ViewerIs403()
    {
        using var host = new HeraldHost();
        var admin = host.As("admin");
        // The title is sent with surrounding spaces and comes back trimmed; the 201 Location
        // header points at the new notice, which starts at revision 1.
        var created = await admin.Post("/Herald/Notices", Draft("  Welcome  "));
        var notice = (await admin.Get<Notice>(created.Headers.Location!.ToString()))!;
        Assert.Equal(("Welcome", 1), (notice.Title, notice.Revision));

        var updated = await (await admin.Put($"/Herald/Notices/{notice.Id:N}", Draft("Changed", [AliceId]))).Read<Notice>();
        // An edit changes the title and target but leaves Revision at 1, so users who already
        // answered are not asked again; only Reshow raises it.
        Assert.Equal(("Changed", 1, false), (updated!.Title, updated.Revision, updated.Target.AllUsers));
        Assert.Equal(["Changed"], (await admin.Get<List<Notice>>("/Herald/Notices"))!.Select(n => n.Title));

        // 201 characters is one past the title limit, and the error text is returned in the 400
        // body.
        var bad = await admin.Post("/Herald/Notices", Draft(new string('x', 201)));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("Title is too long.", await bad.Content.ReadAsStringAsync(), StringComparison.Ordinal);
        // Anonymous objects test the defaults. A missing title is rejected, while a missing body
        // becomes an empty string and a missing target means all users.
        var untitled = await admin.Post("/Herald/Notices", new { Body = "Body" });
        Assert.Contains("Title is required.", await untitled.Content.ReadAsStringAsync(), StringComparison.Ordinal);
        var titleOnly = await (await admin.Post("/Herald/Notices", new { Title = "Short" })).Read<Notice>();
        Assert.Equal(("", true), (titleOnly!.Body, titleOnly.Target.AllUsers));

        // alice is not an administrator, so reading, creating and deleting notices each give 403
        // rather than 404.
        var viewer = host.As("alice");
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/Herald/Notices")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.Post("/Herald/Notices", Draft("Mine"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync($"/Herald/Notices/{notice.Id:N}")).StatusCode);

        // Delete answers 204, and a GET afterwards finds nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/Herald/Notices/{notice.Id:N}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Herald/Notices/{notice.Id:N}")).StatusCode);
    }

    [Fact]
    public async Task Reshow_AsksEveryoneAgain()
    {
        using var host = new HeraldHost();
        var (admin, alice) = (host.As("admin"), host.As("alice"));
        var notice = await Create(admin, Draft("Rules"));
        // Dismissing revision 1 removes the notice from alice's pending list.
        await Ack(alice, notice.Id, new AckRequest { Revision = 1, Action = AckAction.Dismissed });
        Assert.Empty((await alice.Get<List<PendingNotice>>(Pending))!);

        // Reshow takes no body and raises the revision to 2. Alice's answer was to revision 1, so
        // the notice is pending for her again at revision 2.
        var reshown = await (await admin.PostAsync($"/Herald/Notices/{notice.Id:N}/Reshow", null)).Read<Notice>();

        Assert.Equal(2, reshown!.Revision);
        Assert.Equal(2, Assert.Single((await alice.Get<List<PendingNotice>>(Pending))!).Revision);
    }

    [Fact]
    public async Task Pending_IsTargetedEnabledAndUnanswered_OldestFirst()
    {
        using var host = new HeraldHost();
        var admin = host.As("admin");
        await Create(admin, Draft("B older", [AliceId]));
        // Advancing one second gives this notice the older creation time, so it sorts first even
        // though its title would sort after "A newer".
        host.Time.Advance(TimeSpan.FromSeconds(1));
        await Create(admin, Draft("A newer"));
        await Create(admin, Draft("Bob's", [BobId]));
        await Create(admin, Draft("Disabled", enabled: false));
        var answered = await Create(admin, Draft("Answered"));
        var alice = host.As("alice");
        // Bob's is excluded as not targeted, Disabled as not enabled and Answered because alice
        // dismissed revision 1, which leaves two notices, oldest first.
        await Ack(alice, answered.Id, new AckRequest { Revision = 1, Action = AckAction.Dismissed });

        var pending = await alice.Get<List<PendingNotice>>(Pending);

        Assert.Equal(["B older", "A newer"], pending!.Select(n => n.Title));
    }

    [Fact]
    public async Task Ack_Answers204_409Stale_400Refused_404NotTheirs()
    {
        using var host = new HeraldHost();
        var (admin, alice) = (host.As("admin"), host.As("alice"));
        var plain = await Create(admin, Draft("Plain", [AliceId]));
        var acceptOnly = await Create(admin, Draft("Terms", requireAccept: true));
        var bobs = await Create(admin, Draft("Bob's", [BobId]));
        // After the reshow the Terms notice is at revision 2, so answers naming revision 1 are
        // stale.
        await admin.PostAsync($"/Herald/Notices/{acceptOnly.Id:N}/Reshow", null);

        Assert.Equal(HttpStatusCode.NoContent, (await Ack(alice, plain.Id, new AckRequest { Revision = 1, Action = AckAction.Dismissed })).StatusCode);
        // A stale revision gives 409 even with Accepted, which would otherwise be allowed. A
        // current revision dismissed on an accept-only notice gives 400, as does a body with no
        // Action. A notice not targeted at alice gives 404, as if it did not exist.
        Assert.Equal(HttpStatusCode.Conflict, (await Ack(alice, acceptOnly.Id, new AckRequest { Revision = 1, Action = AckAction.Accepted })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Ack(alice, acceptOnly.Id, new AckRequest { Revision = 2, Action = AckAction.Dismissed })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Ack(alice, acceptOnly.Id, new { Revision = 2 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Ack(alice, bobs.Id, new AckRequest { Revision = 1, Action = AckAction.Dismissed })).StatusCode);
    }

    [Fact]
    public async Task AckReport_ListsWhoAnsweredAndWhoIsPending()
    {
        using var host = new HeraldHost();
        var admin = host.As("admin");
        var notice = await Create(admin, Draft("Rules"));
        await Ack(host.As("alice"), notice.Id, new AckRequest { Revision = 1, Action = AckAction.Dismissed });

        var report = await admin.Get<AckReport>($"/Herald/Notices/{notice.Id:N}/Acks");

        // Only alice answered; everyone else the notice targets (all users here) is listed as
        // pending, in the order admin, bob.
        var response = Assert.Single(report!.Responses);
        Assert.Equal(("alice", AckAction.Dismissed), (response.UserName, response.Action));
        Assert.Equal(["admin", "bob"], report.Pending.Select(p => p.UserName));
    }

    [Fact]
    public async Task PlaybackReports_AreRecordedAsWatchTime()
    {
        using var host = new HeraldHost();
        var alice = host.As("alice");
        // The same session fields go with start, progress and stop, so all three reports land on
        // one tracked playback.
        var report = new { MediaSourceId = "movie", PlaySessionId = "play", IsPaused = false };

        Assert.Equal(HttpStatusCode.NoContent, (await alice.Post("/Sessions/Playing", report)).StatusCode);
        // 30 seconds up to the progress report plus 20 up to the stop gives 50 watched seconds,
        // and the start counts as one play.
        host.Time.Advance(TimeSpan.FromSeconds(30));
        await alice.Post("/Sessions/Playing/Progress", report);
        host.Time.Advance(TimeSpan.FromSeconds(20));
        await alice.Post("/Sessions/Playing/Stopped", report);

        var stats = await host.As("admin").Get<List<UserWatchSummary>>("/Herald/Stats?days=1");
        var watched = stats!.Single(s => s.UserId == AliceId);
        Assert.Equal((50L, 1), (watched.WatchedSeconds, watched.PlayCount));
    }

    [Fact]
    public async Task Stats_CoverTheLastNDays_ForAdminsOnly()
    {
        using var host = new HeraldHost();
        var today = Today(host);
        var activity = host.Time.GetUtcNow().UtcDateTime;
        // The store is seeded directly, without playback. With days=7 the window is today and the
        // six days before it, so the 3600-second row from six days back counts and the 60-second
        // row from seven days back does not.
        host.Services.GetRequiredService<IWatchStatsStore>().Add(
        [
            new WatchIncrement(BobId, today.AddDays(-6), 3600, 1, activity),
            new WatchIncrement(BobId, today.AddDays(-7), 60, 1, activity),
        ]);

        var stats = await host.As("admin").Get<List<UserWatchSummary>>("/Herald/Stats?days=7");

        // Every known user is listed even with no watch time, and bob comes third; his 3600
        // seconds show as 1.0 hour.
        Assert.Equal(["admin", "alice", "bob"], stats!.Select(s => s.UserName));
        Assert.Equal((3600L, 1.0, 1), (stats[2].WatchedSeconds, stats[2].WatchedHours, stats[2].PlayCount));
        // bob is not an administrator, so the stats route refuses him.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.As("bob").GetAsync("/Herald/Stats?days=7")).StatusCode);
    }

    [Fact]
    public async Task CleanupTask_DropsStatsOlderThan90Days()
    {
        using var host = new HeraldHost();
        var today = Today(host);
        var store = host.Services.GetRequiredService<IWatchStatsStore>();
        var activity = host.Time.GetUtcNow().UtcDateTime;
        // One row 91 days back and one exactly 90 days back sit on either side of the retention
        // edge.
        store.Add([new WatchIncrement(BobId, today.AddDays(-91), 60, 1, activity), new WatchIncrement(BobId, today.AddDays(-90), 60, 1, activity)]);

        // Starts the task through Jellyfin's scheduled-task route by its key. Afterwards only the
        // 90-day row remains, so rows exactly 90 days old are kept and older ones are dropped.
        var response = await host.As("admin").PostAsync("/ScheduledTasks/Running/HeraldStatsCleanup", null);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal([today.AddDays(-90)], store.GetSince(today.AddDays(-100)).Select(s => s.Date));
    }

    [Fact]
    public async Task ClientScript_IsServedToAnyone()
    {
        using var host = new HeraldHost();

        // CreateClient gives a client with no user, so the script needs no login; its body must
        // reference the pending route.
        var response = await host.CreateClient().GetAsync("/Herald/client.js");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/javascript", response.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Herald/Notices/Pending", await response.Content.ReadAsStringAsync(), StringComparison.Ordinal);
    }

    [Fact]
    public async Task IndexHtml_GetsTheClientScriptTag()
    {
        using var host = new HeraldHost();

        // Shows that the transformer's script tag sits directly before the closing body tag in the
        // page served without login.
        var html = await host.CreateClient().GetStringAsync("/web/index.html");

        Assert.Contains(IndexHtmlTransformer.ScriptTag + "</body>", html, StringComparison.Ordinal);
    }
}
