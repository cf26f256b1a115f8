/*
 * Plays cached music and announcement files through one MediaPlayer in a background loop,
 * inserting one announcement after every five finished songs. Start builds a cancellation source
 * and launches the loop, Stop cancels it and resets all playback state, and the remaining public
 * methods adjust volume, mute, pause or skip the item now playing. PlayFileAsync hands each item
 * to the player and waits on a TaskCompletionSource that the end event, the failure event, Skip,
 * the watchdog or cancellation resolves. Failed or missing files are blocked from replay for 60
 * seconds, and every state change is raised through PlaybackChanged.
 */
using System.IO;
using System.Windows.Media;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

public sealed class AudioEngine : IDisposable, IPrayerAudio
{
    private const int SongsPerAnnouncement = 5;
    private readonly MediaPlayer _player;
    /// <summary>
    /// Guards the current item, its completion source, the pause flag and player calls that arrive
    /// from UI callers while the loop is running.
    /// </summary>
    private readonly object _playbackLock;
    /// <summary>
    /// Keyed case-insensitively by local path; each value is an Environment.TickCount64 deadline in
    /// milliseconds before which that file is skipped.
    /// </summary>
    private readonly Dictionary<string, long> _retryAfter;
    private AppPaths _paths;
    private PlaybackQueue _queue;
    private CancellationTokenSource? _playbackCancellation;
    private TaskCompletionSource? _currentCompletion;
    private CachedAudioItem? _currentItem;
    private int _songsSinceAnnouncement;
    private bool _isPaused;
    private bool _isPrayerSilenced;
    private bool _currentItemFailed;
    private double _musicVolume;
    private double _announcementVolume;
    /// <summary>Last playback error, for surfacing in UI without tailing the log file.</summary>
    public string? LastPlaybackError { get; private set; }
    public DateTimeOffset? LastPlaybackErrorAt { get; private set; }

    public event Action<AudioPlaybackState>? PlaybackChanged;
    public AudioEngine(AppPaths paths)
    {
        _paths = paths;
        _player = new MediaPlayer();
        _playbackLock = new object();
        _queue = new PlaybackQueue();
        _musicVolume = .70;
        _announcementVolume = 1; _retryAfter = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }
    // Oynatma motorunun o an oynatabilir/oynattığı bir öğesi var mı?
    public bool HasActiveItem => _currentItem is not null && !_currentItemFailed;

    // Şu an oynayan dosya yolu.
    public string? CurrentItemPath => _currentItem?.LocalPath;

    private void ReportPlaybackError(string message)
    {
        LastPlaybackError = message;
        LastPlaybackErrorAt = DateTimeOffset.UtcNow;
        _paths.AppendLog(message);
    }
    public void Start(CachedRadioSnapshot snapshot, DeviceSettings settings)
    {
        // Stopping first cancels any earlier loop, so only one loop drives the player at a time.
        Stop();

        _musicVolume = Math.Clamp(settings.MusicVolume, 0, 1);
        _announcementVolume = Math.Clamp(settings.AnnouncementVolume, 0, 1);
        _queue.Update(snapshot);
        _playbackCancellation = new CancellationTokenSource();
        // Fire-and-forget; errors are handled inside RunLoopSafelyAsync rather than by the caller.
        _ = RunLoopSafelyAsync(_playbackCancellation.Token);
    }
    public void UpdatePlaylist(CachedRadioSnapshot snapshot, DeviceSettings settings)
    {
        // With no live loop, for example before the first Start or after Stop, the call falls back
        // to a full Start instead of only swapping the queue.
        if (_playbackCancellation is null || _playbackCancellation.IsCancellationRequested)
        {
            Start(snapshot, settings);
            return;
        }

        _queue.Update(snapshot);
        SetVolumes(settings.MusicVolume, settings.AnnouncementVolume);
    }
    public void SetVolumes(double musicVolume, double announcementVolume)
    {
        lock (_playbackLock)
        {
            _musicVolume = Math.Clamp(musicVolume, 0, 1);
            _announcementVolume = Math.Clamp(announcementVolume, 0, 1);
            if (_currentItem is not null)
            {
                _player.Volume = VolumeFor(_currentItem);
            }
        }
    }

    // Ezan sırasında radyo sesini kısar.
    public void SetPrayerSilenced(bool isSilenced)
    {
        lock (_playbackLock)
        {
            _isPrayerSilenced = isSilenced;
            // Muting is applied together with a zero volume from VolumeFor.
            _player.IsMuted = isSilenced;
            if (_currentItem is not null)
            {
                _player.Volume = VolumeFor(_currentItem);
            }
        }
    }
    public void Stop()
    {
        // Cancelling ends the loop and the delays it awaits; the completion source is also
        // cancelled below so a pending PlayFileAsync wakes up.
        _playbackCancellation?.Cancel();
        _playbackCancellation?.Dispose();
        _playbackCancellation = null;
        _queue.Clear();
        _songsSinceAnnouncement = 0;
        lock (_playbackLock)
        {
            _currentCompletion?.TrySetCanceled();
            _currentCompletion = null;
            _currentItem = null;
            _isPaused = false;
        }
        _player.Stop();
        _player.Close();
        // Empty name and category signal to listeners that nothing is playing, with the full five
        // songs left before an announcement.
        PlaybackChanged?.Invoke(new AudioPlaybackState("", "", false, SongsPerAnnouncement));
    }
    public bool TogglePause()
    {
        AudioPlaybackState? state = null;
        lock (_playbackLock)
        {
            if (_currentItem is null)
            {
                // Returns false when nothing is loaded, so the caller can tell that nothing was
                // toggled.
                return false;
            }
            _isPaused = !_isPaused;
            if (_isPaused)
            {
                _player.Pause();
            }
            else
            {
                _player.Play();
            }
            state = CreateState(_currentItem);
        }

        if (state is not null)
        {
            // Raised outside the lock so handlers cannot run while it is held.
            PlaybackChanged?.Invoke(state);
        }
        return true;
    }
    public void Skip()
    {
        lock (_playbackLock)
        {
            // Resolving the completion as a normal result makes PlayFileAsync finish the item and
            // the loop move on to the next one.
            _currentCompletion?.TrySetResult();
        }
    }

    // Döngüdeki hata loglanır ve döngü 5 saniye sonra yeniden başlatılır.
    private async Task RunLoopSafelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RunLoopAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stop/Start tarafından iptal edildi; normal.
        }
        catch (Exception exception)
        {
            ReportPlaybackError($"Audio loop failed: {exception.Message}");
            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The restart reuses the same token, so a Stop during this wait prevents it;
                    // the new loop runs detached from this call.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        _ = RunLoopSafelyAsync(cancellationToken);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
            }
        }
    }
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            CachedAudioItem? music = _queue.NextMusic();
            if (music is null)
            {
                // An empty queue is polled every five seconds until the snapshot supplies music.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                continue;
            }

            await PlayFileAsync(music, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            _songsSinceAnnouncement++;
            // The counter rises only after a song finishes, so the fifth finished song triggers an
            // announcement; it resets only if one actually played, otherwise the next song checks
            // again.
            if (_queue.HasAnnouncements && _songsSinceAnnouncement >= SongsPerAnnouncement)
            {
                CachedAudioItem? announcement = _queue.NextAnnouncement();
                if (announcement is not null)
                {
                    await PlayFileAsync(announcement, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    _songsSinceAnnouncement = 0;
                }
            }
        }
    }
    private async Task PlayFileAsync(CachedAudioItem item, CancellationToken cancellationToken)
    {
        // File may have been dropped/quarantined since the snapshot was built — skip, don't crash.
        // Başarısız olan dosya bir süre yeniden denenmez; bekleme, sonsuz "hızlı pasla"
        // döngüsünü engeller.
        if (!_retryAfter.TryGetValue(item.LocalPath, out long retryAfter) || retryAfter - Environment.TickCount64 is <= 0 or > 60_000)
        {
            if (!File.Exists(item.LocalPath))
            {
                ReportPlaybackError($"Audio file missing: {item.Name}");
                _retryAfter[item.LocalPath] = Environment.TickCount64 + 60_000;
                // The one-second pause keeps a queue of missing files from spinning the loop.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                return;
            }
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler ended = (_, _) =>
            {
                // A clean end lifts any earlier block on this path.
                _retryAfter.Remove(item.LocalPath);
                completion.TrySetResult();
            };
            EventHandler<ExceptionEventArgs> failed = (_, args) =>
            {
                // Marks the item failed so HasActiveItem reports false until the next item starts.
                _currentItemFailed = true;
                _retryAfter[item.LocalPath] = Environment.TickCount64 + 60_000;
                ReportPlaybackError($"Audio decode failed: {item.Name} ({args.ErrorException.Message})");
                completion.TrySetResult();
            };
            _player.MediaEnded += ended;
            _player.MediaFailed += failed;
            using CancellationTokenRegistration registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (_playbackLock)
                {
                    _currentCompletion = completion;
                    _currentItem = item;
                    _currentItemFailed = false;
                    _isPaused = false;
                    // Ezan sırasında oynatıcı sessize alınır.
                    _player.IsMuted = _isPrayerSilenced;
                    _player.Volume = VolumeFor(item);
                    _player.Open(new Uri(item.LocalPath, UriKind.Absolute));
                    _player.Play();
                }
                PlaybackChanged?.Invoke(CreateState(item));
                // Timeout scales with the file: DurationMs + 60 s margin.
                // Stalled positions still fail over at 45 s.
                TimeSpan previousWatchdogPosition = TimeSpan.Zero;
                long lastProgressTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                TimeSpan playedFor = TimeSpan.Zero;
                // Example: a 180000 ms item gets a 240 s limit, which is 120 unpaused two-second
                // ticks; an item with no known duration gets 24 hours.
                TimeSpan watchdogLimit = item.DurationMs is > 0 ? TimeSpan.FromMilliseconds(item.DurationMs.Value) + TimeSpan.FromSeconds(60) : TimeSpan.FromHours(24);
                while (!completion.Task.IsCompleted)
                {
                    // Wakes every two seconds to check progress unless the item finishes first.
                    Task ticked = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(2), cancellationToken));
                    if (ticked == completion.Task)
                    {
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (_isPaused)
                    {
                        // Time spent paused does not count as a stall and does not add to
                        // playedFor.
                        lastProgressTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                        continue;
                    }
                    playedFor += TimeSpan.FromSeconds(2);
                    TimeSpan position = _player.Position;
                    if (position != previousWatchdogPosition)
                    {
                        previousWatchdogPosition = position;
                        lastProgressTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    }
                    // The item is kept while its position moved within the last 45 seconds and
                    // unpaused play time is within the limit; otherwise it is blocked for 60
                    // seconds and abandoned.
                    if (System.Diagnostics.Stopwatch.GetElapsedTime(lastProgressTimestamp) <= TimeSpan.FromSeconds(45) && playedFor <= watchdogLimit)
                    {
                        continue;
                    }
                    _currentItemFailed = true;
                    _retryAfter[item.LocalPath] = Environment.TickCount64 + 60_000;
                    ReportPlaybackError($"Audio watchdog skipped a stalled item: {item.Name}");
                    completion.TrySetResult();
                }
                await completion.Task;
                // An item that ended or failed under a second in is followed by a one-second pause
                // before the next attempt.
                if (_player.Position < TimeSpan.FromSeconds(1))
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
            }
            finally
            {
                _player.MediaEnded -= ended;
                _player.MediaFailed -= failed;
                lock (_playbackLock)
                {
                    // Cleans up only if this call still owns the player; after Stop or a newer
                    // item the fields belong to someone else.
                    if (ReferenceEquals(_currentCompletion, completion))
                    {
                        _player.Stop();
                        _player.Close();
                        _currentCompletion = null;
                        _currentItem = null;
                        _isPaused = false;
                    }
                }
            }
        }
        else
        {
            // A blocked file is passed over after one second instead of at once.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }
    private AudioPlaybackState CreateState(CachedAudioItem item)
    {
        // During music this counts songs left before the announcement: with two songs already
        // finished, the third song shows 5 - 2 - 1 = 2.
        int next = item.Category == "announcement"
            ? SongsPerAnnouncement
            : Math.Max(0, SongsPerAnnouncement - _songsSinceAnnouncement - 1);
        return new AudioPlaybackState(item.Name, item.Category, _isPaused, next);
    }
    /// <summary>
    /// Silencing for prayer overrides both volumes with zero.
    /// </summary>
    private double VolumeFor(CachedAudioItem item) => _isPrayerSilenced ? 0 : item.Category == "announcement" ? _announcementVolume : _musicVolume;
    public void Dispose() => Stop();
}
