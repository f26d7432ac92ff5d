using System;

namespace Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// An admin message shown to users, optionally requiring an acknowledgement.
/// </summary>
public class Notice
{
    /// <summary>
    /// Gets or sets the notice id.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the body.
    /// </summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the notice is shown to targeted users.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the target users must accept the notice.
    /// </summary>
    public bool RequireAccept { get; set; }

    /// <summary>
    /// Gets or sets how many seconds a user must wait before the answer buttons become
    /// clickable.
    /// </summary>
    public int AcceptDelaySeconds { get; set; }

    /// <summary>
    /// Gets or sets who the notice is shown to.
    /// </summary>
    public NoticeTarget Target { get; set; } = new();

    /// <summary>
    /// Gets or sets the revision, starting at 1.
    /// </summary>
    public int Revision { get; set; } = 1;

    /// <summary>
    /// Gets or sets when the notice was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets when the notice was last updated.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
