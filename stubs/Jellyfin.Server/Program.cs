// Stand-in for the Jellyfin server, which can't be had here. It loads the Herald plug-in the way
// Jellyfin does (Plugin, PluginServiceRegistrator, controllers, hosted services, scheduled tasks)
// and serves only what the plug-in and its web pages use: a users file with fixed tokens, the
// playback reports, the plug-in pages and a plain web client at /web/index.html.
using System.Security.Claims;
using System.Text.Json;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Extensions.Json;
using Jellyfin.Plugin.FileTransformation;
using Jellyfin.Plugin.Herald;
using Jellyfin.Server;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);

// --data <folder> holds the server's data; the plug-in keeps its database under it.
var dataPath = Path.GetFullPath(builder.Configuration["data"] ?? "data");
var paths = StandIn.For<IApplicationPaths>((name, _) => name switch
{
    "get_DataPath" => dataPath,
    "get_PluginsPath" => Path.Combine(dataPath, "plugins"),
    _ => StandIn.Unsupported(name),
});

var users = JsonSerializer.Deserialize<List<StubUser>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonDefaults.PascalCaseOptions)!;
var entities = users.Select(u => new User(u.Name, "Default", "Default") { Id = u.Id }).ToList();
var userManager = StandIn.For<IUserManager>((name, a) => name switch
{
    "GetUsers" => entities,
    "GetUserById" => entities.FirstOrDefault(u => u.Id == (Guid)a[0]!),
    _ => StandIn.Unsupported(name),
});

// The session manager only keeps the playback event handlers; the /Sessions/Playing endpoints raise them.
var handlers = new Dictionary<string, Delegate?>();
var sessionManager = StandIn.For<ISessionManager>((name, a) =>
{
    lock (handlers)
    {
        return name.Split('_', 2) switch
        {
            ["add", var e] => handlers[e] = Delegate.Combine(handlers.GetValueOrDefault(e), (Delegate)a[0]!),
            ["remove", var e] => handlers[e] = Delegate.Remove(handlers.GetValueOrDefault(e), (Delegate)a[0]!),
            _ => StandIn.Unsupported(name),
        };
    }
});

// Jellyfin builds the plug-in first, then lets it register its services.
var plugin = new Plugin(paths, StandIn.For<IXmlSerializer>((name, _) => StandIn.Unsupported(name)));
new PluginServiceRegistrator().RegisterServices(builder.Services, StandIn.For<IServerApplicationHost>((name, _) => StandIn.Unsupported(name)));
builder.Services.AddSingleton(paths);
builder.Services.AddSingleton(userManager);
builder.Services.AddSingleton(sessionManager);
builder.Services.AddSingleton(users);
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(o => UseJellyfinJson(o.JsonSerializerOptions));
builder.Services.ConfigureHttpJsonOptions(o => UseJellyfinJson(o.SerializerOptions));
builder.Services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireRole("Administrator")));

// File Transformation is another plug-in: it is loaded before the hosted services start, so the
// Herald registrar finds its assembly.
_ = typeof(PluginInterface).Assembly;

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.MapGet("/Users", () => users.Select(u => new { u.Id, u.Name })).RequireAuthorization("RequiresElevation");
app.MapGet("/Users/Me", (ClaimsPrincipal p) => users.Where(u => u.Id == UserId(p)).Select(u => new { u.Id, u.Name }).First()).RequireAuthorization();

app.MapPost("/Sessions/Playing", (ClaimsPrincipal p, PlaybackReport r) => Raise("PlaybackStart", EventArgs<PlaybackProgressEventArgs>(p, r))).RequireAuthorization();
app.MapPost("/Sessions/Playing/Progress", (ClaimsPrincipal p, PlaybackReport r) => Raise("PlaybackProgress", EventArgs<PlaybackProgressEventArgs>(p, r))).RequireAuthorization();
app.MapPost("/Sessions/Playing/Stopped", (ClaimsPrincipal p, PlaybackReport r) => Raise("PlaybackStopped", EventArgs<PlaybackStopEventArgs>(p, r))).RequireAuthorization();

// Scheduled tasks are not in the container: Jellyfin finds them in the plug-in assembly.
app.MapPost("/ScheduledTasks/Running/{key}", async (string key, IServiceProvider services, CancellationToken cancellationToken) =>
{
    var task = typeof(Plugin).Assembly.GetTypes()
        .Where(t => t.IsClass && !t.IsAbstract && typeof(IScheduledTask).IsAssignableFrom(t))
        .Select(t => (IScheduledTask)ActivatorUtilities.CreateInstance(services, t))
        .FirstOrDefault(t => t.Key == key);
    if (task is null)
    {
        return Results.NotFound();
    }

    await task.ExecuteAsync(new Progress<double>(), cancellationToken);
    return Results.NoContent();
}).RequireAuthorization("RequiresElevation");

app.MapGet("/web/ConfigurationPages", (bool? enableInMainMenu) => plugin.GetPages()
    .Where(page => enableInMainMenu != true || page.EnableInMainMenu)
    .Select(page => new { page.Name, page.DisplayName, page.MenuIcon })).RequireAuthorization();
app.MapGet("/web/ConfigurationPage", (string name) =>
    plugin.GetPages().FirstOrDefault(page => page.Name == name) is { } page
        && plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath) is { } stream
        ? Results.Stream(stream, "text/html; charset=utf-8")
        : Results.NotFound());
app.MapGet("/web/index.html", () => Results.Content(
    PluginInterface.Apply("index.html", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "index.html"))),
    "text/html; charset=utf-8"));

app.Run();

static void UseJellyfinJson(JsonSerializerOptions options)
{
    var jellyfin = JsonDefaults.PascalCaseOptions;
    options.PropertyNamingPolicy = jellyfin.PropertyNamingPolicy;
    options.PropertyNameCaseInsensitive = jellyfin.PropertyNameCaseInsensitive;
    options.NumberHandling = jellyfin.NumberHandling;
    options.DefaultIgnoreCondition = jellyfin.DefaultIgnoreCondition;
    options.Converters.Clear();
    foreach (var converter in jellyfin.Converters)
    {
        options.Converters.Add(converter);
    }
}

static Guid UserId(ClaimsPrincipal principal) => Guid.Parse(principal.FindFirstValue(TokenAuthenticationHandler.UserIdClaim)!);

T EventArgs<T>(ClaimsPrincipal principal, PlaybackReport report)
    where T : PlaybackProgressEventArgs, new() => new()
{
    Users = [userManager.GetUserById(UserId(principal))],
    DeviceId = principal.FindFirstValue(TokenAuthenticationHandler.DeviceIdClaim),
    DeviceName = principal.FindFirstValue(TokenAuthenticationHandler.DeviceClaim),
    MediaSourceId = report.MediaSourceId,
    PlaySessionId = report.PlaySessionId,
    IsPaused = report.IsPaused,
    IsAutomated = false,
};

IResult Raise(string name, PlaybackProgressEventArgs e)
{
    Delegate? handler;
    lock (handlers)
    {
        handler = handlers.GetValueOrDefault(name);
    }

    handler?.DynamicInvoke(sessionManager, e);
    return Results.NoContent();
}

/// <summary>A user of the stand-in, from users.json.</summary>
public record StubUser(string Name, Guid Id, bool IsAdministrator, string Token);

/// <summary>The part of a playback report the stand-in hands on to the plug-in.</summary>
public record PlaybackReport(string? MediaSourceId, string? PlaySessionId, bool IsPaused);

/// <summary>Needed by the tests' WebApplicationFactory.</summary>
public partial class Program;
