// Stand-in for Diyanet's prayer-time services: the location list of namazvakitleri.diyanet.gov.tr
// and the prayer-time mirror ezanvakti.emushaf.net. Used by the tests and by people trying the
// program by hand; not part of the program. Locations come from locations.json.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriRix.Radio.StandIns;

public sealed class DiyanetStandIn : IAsyncDisposable
{
    private sealed record District(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name);
    private sealed record Province(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("districts")] List<District> Districts);

    private readonly List<Province> provinces = JsonSerializer.Deserialize<List<Province>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "locations.json")))!;
    private WebApplication app = null!;

    /// <summary>The bound address, e.g. "http://127.0.0.1:41235" (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>An HttpClient that sends requests for any host (e.g. the real https URLs) to this stand-in.</summary>
    public HttpClient CreateClient() => new(new LoopbackRedirectHandler(new Uri(BaseUrl)));

    public static async Task<DiyanetStandIn> StartAsync(string url = "http://127.0.0.1:0", TimeProvider? clock = null)
    {
        var standIn = new DiyanetStandIn { app = StandInHost.Create(url) };
        standIn.MapRoutes(clock ?? TimeProvider.System);
        await standIn.app.StartAsync();
        standIn.BaseUrl = StandInHost.BoundAddress(standIn.app);
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private void MapRoutes(TimeProvider clock)
    {
        app.MapGet("/tr-TR/home/GetRegList", (string? changeType, string? countryId, string? stateId) =>
        {
            var inCountry = countryId == "2" ? provinces : []; // 2 is Türkiye
            return changeType switch
            {
                "country" => Results.Json(new { StateList = inCountry.Select(p => new { SehirID = p.Id, SehirAdi = p.Name }) }),
                "state" => Results.Json(new
                {
                    StateRegionList = inCountry.Where(p => p.Id == stateId).SelectMany(p => p.Districts)
                        .Select(d => new { IlceID = d.Id, IlceAdi = d.Name }),
                }),
                _ => Results.BadRequest(),
            };
        });

        app.MapGet("/vakitler/{ilceId}", (string ilceId, HttpContext context) =>
        {
            var now = clock.GetUtcNow();
            context.Response.Headers.Date = now.ToString("R");
            if (!provinces.Any(p => p.Districts.Any(d => d.Id == ilceId))) return Results.NotFound();
            var today = now.ToOffset(TimeSpan.FromHours(3)).Date; // Turkey time
            return Results.Json(Enumerable.Range(0, 30).Select(i => PrayerTimes(today.AddDays(i))).ToList());
        });
    }

    private static object PrayerTimes(DateTime date)
    {
        // Times here are one fixed daily pattern moved by up to 20 minutes along a yearly sine and
        // are the same for every district, unlike the real service, which publishes each
        // district's own times.
        int shift = (int)Math.Round(20 * Math.Sin(2 * Math.PI * date.DayOfYear / 365));
        string At(int hour, int minute) => new TimeOnly(hour, minute).AddMinutes(shift).ToString("HH:mm", CultureInfo.InvariantCulture);
        return new
        {
            MiladiTarihKisa = date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            Imsak = At(5, 40), Gunes = At(7, 5), Ogle = At(12, 30), Ikindi = At(15, 20), Aksam = At(17, 50), Yatsi = At(19, 15),
        };
    }
}
