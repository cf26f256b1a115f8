/*
 * Covers persistence: settings that survive a save and a fresh load, MediaCache falling back to a
 * snapshot backup, caching a branch's items from the radio server, byte limits in BoundedDownload,
 * and an update rejected for a wrong SHA-256. Every test writes under its own NewPaths folders,
 * and only the branch and update tests use the shared servers.
 */
using System.Text.Json;
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;

namespace SelriRix.Radio.Tests;

[Collection("servers")]
public sealed class StorageAndCacheTests(StandInServers servers)
{
    [Fact]
    public async Task SettingsSurviveASaveAndANewLoad()
    {
        var paths = StandInServers.NewPaths();
        var defaults = await new SettingsStore(paths).LoadAsync();
        // Defaults on first load are an empty base URL, music volume 0.7 and announcement volume
        // 1.0.
        Assert.Equal(("", 0.7, 1.0), (defaults.ApiBaseUrl, defaults.MusicVolume, defaults.AnnouncementVolume));

        var settings = defaults with
        {
            ApiBaseUrl = "http://127.0.0.1:5080", DeviceId = 7, DeviceToken = "t", BranchId = 3,
            MusicVolume = 0.4, PrayerSilenceEnabled = true, PrayerProvince = "ANKARA", PrayerDistrict = "ÇANKAYA"
        };
        await new SettingsStore(paths).SaveAsync(settings);
        // Record equality covers every field changed above, and a fresh store shows the values
        // came from disk.
        Assert.Equal(settings, await new SettingsStore(paths).LoadAsync());
    }

    [Fact]
    public async Task CorruptSnapshotFallsBackToItsBackup()
    {
        var paths = StandInServers.NewPaths();
        var music = StandInServers.CachedItems(paths, "music", 1000, "Şarkı 1");
        var previous = new CachedRadioSnapshot(1, DateTimeOffset.UtcNow, 300, music, []);
        await AtomicJsonStore.WriteAsync(paths.Snapshot, previous);
        // The test expects the second write to keep revision 1 as the backup; corrupting the main
        // file then forces LoadActiveAsync to fall back to it.
        await AtomicJsonStore.WriteAsync(paths.Snapshot, previous with { Revision = 2 });
        File.WriteAllText(paths.Snapshot, "{ bozuk");

        var loaded = await new MediaCache(paths, new RadioApiClient()).LoadActiveAsync();
        Assert.Equal(1, loaded!.Revision);
        Assert.Equal("Şarkı 1", loaded.MusicItems.Single().Name);
    }

    [Fact]
    public async Task BranchItemsFromTheServerAreCachedAndActivated()
    {
        var paths = StandInServers.NewPaths();
        using var api = new RadioApiClient();
        var branch = servers.NewBranch();
        var device = await api.RegisterAsync(new DeviceSettings { ApiBaseUrl = servers.Radio.BaseUrl }, "1.0.0", default);
        var settings = new DeviceSettings { ApiBaseUrl = servers.Radio.BaseUrl, DeviceToken = device.DeviceToken };
        await servers.SetPlaybackAsync(branch, ["Şarkı 1", "Şarkı 2"], ["Anons 1"]);
        await servers.ApproveAsync(device.DeviceId, branch);
        var cache = new MediaCache(paths, api);

        // PrepareAsync stores the fetched items under Cache, and ActivateAsync makes the result
        // the snapshot that LoadActiveAsync returns.
        var snapshot = await cache.PrepareAsync(await api.GetPlaybackAsync(settings, default), default);
        await cache.ActivateAsync(snapshot, default);

        var active = await cache.LoadActiveAsync();
        Assert.Equal(["Şarkı 1", "Şarkı 2"], active!.MusicItems.Select(item => item.Name));
        Assert.Equal(branch, active.BranchId);
        var announcement = active.AnnouncementItems.Single();
        Assert.StartsWith(paths.Cache, announcement.LocalPath);
        Assert.Equal(new FileInfo(announcement.LocalPath).Length, announcement.FileSizeBytes);
        // Three files: two music items and one announcement, each stored once under Cache.
        Assert.Equal(3, Directory.GetFiles(paths.Cache).Length);
    }

    [Fact]
    public async Task BoundedDownloadFailsOverTheLimitAndWhenShort()
    {
        // With a 1000-byte body, a 999-byte limit fails as too large, and an expected length of
        // 1001 fails because the stream ends short.
        var body = new byte[1000];
        await Assert.ThrowsAsync<InvalidDataException>(() => BoundedDownload.CopyAsync(
            new MemoryStream(body), new MemoryStream(), null, 999, TimeSpan.FromSeconds(5), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => BoundedDownload.CopyAsync(
            new MemoryStream(body), new MemoryStream(), 1001, 5000, TimeSpan.FromSeconds(5), default));
    }

    [Fact]
    public async Task UpdateWithAWrongSha256FailsAndRecordsNothing()
    {
        var paths = StandInServers.NewPaths();
        var items = await servers.SetPlaybackAsync(servers.NewBranch(), ["Kurulum"], []);
        var url = $"{servers.Radio.BaseUrl}/media/{items.GetProperty("music_item_ids")[0]}.wav";
        // Serializing and parsing the payload gives JsonElement values, as a command from the
        // server would carry, and sha256 does not match the downloaded file.
        var payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(
            new { url, version = "9.9.9", sha256 = new string('0', 64) }))!;
        using var api = new RadioApiClient();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new AppUpdateService(paths).InstallAsync(new RemoteCommand("u1", "update_app", payload), api, default));
        Assert.Contains("SHA-256", error.Message);
        // A hash mismatch must leave no pending record and no files in Updates.
        Assert.False(File.Exists(paths.PendingUpdate));
        Assert.Empty(Directory.GetFiles(paths.Updates));
    }
}
