namespace Jellyfin.Plugin.Herald.Injection;

/// <summary>
/// The parameter File Transformation hands to a transformation callback. Must expose a settable string
/// <c>Contents</c> — that is the contract, not a convention.
/// </summary>
public class IndexHtmlPayload
{
    /// <summary>
    /// Gets or sets the file contents.
    /// </summary>
    public string Contents { get; set; } = null!;
}
