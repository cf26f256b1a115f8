/*
 * Drives an AudioEngine with cached snapshots and records every state it raises through
 * PlaybackChanged, so each test can wait for a particular state and then check the whole recorded
 * sequence. xUnit builds a new class instance per test, so each test gets its own engine, paths
 * and state list.
 */
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;

namespace SelriRix.Radio.Tests;

public sealed class AudioEngineTests
{
    private readonly List<AudioPlaybackState> _states = new();
    private readonly AppPaths _paths = StandInServers.NewPaths();
    private readonly AudioEngine _audio;

    public AudioEngineTests()
    {
        _audio = new AudioEngine(_paths);
        // The list is locked on every write here and on every read below, so the waits and
        // assertions never see it mid-update.
        _audio.PlaybackChanged += state => { lock (_states) _states.Add(state); };
    }

    /// <summary>
    /// Polls through StandInServers.Eventually until a recorded state matches; LastOrDefault yields
    /// the newest match, or null while nothing matches yet.
    /// </summary>
    private Task<AudioPlaybackState> WaitForAsync(Func<AudioPlaybackState, bool> match) =>
        StandInServers.Eventually(() => { lock (_states) return _states.LastOrDefault(match); });

    [Fact]
    public async Task AnAnnouncementFollowsEveryFifthSong()
    {
        var music = StandInServers.CachedItems(_paths, "music", 1000, "M1", "M2", "M3", "M4", "M5", "M6");
        var announcements = StandInServers.CachedItems(_paths, "announcement", 1000, "A1");
        _audio.Start(new CachedRadioSnapshot(1, DateTimeOffset.UtcNow, 300, music, announcements), new DeviceSettings());

        await WaitForAsync(state => state.Name == "M6");
        _audio.Stop();
        List<AudioPlaybackState> played;
        // Unnamed states are dropped, leaving only items that played; with six songs and one
        // announcement the order M1 to M5, A1, M6 shows the announcement placed after the fifth
        // song.
        lock (_states) played = _states.Where(state => state.Name != "").ToList();
        Assert.Equal(["M1", "M2", "M3", "M4", "M5", "A1", "M6"], played.Select(state => state.Name));
        // The countdown falls from 4 to 0 across the first five songs, so the fifth song reports 0
        // just before the announcement plays.
        Assert.Equal([4, 3, 2, 1, 0], played.Take(5).Select(state => state.SongsUntilAnnouncement));
        Assert.Equal("announcement", played[5].Category);
    }

    [Fact]
    public async Task PauseSkipAndMissingFiles()
    {
        var music = StandInServers.CachedItems(_paths, "music", 3000, "missing", "M1", "M2");
        _audio.Start(new CachedRadioSnapshot(1, DateTimeOffset.UtcNow, 300, music, []), new DeviceSettings());

        await WaitForAsync(state => state.Name == "M1");
        // The unplayable first item is expected to be passed over, with its name left in
        // LastPlaybackError while M1 plays.
        Assert.Contains("missing", _audio.LastPlaybackError);
        Assert.True(_audio.TogglePause());
        await WaitForAsync(state => state.Name == "M1" && state.IsPaused);
        // After this wait, the newest state must still be paused M1, which shows that pausing
        // holds the item instead of letting the queue move on.
        await Task.Delay(1500);
        lock (_states) Assert.Equal("M1", _states[^1].Name);
        _audio.TogglePause();
        await WaitForAsync(state => state.Name == "M1" && !state.IsPaused);
        _audio.Skip();
        await WaitForAsync(state => state.Name == "M2");
        _audio.Dispose();
    }
}
