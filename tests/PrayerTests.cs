/*
 * Checks prayer-time silencing. PrayerSilenceService is tested with a schedule fetched under a
 * FakeTimeProvider, with recovery after a faulted refresh, and with no reachable server and no
 * cache. LocationDirectoryService is checked for falling back to cached lists, and the pure
 * PrayerSchedulePolicy rules are tested on their own. Only advancing the fake clock moves the
 * service between windows, so each time-based test owns its clock and server.
 */
using Microsoft.Extensions.Time.Testing;
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;
using SelriRix.Radio.StandIns;

namespace SelriRix.Radio.Tests;

[Collection("servers")]
public sealed class PrayerTests(StandInServers servers)
{
    /// <summary>
    /// Shared settings with silencing on; the names are in mixed case, while the directory test
    /// below sees uppercase names.
    /// </summary>
    private static readonly DeviceSettings Kadikoy = new()
    {
        PrayerSilenceEnabled = true, PrayerProvince = "İstanbul", PrayerDistrict = "Kadıköy"
    };

    [Fact]
    public async Task SilenceFollowsDiyanetTimesOnTheServerClock()
    {
        // 09:00 in Turkey: no prayer window is open.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 10, 6, 0, 0, TimeSpan.Zero));
        // The server takes the same clock, so the schedule it serves and the service's idea of now
        // agree.
        await using var diyanet = await DiyanetStandIn.StartAsync(clock: clock);
        var paths = StandInServers.NewPaths();
        using var silence = new PrayerSilenceService(paths, new AudioEngine(paths), diyanet.CreateClient(), clock);

        await silence.StartAsync(Kadikoy);
        // A successful fetch returns true, and at the starting time no window is open.
        Assert.True(await silence.RefreshNowAsync());
        Assert.Equal(("ready", false), (silence.Status.Reason, silence.Status.IsSilenced));

        // The test reads the cached schedule back from disk to find that day's Öğle time instead
        // of hardcoding it.
        var schedule = await AtomicJsonStore.ReadAsync<PrayerScheduleCache>(paths.PrayerSchedule);
        var noon = schedule!.Moments.Single(moment => moment.Name == "Öğle" && moment.LocalDateTime.Date == new DateTime(2026, 3, 10));
        // The clock starts at 09:00 local, so advancing by Öğle minus 09:00 minus two minutes
        // lands two minutes before Öğle, and the window is expected to be open already.
        clock.Advance(noon.LocalDateTime - new DateTime(2026, 3, 10, 9, 0, 0) - TimeSpan.FromMinutes(2));
        await StandInServers.Eventually(() => silence.Status.IsSilenced ? silence.Status : null);
        Assert.Equal("prayer_window", silence.Status.Reason);

        // Two more hours is past the end of the window, so the status should return to ready.
        clock.Advance(TimeSpan.FromHours(2));
        await StandInServers.Eventually(() => silence.Status.IsSilenced ? null : silence.Status);
        Assert.Equal("ready", silence.Status.Reason);
    }

    [Fact]
    public async Task TheLoopRefreshesAgainAfterItsRefreshFaulted()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 10, 6, 0, 0, TimeSpan.Zero));
        await using var diyanet = await DiyanetStandIn.StartAsync(clock: clock);
        var paths = StandInServers.NewPaths();
        using var silence = new PrayerSilenceService(paths, new AudioEngine(paths), diyanet.CreateClient(), clock);
        // A listener that fails twice makes the loop's first refresh end faulted.
        var failuresLeft = 2;
        // The decrement in the condition makes only the first two ready notifications throw; later
        // ones pass, which lets a retry succeed.
        silence.StatusChanged += status =>
        {
            if (status.Reason == "ready" && failuresLeft-- > 0) throw new InvalidOperationException("listener failed");
        };

        await silence.StartAsync(Kadikoy);
        await StandInServers.Eventually(() => silence.Status.LastError == "listener failed" ? silence.Status : null);
        // Each poll moves the clock 30 seconds so a retry waiting on the clock can run, and
        // polling stops once LastError is cleared.
        var recovered = await StandInServers.Eventually(() =>
        {
            clock.Advance(TimeSpan.FromSeconds(30));
            return silence.Status.LastError is null ? silence.Status : null;
        });
        Assert.Equal(("ready", false), (recovered.Reason, recovered.IsSilenced));
    }

    [Fact]
    public async Task StaysSilentWhenTheFetchFailsAndNoCacheExists()
    {
        var paths = StandInServers.NewPaths();
        using var silence = new PrayerSilenceService(paths, new AudioEngine(paths), StandInServers.Unreachable());

        await silence.StartAsync(Kadikoy);
        Assert.False(await silence.RefreshNowAsync());
        // With neither a fetched nor a cached schedule, the service is expected to stay silenced
        // under schedule_unavailable and keep the fetch error.
        Assert.True(silence.Status.IsSilenced);
        Assert.Equal("schedule_unavailable", silence.Status.Reason);
        Assert.NotNull(silence.Status.LastError);
    }

    [Fact]
    public async Task LocationListsComeFromDiyanetAndFromTheCacheWhenItIsDown()
    {
        var paths = StandInServers.NewPaths();
        // Both services share paths; the offline checks rely on the online calls having cached
        // their lists there.
        using var online = new LocationDirectoryService(paths, servers.Diyanet.CreateClient());
        var provinces = await online.GetProvincesAsync();
        var districts = await online.GetDistrictsAsync("istanbul");
        Assert.Contains("İSTANBUL", provinces);
        Assert.Contains("KADIKÖY", districts);

        using var offline = new LocationDirectoryService(paths, StandInServers.Unreachable());
        Assert.Equal(provinces, await offline.GetProvincesAsync());
        // The offline call names the province differently from the online one, so the cached
        // lookup is expected to match despite case and the dotted İ.
        Assert.Equal(districts, await offline.GetDistrictsAsync("İSTANBUL"));
    }

    [Fact]
    public void PolicyRules()
    {
        var day = new DateTime(2026, 3, 10);
        // Six times paired with PublishedNames by index build one complete day in published order.
        var moments = new[] { "05:40", "07:05", "12:30", "15:20", "17:50", "19:15" }
            .Select((time, index) => new PrayerMoment(day + TimeSpan.Parse(time), PrayerSchedulePolicy.PublishedNames[index]))
            .ToArray();
        var schedule = new PrayerScheduleCache("İstanbul", "Kadıköy", DateTimeOffset.UtcNow, moments,
            PrayerSchedulePolicy.Version, "emushaf-diyanet");

        Assert.True(PrayerSchedulePolicy.HasCompleteDay(schedule, day));
        // A day counts as complete only with all six moments, in time order and from the expected
        // Source; dropping one, swapping the first two times or changing Source each fail.
        Assert.False(PrayerSchedulePolicy.HasCompleteDay(schedule with { Moments = moments[..5] }, day));
        PrayerMoment[] swapped = [moments[0] with { LocalDateTime = moments[1].LocalDateTime },
            moments[1] with { LocalDateTime = moments[0].LocalDateTime }, .. moments[2..]];
        Assert.False(PrayerSchedulePolicy.HasCompleteDay(schedule with { Moments = swapped }, day));
        Assert.False(PrayerSchedulePolicy.HasCompleteDay(schedule with { Source = "other" }, day));

        // Sabah, an hour before Güneş, is silenced in Güneş's place.
        var atSabah = PrayerSchedulePolicy.Evaluate(Kadikoy, schedule, day.AddHours(6).AddMinutes(3));
        Assert.Equal((true, "prayer_window"), (atSabah.IsSilenced, atSabah.Reason));
        Assert.StartsWith("Sabah", atSabah.Message);
        // Güneş's own time, 07:05, is not silenced.
        Assert.False(PrayerSchedulePolicy.Evaluate(Kadikoy, schedule, day.AddHours(7).AddMinutes(5)).IsSilenced);
        // Öğle is at 12:30; 12:39 is still silenced and 12:40 is not, so the window closes before
        // ten minutes past the moment.
        Assert.True(PrayerSchedulePolicy.Evaluate(Kadikoy, schedule, day.AddHours(12).AddMinutes(39)).IsSilenced);
        Assert.False(PrayerSchedulePolicy.Evaluate(Kadikoy, schedule, day.AddHours(12).AddMinutes(40)).IsSilenced);

        // Equal values pass and different values fail; a null second value passes only when the
        // flag is false, and a null first value fails.
        Assert.True(PrayerSchedulePolicy.CanApplyCommand(5, 5, true));
        Assert.False(PrayerSchedulePolicy.CanApplyCommand(5, 6, false));
        Assert.False(PrayerSchedulePolicy.CanApplyCommand(5, null, true));
        Assert.True(PrayerSchedulePolicy.CanApplyCommand(5, null, false));
        Assert.False(PrayerSchedulePolicy.CanApplyCommand(null, null, false));
    }
}
