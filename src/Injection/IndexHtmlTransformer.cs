namespace Jellyfin.Plugin.Herald.Injection;

using System;
using System.Globalization;

/// <summary>
/// Appends the Herald client script to the web client's index.html.
/// </summary>
public static class IndexHtmlTransformer
{
    /// <summary>
    /// Marker written into the injected tag, so injection is idempotent.
    /// </summary>
    public const string Marker = "data-herald-client";

    /// <summary>
    /// Gets the tag that must end up in index.html.
    /// </summary>
    public static string ScriptTag
    {
        get
        {
            // The version is a cache-buster: after an upgrade the script URL changes, so client.js is
            // re-downloaded.
            var version = typeof(IndexHtmlTransformer).Assembly.GetName().Version?.ToString() ?? "0";
            return string.Format(CultureInfo.InvariantCulture, "<script {0} defer src=\"../Herald/client.js?v={1}\"></script>", Marker, version);
        }
    }

    /// <summary>
    /// File Transformation entry point. Must take a payload and return the transformed contents.
    /// </summary>
    /// <param name="payload">The file.</param>
    /// <returns>The transformed file.</returns>
    public static string Transform(IndexHtmlPayload payload)
    {
        // A null payload or null contents becomes an empty string, which has no html tag and so
        // comes back empty.
        return Inject(payload?.Contents ?? string.Empty);
    }

    /// <summary>
    /// Inserts the Herald script, just before the closing body tag.
    /// </summary>
    /// <param name="html">The page.</param>
    /// <returns>The page with the Herald script.</returns>
    public static string Inject(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        // Already injected: leave the page as it is.
        if (html.Contains(Marker, StringComparison.Ordinal))
        {
            // Checked first, so running the transformation again on an already injected page never
            // adds a second tag.
            return html;
        }

        // Not an HTML document: leave it untouched.
        if (!html.Contains("<html", StringComparison.OrdinalIgnoreCase))
        {
            return html;
        }

        // The last closing body tag is used, so the tag goes before the final one; without any,
        // the page is returned unchanged.
        var insertAt = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return insertAt >= 0 ? html.Insert(insertAt, ScriptTag) : html;
    }
}
