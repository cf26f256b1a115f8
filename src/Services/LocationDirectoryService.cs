/*
 * Keeps a province and district list in memory, seeded from a JSON file on first use, and
 * refreshes each part from the remote lookup on every request before writing the result back. Each
 * public call first runs EnsureCacheLoadedAsync, then fetches rows, builds a new cache record and
 * saves it. If the fetch or parse throws, the stored data is returned, but only when it already
 * covers that request; otherwise the exception reaches the caller. Districts are keyed by the
 * numeric province id, so a province must already be in the cache before its districts can be
 * fetched.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

/// <summary>
/// Provider-neutral province and district directory.
///
/// Diyanet is used as the text source, without reading a prayer-time value.
/// </summary>
public sealed class LocationDirectoryService : IDisposable
{
    private const string ApiBaseUrl = "https://namazvakitleri.diyanet.gov.tr/tr-TR/home/GetRegList";

    private readonly HttpClient _http;
    /// <summary>
    /// One-slot semaphore that guards only the first file read; later replacements of _cache happen
    /// outside it.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock;
    private AppPaths _paths;
    /// <summary>
    /// Null until EnsureCacheLoadedAsync runs; after that it is only ever assigned new non-null
    /// records.
    /// </summary>
    private LocationDirectoryCache? _cache;

    public LocationDirectoryService(AppPaths paths, HttpClient? http = null)
    {
        _paths = paths;
        // When no client is injected, a new one is built with a 15 second timeout. Dispose
        // disposes the client either way.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _cacheLock = new SemaphoreSlim(1, 1);
    }

    public async Task<IReadOnlyList<string>> GetProvincesAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureCacheLoadedAsync(cancellationToken);
        try
        {
            JsonElement doc = await _http.GetFromJsonAsync<JsonElement>(
                $"{ApiBaseUrl}?ChangeType=country&CountryId=2&Culture=tr-TR",
                cancellationToken);

            // SehirID is read as a string and parsed to int. A missing property or non-numeric
            // text throws, and the filter below swallows that only when provinces are already
            // cached.
            LocationRow[] provinces = doc.GetProperty("StateList").EnumerateArray()
                .Select(row => new LocationRow(
                    int.Parse(row.GetProperty("SehirID").GetString()!),
                    row.GetProperty("SehirAdi").GetString()!))
                .ToArray();
            if (provinces.Length > 0)
            {
                // Provinces are sorted by name, ignoring case in the current culture, and existing
                // district lists are kept. An empty response leaves both the cache and the file
                // unchanged.
                _cache = new LocationDirectoryCache(
                    provinces.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
                    _cache?.DistrictsByProvince ?? new Dictionary<int, IReadOnlyList<string>>(),
                    PrayerSchedulePolicy.Version);
                await SaveCacheAsync(cancellationToken);
            }
        }
        catch (Exception) when (_cache?.Provinces.Count > 0)
        {
            // Keep the stored index usable when the official lookup is
            // temporarily unavailable.
        }

        return _cache?.Provinces.Select(item => item.Name).ToArray() ?? Array.Empty<string>();
    }

    public async Task<IReadOnlyList<string>> GetDistrictsAsync(
        string provinceName,
        CancellationToken cancellationToken = default)
    {
        await EnsureCacheLoadedAsync(cancellationToken);
        // Both names pass through NormalizeLocation before comparing, so the caller's spelling
        // only has to match after normalization.
        LocationRow? province = _cache?.Provinces.FirstOrDefault(item =>
            PrayerSchedulePolicy.NormalizeLocation(item.Name)
            == PrayerSchedulePolicy.NormalizeLocation(provinceName));
        // An unknown name, or a cache with no provinces yet, returns an empty list without any
        // network call.
        if (province is null)
        {
            return Array.Empty<string>();
        }

        try
        {
            JsonElement doc = await _http.GetFromJsonAsync<JsonElement>(
                $"{ApiBaseUrl}?ChangeType=state&CountryId=2&StateId={province.Id}&Culture=tr-TR",
                cancellationToken);
            JsonElement areas = doc.GetProperty("StateRegionList");
            string[] districts = areas.EnumerateArray()
                .Select(row => row.GetProperty("IlceAdi").GetString()!)
                .ToArray();
            if (districts.Length > 0)
            {
                // The old map is copied so the new record does not share the dictionary, and only
                // this province's entry is replaced. With entries for ids 6 and 34, a fetch for 34
                // keeps 6 and overwrites 34.
                Dictionary<int, IReadOnlyList<string>> districtMap =
                    new(_cache?.DistrictsByProvince ?? new Dictionary<int, IReadOnlyList<string>>())
                {
                    [province.Id] = districts
                        .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                        .ToArray()
                };
                _cache = new LocationDirectoryCache(
                    _cache?.Provinces ?? Array.Empty<LocationRow>(),
                    districtMap,
                    PrayerSchedulePolicy.Version);
                await SaveCacheAsync(cancellationToken);
            }
        }
        catch (Exception) when (_cache?.DistrictsByProvince.ContainsKey(province.Id) ?? false)
        {
            // Continue with the cached district list.
        }

        // Empty when the fetch returned no rows and nothing was cached for this id.
        return _cache?.DistrictsByProvince.GetValueOrDefault(province.Id)
            ?? Array.Empty<string>();
    }

    private async Task EnsureCacheLoadedAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the lock once the cache is loaded.
        if (_cache is not null) return;

        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the lock, since another caller may have loaded the cache while
            // this one waited.
            if (_cache is not null) return;

            LocationDirectoryCache? stored = null;
            try
            {
                stored = await AtomicJsonStore.ReadAsync<LocationDirectoryCache>(
                    _paths.LocationDirectory, cancellationToken);
            }
            catch (Exception exception)
            {
                // A read failure is logged and then treated like a missing file.
                _paths.AppendLog($"Location directory cache could not be read: {exception}");
            }
            // A stored file with any other policy version is discarded. The empty replacement
            // carries version 0 and is saved only after a successful fetch stamps the current one.
            _cache = stored is null || stored.PolicyVersion != PrayerSchedulePolicy.Version
                ? new LocationDirectoryCache(
                    Array.Empty<LocationRow>(),
                    new Dictionary<int, IReadOnlyList<string>>(),
                    0)
                : new LocationDirectoryCache(
                    stored.Provinces ?? Array.Empty<LocationRow>(),
                    stored.DistrictsByProvince ?? new Dictionary<int, IReadOnlyList<string>>(),
                    PrayerSchedulePolicy.Version);
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private Task SaveCacheAsync(CancellationToken cancellationToken)
    {
        // Writes whatever _cache holds at call time to the LocationDirectory path.
        return AtomicJsonStore.WriteAsync(_paths.LocationDirectory, _cache, cancellationToken);
    }

    public void Dispose()
    {
        // Also disposes an injected client, so a shared HttpClient must not be passed in.
        _http.Dispose();
        _cacheLock.Dispose();
    }
}
