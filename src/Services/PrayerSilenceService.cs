/*
 * Keeps broadcast audio silenced around prayer times for the configured location and re-evaluates
 * every second. Starting loads a matching schedule from disk. A background loop then refreshes it
 * through the schedule client, every six hours after a success and every minute after a failure,
 * and writes accepted schedules back to disk. A generation counter, bumped on each stop or
 * restart, makes stale asynchronous work give up before it touches shared state. Current time is
 * taken from the server when one has been received, advanced by the monotonic timestamp, and read
 * as Turkey time.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

public sealed class PrayerSilenceService : IDisposable
{
    private readonly AppPaths _paths;
    private readonly IPrayerAudio _audio;
    private readonly PrayerScheduleClient _client;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private CancellationTokenSource? _lifetime;
    private CancellationTokenSource? _testCancellation;
    private DeviceSettings _settings = new();
    private PrayerScheduleCache? _schedule;
    private PrayerSilenceStatus? _lastStatus;
    private DateTimeOffset? _lastRefreshAt;
    private string? _lastError;
    private bool _testSilenceActive;
    /// <summary>
    /// Every async path captures this and compares it after each await; a mismatch means a newer
    /// start or a stop happened, so the old work must not apply its results.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Server UTC from the last fetch that reported one, paired with the monotonic timestamp taken
    /// at that moment, so GetUtcNow can advance it without relying on the local wall clock.
    /// </summary>
    private DateTimeOffset? _serverUtc;
    private long _serverTimestamp;
    private Task<bool>? _refreshTask;
    /// <summary>
    /// Set at start when no server time is known and the stored offset exceeds 120 seconds; while
    /// it is set, refreshes fail and every evaluation forces silence, until a fetch brings server
    /// time.
    /// </summary>
    private bool _requiresClockVerification;

    public PrayerSilenceService(AppPaths paths, IPrayerAudio audio, HttpClient? http = null, TimeProvider? clock = null)
    {
        _paths = paths; _audio = audio; _client = new(http); _clock = clock ?? TimeProvider.System;
    }
    public event Action<PrayerSilenceStatus>? StatusChanged;
    /// <summary>
    /// Before the first evaluation, the status reports silenced and not ready.
    /// </summary>
    public PrayerSilenceStatus Status => _lastStatus
        ?? new PrayerSilenceStatus(true, "Diyanet vakitleri hazırlanıyor", false, null, null, null, null, "", null);

    public async Task StartAsync(DeviceSettings settings)
    {
        // Stop bumps the generation, so an earlier StartAsync still awaiting its cache load
        // returns without installing its cache or loop.
        Stop();
        var generation = _generation;
        _settings = settings with { PrayerSilenceEnabled = true };
        _lastError = null; _lastRefreshAt = null; _schedule = null;
        // The schedule is cleared first, so audio goes silent at once while the disk cache loads.
        EvaluateSilence();
        var cached = await LoadMatchingCacheAsync(_settings);
        if (generation != _generation) return;
        _schedule = cached;
        _requiresClockVerification = _serverUtc is null && cached?.ClockOffsetSeconds is { } storedOffset &&
            Math.Abs(storedOffset) > 120;
        _lastRefreshAt = cached?.UpdatedAt; _lifetime = new();
        EvaluateSilence();
        _ = RunSafelyAsync(generation, _lifetime.Token);
    }
    public Task UpdateSettingsAsync(DeviceSettings settings) => StartAsync(settings);
    public Task<bool> RefreshNowAsync(CancellationToken cancellationToken = default)
    {
        var refresh = _refreshTask;
        // Concurrent callers share one in-flight refresh. It runs with no caller token, so a
        // caller that cancels only abandons its own wait, while the lifetime token can still
        // cancel the fetch.
        if (refresh is null || refresh.IsCompleted)
            _refreshTask = refresh = RefreshCoreAsync(CancellationToken.None);
        return refresh.WaitAsync(cancellationToken);
    }
    private async Task<bool> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        var generation = _generation;
        var settings = _settings;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime?.Token ?? CancellationToken.None);
        // This wait sits outside the try, so a cancellation here ends the task as cancelled
        // without releasing a lock that was never taken.
        await _refreshLock.WaitAsync(linked.Token);
        try
        {
            if (generation != _generation) return false;
            var fetched = await _client.FetchAsync(settings, _schedule, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            if (generation != _generation) return false;
            if (fetched.ServerUtc is { } serverUtc)
            {
                _serverUtc = serverUtc;
                _serverTimestamp = _clock.GetTimestamp();
                _requiresClockVerification = false;
            }
            if (_requiresClockVerification)
                throw new InvalidDataException("Bilgisayar saati Diyanet sunucusuyla doğrulanmalıdır.");
            // Today is judged in Turkey time, on the server clock if this fetch supplied one.
            var today = GetTurkeyNow().Date;
            if (!PrayerSchedulePolicy.HasCompleteDay(fetched.Schedule, today))
                throw new InvalidDataException("Diyanet yanıtında bugünün tam vakit planı bulunamadı.");
            _schedule = fetched.Schedule with
            {
                ClockOffsetSeconds = Math.Round((GetUtcNow() - _clock.GetUtcNow()).TotalSeconds)
            };
            _lastRefreshAt = GetUtcNow();
            _lastError = null;
            // The cache is written only after today's schedule has been validated.
            await AtomicJsonStore.WriteAsync(_paths.PrayerSchedule, _schedule, linked.Token);
            EvaluateSilence();
            return true;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { return false; }
        catch (Exception error)
        {
            if (generation == _generation)
            {
                _lastError = error.Message; _paths.AppendLog($"Prayer schedule refresh failed: {error}"); EvaluateSilence();
            }
            return false;
        }
        finally { _refreshLock.Release(); }
    }
    private async Task RunSafelyAsync(long generation, CancellationToken cancellationToken)
    {
        // Starting from the current timestamp makes the first refresh due immediately.
        var nextRefreshTimestamp = _clock.GetTimestamp();
        Task<bool>? refresh = null;
        while (!cancellationToken.IsCancellationRequested && generation == _generation)
        {
            try
            {
                if (refresh is { IsCompleted: true })
                {
                    // After success the next refresh comes in 6 hours, after failure (a cancelled or
                    // faulted refresh too) in 1 minute, measured on the monotonic timestamp.
                    var delay = refresh.IsCompletedSuccessfully && await refresh ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(1);
                    // Converts the delay into timestamp ticks; one minute becomes 60 ×
                    // TimestampFrequency.
                    nextRefreshTimestamp = _clock.GetTimestamp() +
                        (long)(delay.TotalSeconds * _clock.TimestampFrequency);
                    refresh = null;
                }
                if (refresh is null && _clock.GetTimestamp() >= nextRefreshTimestamp &&
                    !string.IsNullOrWhiteSpace(_settings.PrayerProvince) && !string.IsNullOrWhiteSpace(_settings.PrayerDistrict))
                    refresh = RefreshNowAsync(cancellationToken);
                EvaluateSilence();
            }
            catch (Exception loopError)
            {
                // A failing pass is logged and forces silence, and the loop keeps running.
                _lastError = loopError.Message; _paths.AppendLog($"Prayer silence loop recovered from error: {loopError}");
                try { _audio.SetPrayerSilenced(true); } catch (Exception audioError) { _paths.AppendLog($"Prayer audio silence failed: {audioError}"); }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }
    private void EvaluateSilence()
    {
        // Until server time is known, both readings come from the local clock, so this comes out
        // as zero.
        var offset = Math.Round((GetUtcNow() - _clock.GetUtcNow()).TotalSeconds);
        var status = PrayerSchedulePolicy.Evaluate(_settings, _schedule, GetTurkeyNow(), _lastError,
            _lastRefreshAt, offset);
        // The clock override comes after the policy result and the test override comes last, so a
        // running test's reason and message win.
        if (_requiresClockVerification)
            status = status with
            {
                IsSilenced = true,
                ScheduleReady = false,
                Reason = "clock_unverified",
                Message = "Bilgisayar saati doğrulanana kadar yayın sessiz; internet bağlantısını kontrol edin"
            };
        if (_testSilenceActive) status = status with { IsSilenced = true, Message = "Sessizlik testi çalışıyor · 10 saniye", Reason = "test" };
        // Audio is set on every pass, even when nothing changed; StatusChanged fires only when the
        // status differs from the last one.
        _audio.SetPrayerSilenced(status.IsSilenced);
        if (status == _lastStatus) return;
        _lastStatus = status; StatusChanged?.Invoke(status);
    }
    private async Task<PrayerScheduleCache?> LoadMatchingCacheAsync(DeviceSettings settings)
    {
        // Tries the main file and then the ".bak" copy; the first trusted cache for the current
        // location wins, unreadable files are logged and skipped, and null means neither
        // qualified.
        foreach (var path in new[] { _paths.PrayerSchedule, _paths.PrayerSchedule + ".bak" })
        {
            try
            {
                var cache = await AtomicJsonStore.ReadAsync<PrayerScheduleCache>(path);
                if (PrayerSchedulePolicy.IsTrusted(cache) && PrayerSchedulePolicy.MatchesLocation(cache, settings)) return cache;
            }
            catch (Exception cacheError) { _paths.AppendLog($"Prayer schedule cache could not be read: {cacheError}"); }
        }
        return null;
    }
    private DateTimeOffset GetUtcNow() => _serverUtc is { } value
        ? value + _clock.GetElapsedTime(_serverTimestamp, _clock.GetTimestamp())
        : _clock.GetUtcNow();
    /// <summary>
    /// A fixed +3 hours with no daylight rule; Kind is Unspecified so it compares directly with the
    /// schedule's local times.
    /// </summary>
    private DateTime GetTurkeyNow() => DateTime.SpecifyKind(
        GetUtcNow().ToOffset(TimeSpan.FromHours(3)).DateTime, DateTimeKind.Unspecified);
    public async Task TestSilenceAsync()
    {
        _testCancellation?.Cancel(); _testCancellation?.Dispose();
        _testCancellation = new CancellationTokenSource();
        // Each call cancels the previous test and restarts the ten seconds. The owner check lets
        // only the latest test clear the flag, and once Stop has nulled the source, a stopped test
        // leaves the state alone.
        var owner = _testCancellation;
        _testSilenceActive = true; EvaluateSilence();
        try { await Task.Delay(TimeSpan.FromSeconds(10), owner.Token); }
        catch (OperationCanceledException) { }
        finally { if (ReferenceEquals(_testCancellation, owner)) { _testSilenceActive = false; EvaluateSilence(); } }
    }
    private void Stop()
    {
        unchecked { _generation++; } _lifetime?.Cancel(); _lifetime?.Dispose(); _lifetime = null;
        _refreshTask = null;
        _testCancellation?.Cancel(); _testCancellation?.Dispose(); _testCancellation = null;
        _testSilenceActive = false;
    }
    public void Dispose() { Stop(); _client.Dispose(); }
}
