// Stand-in for the File Transformation plug-in, another Jellyfin plug-in that can't be had here.
// It keeps the registered transformations and lets the host pass a served file through them.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Jellyfin.Plugin.FileTransformation;

/// <summary>
/// What other plug-ins call to register a transformation, and what the host calls to apply them.
/// </summary>
public static class PluginInterface
{
    private static readonly ConcurrentDictionary<string, JObject> _registrations = new();

    /// <summary>
    /// Keeps a transformation; registering the same id again replaces the earlier one.
    /// </summary>
    /// <param name="payload">id, fileNamePattern, callbackAssembly, callbackClass, callbackMethod.</param>
    public static void RegisterTransformation(JObject payload)
    {
        _registrations[(string)payload["id"]!] = payload;
    }

    /// <summary>
    /// Passes a file through every transformation whose pattern matches its name.
    /// </summary>
    /// <param name="fileName">The served file's name.</param>
    /// <param name="contents">The file's text.</param>
    /// <returns>The transformed text.</returns>
    public static string Apply(string fileName, string contents)
    {
        foreach (var payload in _registrations.Values.Where(p => Regex.IsMatch(fileName, (string)p["fileNamePattern"]!)))
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.FullName == (string)payload["callbackAssembly"]!);
            var method = assembly.GetType((string)payload["callbackClass"]!, throwOnError: true)!.GetMethod((string)payload["callbackMethod"]!)!;
            var argument = new JObject { ["contents"] = contents }.ToObject(method.GetParameters()[0].ParameterType);
            contents = (string)method.Invoke(null, [argument])!;
        }

        return contents;
    }
}
