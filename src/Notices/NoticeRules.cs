namespace Jellyfin.Plugin.Herald.Notices;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pure rules for notices and acknowledgements. No I/O, logging or state — everything takes its inputs as
/// parameters, which keeps these testable without a server.
/// </summary>
public static class NoticeRules
{
    /// <summary>Longest accepted title, in characters.</summary>
    public const int MaxTitleLength = 200;

    /// <summary>Longest accepted body, in characters.</summary>
    public const int MaxBodyLength = 20000;

    /// <summary>Longest accepted wait before a notice can be accepted, in seconds.</summary>
    public const int MaxAcceptDelaySeconds = 600;

    /// <summary>
    /// Whether a notice applies to a user.
    /// </summary>
    /// <param name="notice">The notice.</param>
    /// <param name="userId">The user.</param>
    /// <returns>True when the notice targets the user.</returns>
    public static bool IsTargeted(Notice notice, Guid userId)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // When AllUsers is set the id list is never consulted, so ids left on an all-users notice
        // have no effect.
        return notice.Target.AllUsers || notice.Target.UserIds.Contains(userId);
    }

    /// <summary>
    /// Whether a notice still needs an answer from a user. A response is recorded for exactly one revision, so
    /// a notice whose revision was advanced asks again.
    /// </summary>
    /// <param name="notice">The notice.</param>
    /// <param name="userId">The user.</param>
    /// <param name="userAcks">The user's responses.</param>
    /// <returns>True when the notice should pop up for the user.</returns>
    public static bool IsPending(Notice notice, Guid userId, IEnumerable<NoticeAck> userAcks)
    {
        ArgumentNullException.ThrowIfNull(notice);
        ArgumentNullException.ThrowIfNull(userAcks);

        // A disabled notice never pops up, but its stored answers are kept, so enabling it again
        // without a reshow does not ask users who already answered.
        if (!notice.Enabled || !IsTargeted(notice, userId))
        {
            return false;
        }

        // Only an answer to the current revision counts, and any action does, dismissal included.
        // An answer to revision 2 does not cover revision 3.
        return !userAcks.Any(a => a.UserId == userId && a.NoticeId == notice.Id && a.Revision == notice.Revision);
    }

    /// <summary>
    /// The pending notices for a user, oldest first.
    /// </summary>
    /// <param name="notices">All notices.</param>
    /// <param name="userId">The user.</param>
    /// <param name="userAcks">The user's responses.</param>
    /// <returns>The pending notices — possibly none.</returns>
    public static IReadOnlyList<Notice> SelectPending(IEnumerable<Notice> notices, Guid userId, IReadOnlyCollection<NoticeAck> userAcks)
    {
        ArgumentNullException.ThrowIfNull(notices);
        // The id tie-break keeps the order the same between calls when two notices share a
        // CreatedAt.
        return notices.Where(n => IsPending(n, userId, userAcks)).OrderBy(n => n.CreatedAt).ThenBy(n => n.Id).ToList();
    }

    /// <summary>
    /// Decides whether a posted response may be stored.
    /// </summary>
    /// <param name="notice">The notice, or null when it does not exist.</param>
    /// <param name="userId">The user posting.</param>
    /// <param name="revision">The revision the client saw.</param>
    /// <param name="action">The action.</param>
    /// <returns>The outcome.</returns>
    public static AckResult ValidateAck(Notice? notice, Guid userId, int revision, AckAction action)
    {
        if (notice == null || !notice.Enabled || !IsTargeted(notice, userId))
        {
            return AckResult.NotFound;
        }

        // A client that was showing an older revision, e.g. 2 after a reshow to 3, is refused
        // rather than having its answer filed under the new revision.
        if (revision != notice.Revision)
        {
            return AckResult.RevisionMismatch;
        }

        // A notice that demands accepting cannot be answered with anything else.
        if (notice.RequireAccept && action != AckAction.Accepted)
        {
            return AckResult.AcceptRequired;
        }

        return AckResult.Ok;
    }

    /// <summary>
    /// Checks a draft over.
    /// </summary>
    /// <param name="draft">The draft.</param>
    /// <returns>A description of the first problem found, or null when the draft is usable.</returns>
    public static string? ValidateDraft(NoticeDraft draft)
    {
        if (draft == null)
        {
            return "A notice is required.";
        }

        if (string.IsNullOrWhiteSpace(draft.Title))
        {
            return "Title is required.";
        }

        // Measured after trimming, the same way Apply stores the title. A 205-character title with
        // 10 padding spaces passes.
        if (draft.Title.Trim().Length > MaxTitleLength)
        {
            return "Title is too long.";
        }

        // A null body is allowed. The length is taken before line endings are normalised, so each
        // CRLF counts as two characters.
        if ((draft.Body?.Length ?? 0) > MaxBodyLength)
        {
            return "Body is too long.";
        }

        if (draft.AcceptDelaySeconds < 0 || draft.AcceptDelaySeconds > MaxAcceptDelaySeconds)
        {
            return $"The wait before accepting has to be between 0 and {MaxAcceptDelaySeconds} seconds.";
        }

        var target = draft.Target;
        // A null target passes, and Apply then stores it as all users.
        if (target != null && !target.AllUsers && (target.UserIds == null || target.UserIds.Count == 0))
        {
            return "Select at least one user or address all users.";
        }

        return null;
    }
}
