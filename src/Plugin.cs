using System;
using System.Collections.Generic;
using System.Globalization;
using Jellyfin.Plugin.Herald.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.Herald;

/// <summary>
/// Herald: one-time notices for users and watch-time stats for the server owner.
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin"/> class.
    /// </summary>
    /// <param name="applicationPaths">Instance of the <see cref="IApplicationPaths"/> interface.</param>
    /// <param name="xmlSerializer">Instance of the <see cref="IXmlSerializer"/> interface.</param>
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // Publishes this instance through the static Instance property, which stays null until the
        // host constructs the plugin.
        Instance = this;
    }

    /// <summary>
    /// Gets the name of the plugin.
    /// </summary>
    public override string Name => "Herald";

    /// <summary>
    /// Gets the plugin unique identifier.
    /// </summary>
    public override Guid Id => Guid.Parse("006114bd-2c46-407b-8b31-57199a10fb1c");

    /// <summary>
    /// Gets the plugin description.
    /// </summary>
    public override string Description => "One-time notices for your users and simple watch-time stats.";

    /// <summary>
    /// Gets the current plugin instance.
    /// </summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        return
        [
            new PluginPageInfo
            {
                Name = Name,
                DisplayName = Name,
                EnableInMainMenu = true,
                MenuIcon = "campaign",
                EmbeddedResourcePath = string.Format(CultureInfo.InvariantCulture, "{0}.Configuration.configPage.html", GetType().Namespace)
            }
        ];
    }
}
