namespace Jellyfin.Plugin.Herald.Notices;

using System;
using System.Collections.Generic;

/// <summary>
/// Who a notice is for.
/// </summary>
public class NoticeTarget
{
    /// <summary>
    /// Gets or sets a value indicating whether to include all users. When set, <see cref="UserIds"/> is ignored.
    /// </summary>
    public bool AllUsers { get; set; } = true;

    /// <summary>
    /// Gets or sets the targeted user ids. Ignored when <see cref="AllUsers"/> is set.
    /// </summary>
    public IReadOnlyList<Guid> UserIds { get; set; } = Array.Empty<Guid>();
}
