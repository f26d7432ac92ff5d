using System;

namespace Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// One user's state within an ack report.
/// </summary>
public class AckEntry
{
    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Gets or sets the user name, or <c>null</c> if the user has been deleted.
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Gets or sets the user's action, or <c>null</c> if they have not responded.
    /// </summary>
    public AckAction? Action { get; set; }

    /// <summary>
    /// Gets or sets when the user responded, or <c>null</c> if they have not.
    /// </summary>
    public DateTime? Timestamp { get; set; }
}
