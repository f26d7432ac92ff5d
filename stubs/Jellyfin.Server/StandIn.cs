// Part of the Jellyfin server stand-in: builds an object for one of Jellyfin's interfaces whose
// calls go to a single handler, so each stand-in serves only the members the plug-in calls.
using System.Reflection;

namespace Jellyfin.Server;

/// <summary>
/// A proxy that hands every call to its handler by member name.
/// </summary>
public class StandIn : DispatchProxy
{
    private Func<string, object?[], object?> _handler = null!;

    /// <summary>
    /// Creates a stand-in for <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The interface.</typeparam>
    /// <param name="handler">Answers a call from its member name and arguments.</param>
    /// <returns>The stand-in.</returns>
    public static T For<T>(Func<string, object?[], object?> handler)
        where T : class
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy)._handler = handler;
        return proxy;
    }

    /// <summary>
    /// The answer for a member no stand-in serves.
    /// </summary>
    /// <param name="name">The member's name.</param>
    /// <returns>Never returns.</returns>
    public static object? Unsupported(string name) => throw new NotSupportedException(name + " is not part of the Jellyfin stand-in.");

    /// <inheritdoc />
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _handler(targetMethod!.Name, args ?? []);
}
