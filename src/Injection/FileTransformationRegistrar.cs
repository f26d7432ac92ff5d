namespace Jellyfin.Plugin.Herald.Injection;

using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Registers a file transformation that appends the Herald script to the web client's index.html.
/// </summary>
public class FileTransformationRegistrar : IHostedService
{
    /// <summary>
    /// The File Transformation plugin's public interface type. Kept as a string because Herald deliberately
    /// takes no hard dependency on that plugin.
    /// </summary>
    private const string InterfaceTypeName = "Jellyfin.Plugin.FileTransformation.PluginInterface";

    /// <summary>
    /// A constant id, so every start registers the same transformation rather than a new one.
    /// </summary>
    private static readonly Guid _transformationId = Guid.Parse("bf6fabc9-721c-46d9-9e13-3cc415a9ae1b");
    private const string IndexHtmlPattern = "index.html";

    private readonly ILogger<FileTransformationRegistrar> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileTransformationRegistrar"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public FileTransformationRegistrar(ILogger<FileTransformationRegistrar> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            Register();
        }
        catch (Exception ex)
        {
            // Injection is a convenience, not a prerequisite: a failure here must never keep the plugin from
            // starting.
            _logger.LogError(ex, "Registering with the File Transformation plugin failed. Notices will not pop up until the client script is added manually (see the Herald README)");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping undoes nothing; the registration is not withdrawn.
        return Task.CompletedTask;
    }

    private void Register()
    {
        // Looked for by assembly name rather than referenced, so the plugin loads with or without File
        // Transformation installed.
        Assembly? assembly = AssemblyLoadContext.All
            .SelectMany(context => context.Assemblies)
            .FirstOrDefault(a => a.FullName?.Contains(".FileTransformation", StringComparison.Ordinal) ?? false);

        // The match is a substring of the assembly name, searched across every load context, and
        // the first hit is used.
        if (assembly == null)
        {
            _logger.LogWarning("The File Transformation plugin is not installed, so the Herald client script is not injected into the web client and notices will not pop up. Install File Transformation, or add the script manually (see the Herald README)");
            return;
        }

        // Each lookup propagates null, so a missing type, method or payload type ends in the
        // warning below instead of an exception. Parse must take a single string.
        var interfaceType = assembly.GetType(InterfaceTypeName);
        var registerMethod = interfaceType?.GetMethod("RegisterTransformation", BindingFlags.Public | BindingFlags.Static);
        var payloadType = registerMethod?.GetParameters().FirstOrDefault()?.ParameterType;
        var parseMethod = payloadType?.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) });
        if (registerMethod == null || parseMethod == null)
        {
            _logger.LogWarning("The installed File Transformation plugin ({Assembly}) does not expose the expected registration API. The Herald client script is not injected", assembly.FullName);
            return;
        }

        // Anonymous-type property names are serialized exactly as written, so this casing is what
        // the File Transformation payload's Parse receives. The callback is named by strings so it
        // can be found without a compile-time reference.
        var payload = JsonSerializer.Serialize(new
        {
            id = _transformationId,
            fileNamePattern = IndexHtmlPattern,
            callbackAssembly = typeof(IndexHtmlTransformer).Assembly.FullName,
            callbackClass = typeof(IndexHtmlTransformer).FullName,
            callbackMethod = nameof(IndexHtmlTransformer.Transform)
        });

        // Parse turns the JSON into the other plugin's own payload type. An exception thrown
        // inside either call arrives wrapped in a TargetInvocationException and is logged by
        // StartAsync.
        registerMethod.Invoke(null, new[] { parseMethod.Invoke(null, new object[] { payload })! });
        _logger.LogInformation("Registered the Herald client script with File Transformation {Version}", assembly.GetName().Version);
    }
}
