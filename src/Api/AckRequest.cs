namespace Jellyfin.Plugin.Herald.Api;

using System.ComponentModel.DataAnnotations;
using Jellyfin.Plugin.Herald.Notices;

/// <summary>
/// A user's response to a notice.
/// </summary>
public class AckRequest
{
    /// <summary>
    /// Gets or sets the revision of the notice being answered.
    /// </summary>
    [Required]
    public int? Revision { get; set; }

    /// <summary>
    /// Gets or sets the action taken.
    /// </summary>
    [Required]
    [EnumDataType(typeof(AckAction))]
    public AckAction? Action { get; set; }
}
