namespace Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// The editable part of a notice, used for both creating and updating one.
/// </summary>
public class NoticeDraft
{
    /// <summary>
    /// Gets or sets the title.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the body.
    /// </summary>
    public string? Body { get; set; }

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
    public NoticeTarget? Target { get; set; }
}
