using System.Net.Http.Json;
using Jellyfin.Extensions.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace Jellyfin.Plugin.Herald.Tests;

/// <summary>
/// The stand-in Jellyfin host with the plug-in loaded, on a data folder of its own and a clock the test moves.
/// </summary>
public sealed class HeraldHost : WebApplicationFactory<Program>
{
    public static readonly Guid AdminId = Guid.Parse("d837f1ec31224c3687b85ca19a5590ce");
    public static readonly Guid AliceId = Guid.Parse("5f7135ac8a594753bb4412127627599a");
    public static readonly Guid BobId = Guid.Parse("3c0cb57693864138acfffe6038328682");

    public string DataPath { get; } = TempPath();

    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero));

    public static string TempPath() => Path.Combine(Path.GetTempPath(), "herald-tests", Guid.NewGuid().ToString("N"));

    /// <summary>A client signed in with the users.json token of admin, alice or bob.</summary>
    public HttpClient As(string user)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("Authorization", $"MediaBrowser Token=\"{user}-token\", DeviceId=\"{user}-device\", Device=\"Tests\", Client=\"Tests\", Version=\"1\"");
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("data", DataPath);
        builder.ConfigureTestServices(services => services.AddSingleton<TimeProvider>(Time));
    }
}

/// <summary>JSON as the host writes and reads it.</summary>
public static class Json
{
    public static Task<HttpResponseMessage> Post(this HttpClient client, string url, object body) =>
        client.PostAsJsonAsync(url, body, JsonDefaults.PascalCaseOptions);

    public static Task<HttpResponseMessage> Put(this HttpClient client, string url, object body) =>
        client.PutAsJsonAsync(url, body, JsonDefaults.PascalCaseOptions);

    public static Task<T?> Get<T>(this HttpClient client, string url) =>
        client.GetFromJsonAsync<T>(url, JsonDefaults.PascalCaseOptions);

    public static Task<T?> Read<T>(this HttpResponseMessage response) =>
        response.Content.ReadFromJsonAsync<T>(JsonDefaults.PascalCaseOptions);
}
