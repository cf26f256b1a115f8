using System.Net.Http.Json;
using System.Text.Json;
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;
using SelriRix.Radio.StandIns;

namespace SelriRix.Radio.Tests;

/// <summary>
/// The radio-server and Diyanet stand-ins, started once on 127.0.0.1, with the admin calls a test
/// makes as the central office would. Each test takes its own branch.
/// </summary>
public sealed class StandInServers : IAsyncLifetime
{
    private readonly HttpClient _admin = new();
    private int _lastBranch = 100;

    public RadioServerStandIn Radio { get; private set; } = null!;
    public DiyanetStandIn Diyanet { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Radio = await RadioServerStandIn.StartAsync();
        Diyanet = await DiyanetStandIn.StartAsync();
        _admin.BaseAddress = new Uri(Radio.BaseUrl + "/");
    }

    public async Task DisposeAsync()
    {
        _admin.Dispose();
        await Radio.DisposeAsync();
        await Diyanet.DisposeAsync();
    }

    public int NewBranch() => Interlocked.Increment(ref _lastBranch);

    /// <summary>
    /// Gives the new items' ids as music_item_ids and announcement_item_ids.
    /// </summary>
    public Task<JsonElement> SetPlaybackAsync(int branchId, string[] music, string[] announcements) =>
        AdminAsync(HttpMethod.Post, $"admin/branches/{branchId}/playback", new { music, announcements, duration_ms = 1000 });

    public Task ApproveAsync(int deviceId, int branchId) =>
        AdminAsync(HttpMethod.Post, $"admin/devices/{deviceId}/approve", new { branch_id = branchId });

    public Task SetBranchActiveAsync(int branchId, bool active) =>
        AdminAsync(HttpMethod.Post, $"admin/branches/{branchId}/active", new { active });

    public Task ForgetAsync(int deviceId) => AdminAsync(HttpMethod.Delete, $"admin/devices/{deviceId}");

    public async Task<string> QueueCommandAsync(int deviceId, string type, object payload, DateTimeOffset? expiresAt = null)
    {
        var reply = await AdminAsync(HttpMethod.Post, $"admin/devices/{deviceId}/commands", new { type, payload, expires_at = expiresAt });
        return reply.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The acknowledgement the server keeps for a command: its status and message.
    /// </summary>
    public async Task<(string Status, string Message)> AckAsync(string commandId)
    {
        var acks = await AdminAsync(HttpMethod.Get, "admin/acks");
        var ack = acks.EnumerateArray().Single(row => row.GetProperty("command_id").GetString() == commandId);
        return (ack.GetProperty("status").GetString()!, ack.GetProperty("message").GetString()!);
    }

    private async Task<JsonElement> AdminAsync(HttpMethod method, string route, object? body = null)
    {
        using var request = new HttpRequestMessage(method, route) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await _admin.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// An HttpClient whose requests all go to a closed port, as when Diyanet can't be reached.
    /// </summary>
    public static HttpClient Unreachable() => new(new LoopbackRedirectHandler(new Uri("http://127.0.0.1:9")));

    public static AppPaths NewPaths() =>
        new(Path.Combine(Path.GetTempPath(), "selririx-tests", Guid.NewGuid().ToString("N")));

    public static async Task<T> Eventually<T>(Func<T?> probe, int seconds = 20) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (probe() is { } found) return found;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected state did not come in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Writes WAV files into the cache as a snapshot's items; a name starting "missing" gets none.
    /// </summary>
    public static CachedAudioItem[] CachedItems(AppPaths paths, string category, int milliseconds, params string[] names) => names
        .Select((name, index) =>
        {
            var path = Path.Combine(paths.Cache, $"{category}-{index}.wav");
            if (!name.StartsWith("missing")) File.WriteAllBytes(path, RadioServerStandIn.CreateWav(milliseconds));
            return new CachedAudioItem(index + 1, category, name, "http://127.0.0.1/" + name, path, milliseconds, index + 1);
        })
        .ToArray();
}

[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<StandInServers>;

/// <summary>
/// The agent as App joins it, with the Diyanet calls sent to the stand-in.
/// </summary>
public sealed class AgentRig : IDisposable
{
    private readonly List<AgentStatus> _statuses = new();

    public AgentRig(StandInServers servers)
    {
        Paths = StandInServers.NewPaths();
        Store = new SettingsStore(Paths);
        var api = new RadioApiClient();
        var audio = new AudioEngine(Paths);
        Agent = new RadioAgent(Store, api, new MediaCache(Paths, api), audio,
            new PrayerSilenceService(Paths, audio, servers.Diyanet.CreateClient()), new AppUpdateService(Paths), Paths);
        Agent.StatusChanged += status => { lock (_statuses) _statuses.Add(status); };
        Settings = new DeviceSettings
        {
            ApiBaseUrl = servers.Radio.BaseUrl, DeviceName = "Test kasası",
            PrayerSilenceEnabled = true, PrayerProvince = "İSTANBUL", PrayerDistrict = "KADIKÖY"
        };
    }

    public AppPaths Paths { get; }
    public SettingsStore Store { get; }
    public RadioAgent Agent { get; }
    public DeviceSettings Settings { get; }

    public Task<AgentStatus> WaitForAsync(Func<AgentStatus, bool> match) =>
        StandInServers.Eventually(() => { lock (_statuses) return _statuses.FirstOrDefault(match); });

    /// <summary>
    /// Starts the agent and gives the device id it registered, waiting for central approval.
    /// </summary>
    public async Task<int> StartPendingAsync()
    {
        await Agent.StartAsync(Settings);
        var pending = await WaitForAsync(status => status.Message.Contains("merkez onayı bekleniyor"));
        return pending.DeviceId!.Value;
    }

    public void Dispose() => Agent.Dispose();
}
