namespace Jellyfin.Plugin.Herald.Notices;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

/// <summary>
/// The single point of authority for notices, so validation and side effects happen in exactly one place.
/// </summary>
public class NoticeService
{
    private readonly INoticeStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<NoticeService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="NoticeService"/> class.
    /// </summary>
    /// <param name="store">The store.</param>
    /// <param name="timeProvider">The clock.</param>
    /// <param name="logger">The logger.</param>
    public NoticeService(INoticeStore store, TimeProvider timeProvider, ILogger<NoticeService> logger)
    {
        _store = store;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Lists all notices.
    /// </summary>
    /// <returns>The notices.</returns>
    public IReadOnlyList<Notice> GetAll() => _store.GetNotices();

    /// <summary>
    /// Looks up a notice.
    /// </summary>
    /// <param name="id">The notice id.</param>
    /// <returns>The notice, or null.</returns>
    public Notice? Get(Guid id) => _store.GetNotice(id);

    /// <summary>
    /// The notices waiting for a user.
    /// </summary>
    /// <param name="userId">The user.</param>
    /// <returns>The pending notices — possibly none.</returns>
    public IReadOnlyList<Notice> GetPending(Guid userId) => NoticeRules.SelectPending(_store.GetNotices(), userId, _store.GetAcksByUser(userId));

    /// <summary>
    /// Records a user responding to a notice.
    /// </summary>
    /// <param name="userId">The user.</param>
    /// <param name="noticeId">The notice.</param>
    /// <param name="revision">The revision the client saw.</param>
    /// <param name="action">The action.</param>
    /// <returns>The outcome.</returns>
    public AckResult Acknowledge(Guid userId, Guid noticeId, int revision, AckAction action)
    {
        var notice = _store.GetNotice(noticeId);
        // A missing, disabled or untargeted notice all give NotFound, so the caller cannot tell
        // them apart.
        var result = NoticeRules.ValidateAck(notice, userId, revision, action);
        if (result != AckResult.Ok)
        {
            return result;
        }

        // The revision stored is the client's, which ValidateAck has just required to equal the
        // notice's current revision.
        _store.AddAck(new NoticeAck { NoticeId = noticeId, Revision = revision, UserId = userId, Action = action, Timestamp = UtcNow() });
        _logger.LogDebug("User {UserId} responded {Action} to notice {NoticeId} (revision {Revision})", userId, action, noticeId, revision);
        return AckResult.Ok;
    }

    /// <summary>
    /// Creates a notice.
    /// </summary>
    /// <param name="draft">The draft.</param>
    /// <returns>The created notice.</returns>
    public Notice Create(NoticeDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var now = UtcNow();
        // Every notice starts at revision 1, and clients must echo the revision they were shown
        // when answering.
        var notice = new Notice { Id = Guid.NewGuid(), Revision = 1, CreatedAt = now, UpdatedAt = now };
        Apply(notice, draft);
        _store.SaveNotice(notice);
        _logger.LogInformation("Created notice \"{Title}\" ({NoticeId})", notice.Title, notice.Id);
        return notice;
    }

    /// <summary>
    /// Updates a notice. The revision is left as it is.
    /// </summary>
    /// <param name="id">The notice id.</param>
    /// <param name="draft">The draft.</param>
    /// <returns>The updated notice, or null when it does not exist.</returns>
    public Notice? Update(Guid id, NoticeDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var notice = _store.GetNotice(id);
        if (notice == null)
        {
            return null;
        }

        // Editing keeps the revision, so users who already answered are not asked again; only
        // Reshow asks again.
        Apply(notice, draft);
        notice.UpdatedAt = UtcNow();
        _store.SaveNotice(notice);
        _logger.LogInformation("Updated notice \"{Title}\" ({NoticeId})", notice.Title, notice.Id);
        return notice;
    }

    /// <summary>
    /// Makes a notice pop up again by advancing its revision — the previous answers are kept, a fresh pop-up
    /// asks again.
    /// </summary>
    /// <param name="id">The notice id.</param>
    /// <returns>The notice, or null when it does not exist.</returns>
    public Notice? Reshow(Guid id)
    {
        var notice = _store.GetNotice(id);
        if (notice == null)
        {
            return null;
        }

        // Answers to earlier revisions stay stored, but pending checks and the report look only at
        // the current revision, so everyone targeted is asked again.
        notice.Revision++;
        notice.UpdatedAt = UtcNow();
        _store.SaveNotice(notice);
        _logger.LogInformation("Notice \"{Title}\" ({NoticeId}) is shown again, now at revision {Revision}", notice.Title, notice.Id, notice.Revision);
        return notice;
    }

    /// <summary>
    /// Deletes a notice.
    /// </summary>
    /// <param name="id">The notice id.</param>
    /// <returns>True when something was deleted.</returns>
    public bool Delete(Guid id)
    {
        var deleted = _store.DeleteNotice(id);
        if (deleted)
        {
            _logger.LogInformation("Deleted notice {NoticeId}", id);
        }

        return deleted;
    }

    /// <summary>
    /// Builds the response report for an admin.
    /// </summary>
    /// <param name="id">The notice id.</param>
    /// <param name="userNames">All users, with their names.</param>
    /// <returns>The report, or null when the notice does not exist.</returns>
    public AckReport? GetAckReport(Guid id, IReadOnlyDictionary<Guid, string> userNames)
    {
        ArgumentNullException.ThrowIfNull(userNames);
        var notice = _store.GetNotice(id);
        if (notice == null)
        {
            return null;
        }

        // Only answers to the current revision are reported; right after a reshow every targeted
        // user is pending.
        var acks = _store.GetAcks(id, notice.Revision);
        var responded = acks.Select(a => a.UserId).ToHashSet();

        // A responder missing from userNames is still listed, with a null name. Only users present
        // in userNames can be pending, sorted by name ignoring case.
        return new AckReport
        {
            NoticeId = notice.Id,
            Revision = notice.Revision,
            Responses = acks
                .Select(a => new AckEntry { UserId = a.UserId, UserName = userNames.GetValueOrDefault(a.UserId), Action = a.Action, Timestamp = a.Timestamp })
                .ToList(),
            Pending = userNames
                .Where(u => NoticeRules.IsTargeted(notice, u.Key) && !responded.Contains(u.Key))
                .OrderBy(u => u.Value, StringComparer.OrdinalIgnoreCase)
                .Select(u => new AckEntry { UserId = u.Key, UserName = u.Value })
                .ToList(),
        };
    }

    private static void Apply(Notice notice, NoticeDraft draft)
    {
        notice.Title = (draft.Title ?? string.Empty).Trim();
        // CRLF becomes LF before trimming, so the stored body uses one line-ending style.
        notice.Body = (draft.Body ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        notice.RequireAccept = draft.RequireAccept;
        // The wait only matters when accepting is required, so otherwise it is stored as 0.
        notice.AcceptDelaySeconds = draft.RequireAccept ? draft.AcceptDelaySeconds : 0;
        notice.Enabled = draft.Enabled;

        // A missing target means all users. Duplicate ids are dropped, and an all-users target
        // keeps an empty list.
        var allUsers = draft.Target?.AllUsers ?? true;
        notice.Target = new NoticeTarget { AllUsers = allUsers, UserIds = allUsers ? [] : (draft.Target?.UserIds ?? []).Distinct().ToList() };
    }

    /// <summary>
    /// Every timestamp comes from the injected TimeProvider and is stored with Kind Utc.
    /// </summary>
    private DateTime UtcNow() => _timeProvider.GetUtcNow().UtcDateTime;
}
