// Part of the stand-ins for the central radio server and Diyanet's prayer-time services, used for
// tests and tries; not part of the program. Builds the quiet in-process web host both stand-ins use.
using System.Text.Encodings.Web;

namespace SelriRix.Radio.StandIns;

internal static class StandInHost
{
    public static WebApplication Create(string url)
    {
        // No config file watchers: tests start many of these.
        var builder = WebApplication.CreateSlimBuilder(["--hostBuilder:reloadConfigOnChange=false"]);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        // Leave Ctrl+C and SIGTERM to the process (the default lifetime would swallow them).
        builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null; // names are written out in snake_case
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping; // Turkish letters as is
        });
        return builder.Build();
    }

    /// <summary>The actually bound address (the server's IServerAddressesFeature), without trailing slash.</summary>
    public static string BoundAddress(WebApplication app) => app.Urls.First().TrimEnd('/');

    private sealed class NoSignalLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
