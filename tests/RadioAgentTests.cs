/*
 * Runs a RadioAgent through AgentRig against the shared servers. It covers registration and
 * approval, syncing a branch's lists into playback, registering again after the server forgets the
 * device, running queued commands, and reporting pending app updates. SyncNowAsync drives each
 * exchange with the server, while WaitForAsync polls the agent's status, because playback and
 * status changes may show up after the sync returns.
 */
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;

namespace SelriRix.Radio.Tests;

[Collection("servers")]
public sealed class RadioAgentTests(StandInServers servers)
{
    [Fact]
    public async Task NewDeviceWaitsForApprovalThenPlaysSyncedMusicUntilItsBranchIsInactive()
    {
        using var rig = new AgentRig(servers);
        // The device is registered but not yet approved, and its id must already be saved in
        // settings.
        var deviceId = await rig.StartPendingAsync();
        Assert.Equal(deviceId, (await rig.Store.LoadAsync()).DeviceId);

        var branch = servers.NewBranch();
        await servers.SetPlaybackAsync(branch, ["Şarkı 1", "Şarkı 2"], ["Anons 1"]);
        // Playback is set before approval, so the first sync after approval sees both lists.
        await servers.ApproveAsync(deviceId, branch);
        await rig.Agent.SyncNowAsync();

        // Waiting for a music item and a recorded successful sync ensures the status reflects this
        // branch's synced lists.
        var playing = await rig.WaitForAsync(status => status.NowPlayingCategory == "music" && status.LastSuccessfulSync is not null);
        Assert.Equal("Şarkı 1", playing.NowPlaying);
        Assert.Equal(["Şarkı 1", "Şarkı 2"], playing.MusicItems);
        Assert.Equal(["Anons 1"], playing.AnnouncementItems);

        await servers.SetBranchActiveAsync(branch, false);
        await rig.Agent.SyncNowAsync();
        // Once the branch is inactive, playback should stop and the message should contain pasif.
        await rig.WaitForAsync(status => status.Message.Contains("pasif") && status.NowPlaying is null);
    }

    [Fact]
    public async Task ForgottenDeviceRegistersAgain()
    {
        using var rig = new AgentRig(servers);
        var deviceId = await rig.StartPendingAsync();

        // After the server forgets the device, the agent is expected first to report no DeviceId
        // and then a new, different id awaiting approval.
        await servers.ForgetAsync(deviceId);
        await rig.Agent.SyncNowAsync();

        await rig.WaitForAsync(status => status.Message.Contains("yeni kurulum kodu") && status.DeviceId is null);
        var again = await rig.WaitForAsync(status =>
            status.Message.Contains("merkez onayı bekleniyor") && status.DeviceId is { } id && id != deviceId);
        // The new id must be saved as well as shown in status.
        Assert.Equal(again.DeviceId, (await rig.Store.LoadAsync()).DeviceId);
    }

    [Fact]
    public async Task CommandsRunOnceAndAreAcknowledgedUnlessExpiredOrForAnotherBranch()
    {
        using var rig = new AgentRig(servers);
        var deviceId = await rig.StartPendingAsync();
        var branch = servers.NewBranch();
        await servers.ApproveAsync(deviceId, branch);
        // A file no item refers to gives clear_cache something to delete and to count in its
        // result text.
        File.WriteAllText(Path.Combine(rig.Paths.Cache, "eski.mp3"), "unused");

        // The five commands cover each outcome: a valid volume change for this branch, a cache
        // clear, an expired command, one for another branch (branch + 1000 cannot be this one) and
        // an unknown type.
        var volume = await servers.QueueCommandAsync(deviceId, "set_volume",
            new { music_volume = 0.3, announcement_volume = 0.6, branch_id = branch });
        var clear = await servers.QueueCommandAsync(deviceId, "clear_cache", new { });
        var expired = await servers.QueueCommandAsync(deviceId, "set_volume",
            new { music_volume = 0.1 }, DateTimeOffset.UtcNow.AddMinutes(-1));
        var otherBranch = await servers.QueueCommandAsync(deviceId, "set_volume",
            new { music_volume = 0.1, branch_id = branch + 1000 });
        var unknown = await servers.QueueCommandAsync(deviceId, "reboot", new { });
        // One sync is expected to fetch, run and acknowledge every queued command, so the acks can
        // be read right after it.
        await rig.Agent.SyncNowAsync();

        Assert.Equal("done", (await servers.AckAsync(volume)).Status);
        Assert.Equal(("done", "1 kullanılmayan dosya silindi."), await servers.AckAsync(clear));
        // Expired and wrong-branch commands are refused without running, while an unknown type
        // ends as failed.
        Assert.Equal("refused", (await servers.AckAsync(expired)).Status);
        Assert.Equal("refused", (await servers.AckAsync(otherBranch)).Status);
        Assert.Equal("failed", (await servers.AckAsync(unknown)).Status);
        Assert.False(File.Exists(Path.Combine(rig.Paths.Cache, "eski.mp3")));
        var saved = await rig.Store.LoadAsync();
        // Volumes are checked in both saved settings and live status.
        Assert.Equal((0.3, 0.6), (saved.MusicVolume, saved.AnnouncementVolume));
        await rig.WaitForAsync(status => status.MusicVolume == 0.3 && status.AnnouncementVolume == 0.6);
    }

    [Fact]
    public async Task PendingUpdateIsReportedAsDoneAfterAVersionChangeAndAsFailedWithout()
    {
        using var rig = new AgentRig(servers);
        var deviceId = await rig.StartPendingAsync();
        // The updater reads the same PendingUpdate file that the agent consumes during sync.
        var updater = new AppUpdateService(rig.Paths);

        var changed = await servers.QueueCommandAsync(deviceId, "update_app", new { });
        // The recorded version 0.0.1 differs from the running one, so the update is acknowledged
        // as done and the pending record is cleared.
        await AtomicJsonStore.WriteAsync(rig.Paths.PendingUpdate, new PendingAppUpdate(changed, "0.0.1", DateTimeOffset.UtcNow));
        await rig.Agent.SyncNowAsync();
        Assert.Equal("done", (await servers.AckAsync(changed)).Status);
        Assert.Null(await updater.ReadPendingResultAsync());

        var unchanged = await servers.QueueCommandAsync(deviceId, "update_app", new { });
        // Recording the current version means the version did not change, so the stored error text
        // is expected as the failure detail and the file is removed.
        await AtomicJsonStore.WriteAsync(rig.Paths.PendingUpdate,
            new PendingAppUpdate(unchanged, AppUpdateService.CurrentVersion, DateTimeOffset.UtcNow, "Kurulum yarıda kaldı"));
        await rig.Agent.SyncNowAsync();
        Assert.Equal(("failed", "Kurulum yarıda kaldı"), await servers.AckAsync(unchanged));
        Assert.False(File.Exists(rig.Paths.PendingUpdate));
    }
}
