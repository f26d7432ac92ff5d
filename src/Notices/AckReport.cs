using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// Per-user ack state for one notice and its current revision.
/// </summary>
public class AckReport
{
    /// <summary>
    /// Gets or sets the notice id.
    /// </summary>
    public Guid NoticeId { get; set; }

    /// <summary>
    /// Gets or sets the revision the responses refer to.
    /// </summary>
    public int Revision { get; set; }

    /// <summary>
    /// Gets or sets the users who have responded.
    /// </summary>
    public IReadOnlyList<AckEntry> Responses { get; set; } = [];

    /// <summary>
    /// Gets or sets the users who have not responded yet.
    /// </summary>
    public IReadOnlyList<AckEntry> Pending { get; set; } = [];
}
