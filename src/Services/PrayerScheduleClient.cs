/*
 * Downloads daily prayer times for the configured province and district and flattens each day into
 * six dated PrayerMoment entries. FetchAsync first settles the Diyanet ids. It reuses the ids
 * stored in the previous schedule when that schedule still matches the settings' location.
 * Otherwise FindLocationAsync looks up the province in the region list, then the district within
 * it, comparing names only after PrayerSchedulePolicy.NormalizeLocation. The result pairs the new
 * cache with the response's Date header. A client passed in stays with its owner; one created here
 * is disposed with this object.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

/// <summary>
/// Fetches a month of Diyanet prayer times for the chosen district from the e-Mushaf mirror. The
/// district's Diyanet ids come from the previous schedule, or else from Diyanet's region list.
/// </summary>
public sealed class PrayerScheduleClient : IDisposable
{
    private const string RegionListUrl = "https://namazvakitleri.diyanet.gov.tr/tr-TR/home/GetRegList";
    /// <summary>
    /// The district id is appended escaped to this prefix, so the request is the prefix followed by
    /// the location id.
    /// </summary>
    private const string TimesUrl = "https://ezanvakti.emushaf.net/vakitler/";
    /// <summary>
    /// The mirror's fields for each day, in the order of PrayerSchedulePolicy.PublishedNames.
    /// </summary>
    private static readonly string[] TimeFields = ["Imsak", "Gunes", "Ogle", "Ikindi", "Aksam", "Yatsi"];
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public PrayerScheduleClient(HttpClient? http = null)
    {
        // True only when no client was supplied, so Dispose frees just the client this constructor
        // made.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<PrayerScheduleFetchResult> FetchAsync(DeviceSettings settings, PrayerScheduleCache? previousSchedule, CancellationToken cancellationToken)
    {
        // The saved ids are reused only when both are present and MatchesLocation agrees. In any
        // other case the lookup costs two extra requests before the times request.
        var (provinceId, locationId) = previousSchedule is { ProvinceId: { } knownProvince, LocationId: { } knownLocation } &&
            PrayerSchedulePolicy.MatchesLocation(previousSchedule, settings)
            ? (knownProvince, knownLocation)
            : await FindLocationAsync(settings, cancellationToken);

        using var response = await _http.GetAsync(TimesUrl + Uri.EscapeDataString(locationId), cancellationToken);
        // A non-success status throws HttpRequestException here, before any body is parsed.
        response.EnsureSuccessStatusCode();
        var days = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        var moments = new List<PrayerMoment>();
        foreach (var day in days.EnumerateArray())
        {
            // The date must be exactly dd.MM.yyyy; another shape throws FormatException, and a
            // missing field throws KeyNotFoundException from GetProperty.
            var date = DateTime.ParseExact(day.GetProperty("MiladiTarihKisa").GetString()!, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            for (var i = 0; i < TimeFields.Length; i++)
            {
                // A time such as "05:40" parses to 5 h 40 min and is added to that day's midnight.
                // The resulting DateTime has no time-zone kind.
                var time = TimeSpan.ParseExact(day.GetProperty(TimeFields[i]).GetString()!, @"hh\:mm", CultureInfo.InvariantCulture);
                moments.Add(new PrayerMoment(date + time, PrayerSchedulePolicy.PublishedNames[i]));
            }
        }
        // The location and province ids are stored in the cache so the next fetch for the same
        // place can skip the lookup.
        var schedule = new PrayerScheduleCache(settings.PrayerProvince, settings.PrayerDistrict, DateTimeOffset.UtcNow,
            moments, PrayerSchedulePolicy.Version, "emushaf-diyanet", locationId, provinceId);
        // Headers.Date is null when the server sent no Date header.
        return new PrayerScheduleFetchResult(schedule, response.Headers.Date);
    }

    private async Task<(string ProvinceId, string LocationId)> FindLocationAsync(DeviceSettings settings, CancellationToken cancellationToken)
    {
        // The country id is fixed in the query; only the province name comes from the settings.
        var provinces = await _http.GetFromJsonAsync<JsonElement>(
            $"{RegionListUrl}?ChangeType=country&CountryId=2&Culture=tr-TR", cancellationToken);
        var provinceId = FindId(provinces.GetProperty("StateList"), "SehirAdi", "SehirID", settings.PrayerProvince)
            ?? throw new InvalidDataException($"Diyanet il listesinde '{settings.PrayerProvince}' bulunamadı.");
        var districts = await _http.GetFromJsonAsync<JsonElement>(
            $"{RegionListUrl}?ChangeType=state&CountryId=2&StateId={Uri.EscapeDataString(provinceId)}&Culture=tr-TR", cancellationToken);
        var locationId = FindId(districts.GetProperty("StateRegionList"), "IlceAdi", "IlceID", settings.PrayerDistrict)
            ?? throw new InvalidDataException($"Diyanet ilçe listesinde '{settings.PrayerDistrict}' bulunamadı.");
        return (provinceId, locationId);
    }

    /// <summary>
    /// Returns the id of the first row whose normalized name equals the normalized requested name,
    /// or null if none matches. A duplicate name resolves to its first row, and an id that is not a
    /// JSON string makes GetString throw.
    /// </summary>
    private static string? FindId(JsonElement rows, string nameField, string idField, string name) => rows.EnumerateArray()
        .Where(row => PrayerSchedulePolicy.NormalizeLocation(row.GetProperty(nameField).GetString())
            == PrayerSchedulePolicy.NormalizeLocation(name))
        .Select(row => row.GetProperty(idField).GetString())
        .FirstOrDefault();

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
