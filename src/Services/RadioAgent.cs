/*
 * Keeps playback going from the local cache while running the device's life cycle against the
 * radio server. StartAsync starts the silence service and plays any active cached snapshot, then
 * launches RunAsync. RunAsync repeats RunCycleAsync every heartbeat interval, or sooner when Wake
 * releases _wake. Each round registers if there is no token, reports a pending update result and
 * sends the heartbeat. It then runs and acknowledges queued commands, applies branch approval and
 * activity, and syncs the playlist when forced or due. All settings changes go through
 * ChangeSettingsAsync, and each state change ends in Publish, which builds one AgentStatus under
 * _statusLock.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

/// <summary>
/// Joins the services: plays the cached snapshot, registers with the radio server, sends a
/// heartbeat every 30 s, runs the server's commands, syncs the playlist and reports one status.
/// StatusChanged is raised from any thread.
/// </summary>
public sealed class RadioAgent : IDisposable
{
    /// <summary>
    /// RunAsync waits at most this long between rounds; Wake can cut the wait short.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With heartbeats every 30 s, a sync falls due about every tenth round, e.g. a sync at tick
    /// 1,000,000 sets the next deadline to 1,300,000.
    /// </summary>
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(5);
    private readonly SettingsStore _store;
    private readonly RadioApiClient _api;
    private readonly MediaCache _cache;
    private readonly AudioEngine _audio;
    private readonly PrayerSilenceService _silence;
    private readonly AppUpdateService _updater;
    private readonly AppPaths _paths;
    /// <summary>
    /// One server round at a time: the background loop and "Şimdi Eşitle" never overlap.
    /// </summary>
    private readonly SemaphoreSlim _cycleLock = new(1, 1);
    /// <summary>
    /// Serializes the read-change-save of settings so two concurrent changes cannot overwrite each
    /// other's result.
    /// </summary>
    private readonly SemaphoreSlim _settingsLock = new(1, 1);
    /// <summary>
    /// Released to run the next server round at once instead of after the heartbeat interval.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Each command runs once; a command the server sends again only gets its result again.
    /// </summary>
    private readonly Dictionary<string, (string Status, string Message)> _commandResults = new();
    /// <summary>
    /// Cancelled only by Dispose; it ends the loop and aborts any wait for the cycle lock.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _statusLock = new();
    /// <summary>
    /// Always replaced as a whole record and never mutated, so readers outside the lock see either
    /// the old or the new settings.
    /// </summary>
    private DeviceSettings _settings = new();
    private CachedRadioSnapshot? _snapshot;
    private AudioPlaybackState? _playback;
    private DateTimeOffset? _lastSuccessfulSync;
    /// <summary>
    /// The error time already published, so each playback failure is announced once rather than on
    /// every playback event.
    /// </summary>
    private DateTimeOffset? _reportedPlaybackErrorAt;
    /// <summary>
    /// Milliseconds on Environment.TickCount64, which is never negative, so 0 makes the next round
    /// sync.
    /// </summary>
    private long _nextSyncAt;
    /// <summary>
    /// Starts true so that the first inactive heartbeat stops audio exactly once.
    /// </summary>
    private bool _branchIsActive = true;
    private string _message = "Başlatılıyor";
    /// <summary>
    /// The last sync's outcome, shown again on each heartbeat until the next sync.
    /// </summary>
    private string? _syncMessage;

    public RadioAgent(SettingsStore store, RadioApiClient api, MediaCache cache, AudioEngine audio,
        PrayerSilenceService silence, AppUpdateService updater, AppPaths paths)
    {
        _store = store; _api = api; _cache = cache; _audio = audio; _silence = silence; _updater = updater; _paths = paths;
        _audio.PlaybackChanged += OnPlaybackChanged;
        // A silence status change republishes with the current message unchanged.
        _silence.StatusChanged += _ => Publish();
    }

    public event Action<AgentStatus>? StatusChanged;

    public async Task StartAsync(DeviceSettings settings)
    {
        _settings = settings;
        // Silence is asserted first, so nothing plays before the prayer schedule is checked.
        await _silence.StartAsync(settings);
        _snapshot = await _cache.LoadActiveAsync();
        if (_snapshot is not null)
        {
            _audio.Start(_snapshot, settings);
            _cache.SetPlayingSnapshot(_snapshot);
        }
        Publish(_snapshot is null ? "Yayın listesi bekleniyor" : "Önbellekteki yayın çalıyor");
        // Fire-and-forget; RunCycleAsync catches and logs its own failures, so the loop only ends
        // on cancellation.
        _ = RunAsync(_lifetime.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await RunCycleAsync(forceSync: false);
            // WaitAsync returns false on timeout and true when woken; either way the next round
            // runs. Only cancellation leaves the loop.
            try { await _wake.WaitAsync(HeartbeatInterval, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Registers, reports, sends a heartbeat and runs its commands, then syncs now as well.
    /// </summary>
    public Task SyncNowAsync() => RunCycleAsync(forceSync: true);

    private async Task RunCycleAsync(bool forceSync)
    {
        var cancellationToken = _lifetime.Token;
        try
        {
            // If the agent is disposed while waiting, the round is skipped without ever holding
            // the lock.
            await _cycleLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) { return; }
        try
        {
            try
            {
                await CycleAsync(forceSync, cancellationToken);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && _settings.DeviceToken is not null)
            {
                // The server no longer knows this device: drop the registration and register again now.
                await ChangeSettingsAsync(settings => settings with { DeviceId = null, DeviceToken = null, BranchId = null });
                Publish("Cihaz sunucuda bulunamadı; yeni kurulum kodu alınıyor");
                // Wake lets the loop start the re-registration round as soon as this round
                // releases the cycle lock.
                Wake();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _paths.AppendLog($"Server round failed: {ex}");
            Publish($"Sunucuya ulaşılamadı; mevcut yayın sürüyor: {ex.Message}");
        }
        finally
        {
            _cycleLock.Release();
        }
    }

    private async Task CycleAsync(bool forceSync, CancellationToken cancellationToken)
    {
        // Without a server address nothing is contacted, and audio is left as it is.
        if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
        {
            Publish("Sunucu adresi girilmedi; önbellekteki yayın sürüyor");
            return;
        }
        if (_settings.DeviceToken is null)
        {
            var registration = await _api.RegisterAsync(_settings, AppUpdateService.CurrentVersion, cancellationToken);
            await ChangeSettingsAsync(settings => settings with
            {
                DeviceId = registration.DeviceId, DeviceToken = registration.DeviceToken, BranchId = registration.BranchId
            });
        }
        // The result of an earlier update is acknowledged before the heartbeat. It is also stored
        // in _commandResults, so if the server queues that command id again it is only
        // acknowledged, not run again.
        if (await _updater.ReadPendingResultAsync() is { } update)
        {
            await _api.AcknowledgeCommandAsync(_settings, update.CommandId, update.Status, update.Message, cancellationToken);
            _updater.ClearPending();
            _commandResults[update.CommandId] = (update.Status, update.Message);
        }

        var heartbeat = await _api.SendHeartbeatAsync(_settings, CreateReport(), cancellationToken);
        // The branch reported by the server overrides the saved one, and the change is saved at
        // once.
        if (heartbeat.BranchId != _settings.BranchId)
            await ChangeSettingsAsync(settings => settings with { BranchId = heartbeat.BranchId });
        foreach (var command in heartbeat.Commands ?? [])
        {
            // Results are kept in memory only, so the once-per-id rule holds for this process. The
            // acknowledgement is repeated every time the server sends the id.
            if (!_commandResults.TryGetValue(command.Id, out var result))
                _commandResults[command.Id] = result = await RunCommandAsync(command, cancellationToken);
            await _api.AcknowledgeCommandAsync(_settings, command.Id, result.Status, result.Message, cancellationToken);
        }

        // Until approval the round stops here, so no branch check or sync happens for an
        // unapproved device.
        if (heartbeat.Status == "pending" || heartbeat.BranchId is null)
        {
            // The first round after approval syncs at once.
            _nextSyncAt = 0;
            Publish($"Cihaz kodu {_settings.DeviceId}: merkez onayı bekleniyor");
            return;
        }
        if (!heartbeat.BranchIsActive)
        {
            // Stop is called only on the active-to-inactive change; later inactive heartbeats only
            // republish.
            if (_branchIsActive) _audio.Stop();
            _branchIsActive = false;
            Publish("Şube pasif; yayın durduruldu");
            return;
        }
        if (!_branchIsActive)
        {
            _branchIsActive = true;
            // On reactivation, playback resumes from the current snapshot; with no snapshot
            // nothing starts here.
            if (_snapshot is not null) _audio.Start(_snapshot, _settings);
        }
        if (forceSync || Environment.TickCount64 >= _nextSyncAt)
            await SyncAsync(cancellationToken);
        else
            Publish(_syncMessage ?? "Sunucuya bağlı");
    }

    private async Task SyncAsync(CancellationToken cancellationToken)
    {
        // The deadline moves before the attempt, so a failed sync also waits the full interval
        // unless a sync is forced.
        _nextSyncAt = Environment.TickCount64 + (long)SyncInterval.TotalMilliseconds;
        Publish("Yayın listesi eşitleniyor…");
        try
        {
            var playback = await _api.GetPlaybackAsync(_settings, cancellationToken);
            var snapshot = await _cache.PrepareAsync(playback, cancellationToken);
            // The snapshot is prepared and activated before _snapshot and the audio switch over. A
            // failure in either step leaves the old playlist playing.
            await _cache.ActivateAsync(snapshot, cancellationToken);
            _snapshot = snapshot;
            _audio.UpdatePlaylist(snapshot, _settings);
            _cache.SetPlayingSnapshot(snapshot, _audio.CurrentItemPath);
            _lastSuccessfulSync = DateTimeOffset.Now;
            Publish(_syncMessage = $"Eşitlendi: {snapshot.MusicItems.Count} müzik, {snapshot.AnnouncementItems.Count} anons");
        }
        catch (Exception ex) when (ex is not OperationCanceledException &&
            (ex as HttpRequestException)?.StatusCode != HttpStatusCode.Unauthorized)
        {
            _paths.AppendLog($"Sync failed: {ex}");
            Publish(_syncMessage = $"Eşitleme başarısız; mevcut yayın sürüyor: {ex.Message}");
        }
    }

    private async Task<(string Status, string Message)> RunCommandAsync(RemoteCommand command, CancellationToken cancellationToken)
    {
        var payload = command.Payload ?? new Dictionary<string, JsonElement>();
        // branch_id counts only when it is a JSON number that fits Int32; a string, a fraction or
        // a missing value gives null.
        int? commandBranchId = payload.GetValueOrDefault("branch_id") is { ValueKind: JsonValueKind.Number } branch &&
            branch.TryGetInt32(out var branchId) ? branchId : null;
        // Expiry is checked before the branch check, so an expired command is refused regardless
        // of its branch.
        if (command.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
            return ("refused", "Komutun süresi dolmuş.");
        // The third argument tells the policy whether this is a prayer-location command.
        if (!PrayerSchedulePolicy.CanApplyCommand(_settings.BranchId, commandBranchId, command.Type == "set_prayer_location"))
            return ("refused", "Komut bu cihazın şubesine ait değil.");
        try
        {
            switch (command.Type)
            {
                case "set_volume":
                    // A numeric value is clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0; a missing
                    // or non-numeric value keeps the current volume.
                    double Volume(string name, double current) =>
                        payload.GetValueOrDefault(name) is { ValueKind: JsonValueKind.Number } value ? Math.Clamp(value.GetDouble(), 0, 1) : current;
                    var volumes = await ChangeSettingsAsync(settings => settings with
                    {
                        MusicVolume = Volume("music_volume", settings.MusicVolume),
                        AnnouncementVolume = Volume("announcement_volume", settings.AnnouncementVolume)
                    });
                    // Audio receives the values as saved, not the raw payload.
                    _audio.SetVolumes(volumes.MusicVolume, volumes.AnnouncementVolume);
                    return ("done", $"Ses: müzik {volumes.MusicVolume:0.##}, anons {volumes.AnnouncementVolume:0.##}");
                case "set_prayer_location":
                    // A missing or non-string province becomes empty after trimming, which makes
                    // the command fail.
                    var province = payload.GetValueOrDefault("province") is { ValueKind: JsonValueKind.String } p ? p.GetString()!.Trim() : "";
                    var district = payload.GetValueOrDefault("district") is { ValueKind: JsonValueKind.String } d ? d.GetString()!.Trim() : "";
                    if (province.Length == 0 || district.Length == 0)
                        return ("failed", "İl ve ilçe gerekli.");
                    // Setting a location through a command also turns prayer silence on.
                    await UpdatePrayerSettingsAsync(true, province, district);
                    return ("done", $"Ezan konumu: {district} / {province}");
                case "clear_cache":
                    var removed = await _cache.ClearInactiveAsync(cancellationToken);
                    return ("done", $"{removed} kullanılmayan dosya silindi.");
                case "update_app":
                    await _updater.InstallAsync(command, _api, cancellationToken);
                    // "done" here only means that InstallAsync returned without throwing.
                    return ("done", "Güncelleme başlatıldı.");
                default:
                    return ("failed", $"Bilinmeyen komut: {command.Type}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _paths.AppendLog($"Command {command.Id} ({command.Type}) failed: {ex}");
            return ("failed", ex.Message);
        }
    }

    public async Task<DeviceSettings> UpdateConnectionSettingsAsync(string apiBaseUrl, string deviceName)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Sunucu adresi http:// veya https:// ile başlayan tam bir adres olmalı.");
        // The addresses are compared as exact strings. Any difference, even a trailing slash,
        // clears the device id, token and branch, so the next round registers anew.
        var settings = await ChangeSettingsAsync(settings => settings.ApiBaseUrl == apiBaseUrl
            ? settings with { DeviceName = deviceName.Trim() }
            : settings with { ApiBaseUrl = apiBaseUrl, DeviceName = deviceName.Trim(), DeviceId = null, DeviceToken = null, BranchId = null });
        // The deadline is reset and the loop woken, so the next round runs now and syncs.
        _nextSyncAt = 0;
        Wake();
        return settings;
    }

    public async Task UpdatePrayerSettingsAsync(bool enabled, string province, string district)
    {
        var settings = await ChangeSettingsAsync(settings => settings with
        {
            PrayerSilenceEnabled = enabled, PrayerProvince = province, PrayerDistrict = district
        });
        // The silence service receives the settings exactly as they were saved.
        await _silence.UpdateSettingsAsync(settings);
    }

    public Task TestPrayerSilenceAsync() => _silence.TestSilenceAsync();

    public void TogglePlayback() => _audio.TogglePause();

    public void SkipCurrentItem() => _audio.Skip();

    /// <summary>
    /// Playback hears a slider at once; UpdateVolumesAsync saves the final value.
    /// </summary>
    public void ApplyVolumesImmediately(double musicVolume, double announcementVolume) =>
        _audio.SetVolumes(musicVolume, announcementVolume);

    public async Task UpdateVolumesAsync(double musicVolume, double announcementVolume)
    {
        var settings = await ChangeSettingsAsync(settings => settings with
        {
            MusicVolume = Math.Clamp(musicVolume, 0, 1), AnnouncementVolume = Math.Clamp(announcementVolume, 0, 1)
        });
        // The clamped, saved volumes are applied, overriding any unsaved slider value.
        _audio.SetVolumes(settings.MusicVolume, settings.AnnouncementVolume);
    }

    /// <summary>
    /// Saves first, so a failed save leaves the settings in use unchanged.
    /// </summary>
    private async Task<DeviceSettings> ChangeSettingsAsync(Func<DeviceSettings, DeviceSettings> change)
    {
        // The change runs on the current settings under the lock. If SaveAsync throws, _settings
        // is untouched and the exception reaches the caller. Publish runs outside the lock.
        DeviceSettings changed;
        await _settingsLock.WaitAsync();
        try
        {
            changed = change(_settings);
            await _store.SaveAsync(changed);
            _settings = changed;
        }
        finally
        {
            _settingsLock.Release();
        }
        Publish();
        return changed;
    }

    private void Wake()
    {
        // The count is at most one, so a wake that is already pending is enough.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Raised by the audio engine. A new LastPlaybackErrorAt publishes the error text; otherwise
    /// only the status is refreshed and the previous message is kept.
    /// </summary>
    private void OnPlaybackChanged(AudioPlaybackState state)
    {
        _playback = state;
        if (_audio.LastPlaybackErrorAt is { } errorAt && errorAt != _reportedPlaybackErrorAt)
        {
            _reportedPlaybackErrorAt = errorAt;
            Publish($"Oynatma sorunu: {_audio.LastPlaybackError}");
        }
        else
        {
            Publish();
        }
    }

    /// <summary>
    /// Reports broadcasting only when the branch is active and audio has an item. Paused defaults
    /// to false when there is no playback state yet.
    /// </summary>
    private object CreateReport()
    {
        var playback = _playback;
        var prayer = _silence.Status;
        return new
        {
            app_version = AppUpdateService.CurrentVersion,
            device_name = _settings.DeviceName,
            now_playing = playback?.Name,
            now_playing_category = playback?.Category,
            is_paused = playback?.IsPaused ?? false,
            is_broadcasting = _branchIsActive && _audio.HasActiveItem,
            music_volume = _settings.MusicVolume,
            announcement_volume = _settings.AnnouncementVolume,
            is_prayer_silenced = prayer.IsSilenced,
            prayer_silence_message = prayer.Message,
            prayer_province = _settings.PrayerProvince,
            prayer_district = _settings.PrayerDistrict,
            snapshot_revision = _snapshot?.Revision,
            last_successful_sync = _lastSuccessfulSync,
            last_playback_error = _audio.LastPlaybackError
        };
    }

    /// <summary>
    /// A null message keeps the previous one. Empty playback names or categories become null, and
    /// songs until announcement defaults to 5 before any playback state exists.
    /// </summary>
    private void Publish(string? message = null)
    {
        AgentStatus status;
        lock (_statusLock)
        {
            if (message is not null) _message = message;
            var settings = _settings;
            var playback = _playback;
            var prayer = _silence.Status;
            status = new AgentStatus(
                _message,
                string.IsNullOrEmpty(playback?.Name) ? null : playback.Name,
                _lastSuccessfulSync,
                settings.DeviceId,
                string.IsNullOrEmpty(playback?.Category) ? null : playback.Category,
                playback?.IsPaused ?? false,
                playback?.SongsUntilAnnouncement ?? 5,
                _snapshot?.MusicItems.Select(item => item.Name).ToArray(),
                _snapshot?.AnnouncementItems.Select(item => item.Name).ToArray(),
                settings.MusicVolume,
                settings.AnnouncementVolume,
                prayer.IsSilenced,
                prayer.Message,
                settings.PrayerSilenceEnabled,
                settings.PrayerProvince,
                settings.PrayerDistrict);
        }
        // Raised outside the lock: MainWindow waits on its dispatcher inside the handler.
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        // Cancellation comes first, so the loop and any pending lock waits end before the services
        // they use are disposed.
        _lifetime.Cancel();
        _audio.Dispose();
        _silence.Dispose();
        _api.Dispose();
    }
}
