using System;

namespace Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// One user's answer to one revision of a notice.
/// </summary>
public class NoticeAck
{
    /// <summary>
    /// Gets or sets the notice id.
    /// </summary>
    public Guid NoticeId { get; set; }

    /// <summary>
    /// Gets or sets the revision the answer refers to.
    /// </summary>
    public int Revision { get; set; }

    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Gets or sets the action taken.
    /// </summary>
    public AckAction Action { get; set; }

    /// <summary>
    /// Gets or sets when the user responded.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
