// Stand-in for the central SelriRix radio server: keeps devices, branches, playlists and commands in
// memory. Used by the tests and by people trying the program by hand; not part of the program.
using System.Security.Cryptography;
using System.Text.Json;

namespace SelriRix.Radio.StandIns;

public sealed class RadioServerStandIn : IAsyncDisposable
{
    private sealed class Device
    {
        public int Id;
        public int? BranchId;
        public string Name = "", AppVersion = "", Token = "", Status = "pending";
        public JsonElement? LastReport;
    }

    private sealed class Branch { public bool Active = true; public List<Item> Music = [], Announcements = []; }
    private sealed record Item(int Id, string Category, string Name, int DurationMs);
    private sealed record Command(string Id, int DeviceId, string Type, JsonElement Payload, DateTimeOffset? ExpiresAt)
    {
        public bool Acknowledged;
    }

    // Shapes that are read from or written as JSON as they are, hence the snake_case names.
    private sealed record Ack(string command_id, int device_id, string status, string message);
    private sealed record RegisterBody(string? device_name, string? app_version);
    private sealed record AckBody(string? status, string? message);
    private sealed record ApproveBody(int branch_id);
    private sealed record ActiveBody(bool active);
    private sealed record PlaybackBody(List<string>? music, List<string>? announcements, int? duration_ms);
    private sealed record CommandBody(string? type, JsonElement? payload, DateTimeOffset? expires_at);

    private static readonly JsonElement EmptyObject = JsonSerializer.SerializeToElement(new { });

    private readonly Lock gate = new();
    private readonly Dictionary<int, Device> devices = [];
    private readonly Dictionary<int, Branch> branches = [];
    private readonly Dictionary<int, int> mediaDurations = []; // item id -> duration_ms, for /media
    private readonly List<Command> commands = [];
    private readonly List<Ack> acks = [];
    private int nextDeviceId = 1, nextItemId = 1;
    private WebApplication app = null!;

    /// <summary>The bound address, e.g. "http://127.0.0.1:41234" (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";

    public static async Task<RadioServerStandIn> StartAsync(string url = "http://127.0.0.1:0")
    {
        var standIn = new RadioServerStandIn { app = StandInHost.Create(url) };
        standIn.MapDeviceRoutes();
        standIn.MapAdminRoutes();
        await standIn.app.StartAsync();
        standIn.BaseUrl = StandInHost.BoundAddress(standIn.app);
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>A PCM WAV (mono, 8000 Hz, 16-bit) of silence lasting the given time.</summary>
    public static byte[] CreateWav(int milliseconds)
    {
        int dataLength = Math.Max(0, milliseconds) * 16; // 8000 samples/s * 2 bytes / 1000 ms
        var wav = new byte[44 + dataLength];
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8); w.Write(36 + dataLength); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); // PCM, 1 channel
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); // rate, bytes/s, block, bits
        w.Write("data"u8); w.Write(dataLength);
        return wav;
    }

    private static IResult Data(object value) => Results.Json(new { data = value });

    private Device? Caller(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        string token = header["Bearer ".Length..].Trim();
        return devices.Values.FirstOrDefault(d => d.Token == token);
    }

    private Branch BranchOf(int id) => branches.TryGetValue(id, out var b) ? b : branches[id] = new Branch();

    private List<object> ItemsJson(List<Item> items) => items.Select((item, i) => (object)new
    {
        id = item.Id, category = item.Category, name = item.Name,
        url = $"{BaseUrl}/media/{item.Id}.wav", duration_ms = item.DurationMs, order = i + 1,
    }).ToList();

    private List<Item> NewItems(string category, List<string>? names, int durationMs) => (names ?? []).Select(name =>
    {
        var item = new Item(nextItemId++, category, name, durationMs);
        mediaDurations[item.Id] = durationMs;
        return item;
    }).ToList();

    private void MapDeviceRoutes()
    {
        app.MapPost("/api/devices/register", (RegisterBody body) =>
        {
            lock (gate)
            {
                var d = new Device
                {
                    Id = nextDeviceId++, Name = body.device_name ?? "", AppVersion = body.app_version ?? "",
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                };
                devices[d.Id] = d;
                return Data(new { device_id = d.Id, device_token = d.Token, branch_id = (int?)null, status = d.Status });
            }
        });

        app.MapPost("/api/devices/heartbeat", (HttpRequest request, JsonElement? report) =>
        {
            lock (gate)
            {
                if (Caller(request) is not { } d) return Results.Unauthorized();
                d.LastReport = report;
                var queued = commands.Where(c => c.DeviceId == d.Id && !c.Acknowledged)
                    .Select(c => new { id = c.Id, type = c.Type, payload = c.Payload, expires_at = c.ExpiresAt }).ToList();
                bool active = d.BranchId is not int id || BranchOf(id).Active;
                return Data(new { branch_id = d.BranchId, status = d.Status, commands = queued, branch_is_active = active });
            }
        });

        app.MapGet("/api/devices/playback", (HttpRequest request) =>
        {
            lock (gate)
            {
                if (Caller(request) is not { } d) return Results.Unauthorized();
                if (d.Status != "approved" || d.BranchId is not int id)
                    return Results.Json(new { message = "The device is not approved yet." }, statusCode: 409);
                var b = BranchOf(id);
                return Data(new
                {
                    branch = new { id, name = $"Şube {id}", code = $"SB{id}" },
                    music_items = ItemsJson(b.Music), announcement_items = ItemsJson(b.Announcements),
                    announcement_interval_seconds = 300,
                });
            }
        });

        app.MapPost("/api/devices/commands/{id}/ack", (HttpRequest request, string id, AckBody body) =>
        {
            lock (gate)
            {
                if (Caller(request) is not { } d) return Results.Unauthorized();
                if (commands.Find(c => c.Id == id && c.DeviceId == d.Id) is not { } command) return Results.NotFound();
                command.Acknowledged = true;
                acks.Add(new Ack(id, d.Id, body.status ?? "", body.message ?? ""));
                return Data(new { ok = true });
            }
        });

        app.MapGet("/media/{id:int}.wav", (int id) =>
        {
            int durationMs;
            lock (gate)
                if (!mediaDurations.TryGetValue(id, out durationMs)) return Results.NotFound();
            // Every media file here is generated silence lasting the item's duration_ms, whereas
            // the real server serves actual audio.
            return Results.Bytes(CreateWav(durationMs), "audio/wav");
        });
    }

    private void MapAdminRoutes()
    {
        app.MapGet("/admin/devices", () =>
        {
            lock (gate)
                return Results.Json(devices.Values.Select(d => new
                {
                    device_id = d.Id, device_name = d.Name, app_version = d.AppVersion,
                    status = d.Status, branch_id = d.BranchId, last_report = d.LastReport,
                }).ToList());
        });

        app.MapPost("/admin/devices/{deviceId:int}/approve", (int deviceId, ApproveBody body) =>
        {
            lock (gate)
            {
                if (!devices.TryGetValue(deviceId, out var d)) return Results.NotFound();
                d.Status = "approved";
                d.BranchId = body.branch_id;
                BranchOf(body.branch_id);
                return Results.Ok();
            }
        });

        app.MapDelete("/admin/devices/{deviceId:int}", (int deviceId) =>
        {
            lock (gate)
            {
                if (!devices.Remove(deviceId)) return Results.NotFound();
                commands.RemoveAll(c => c.DeviceId == deviceId);
                return Results.Ok();
            }
        });

        app.MapPost("/admin/branches/{branchId:int}/playback", (int branchId, PlaybackBody body) =>
        {
            lock (gate)
            {
                int durationMs = body.duration_ms is int ms and > 0 ? ms : 1000;
                var b = BranchOf(branchId);
                b.Music = NewItems("music", body.music, durationMs);
                b.Announcements = NewItems("announcement", body.announcements, durationMs);
                return Results.Json(new
                {
                    music_item_ids = b.Music.Select(i => i.Id).ToList(),
                    announcement_item_ids = b.Announcements.Select(i => i.Id).ToList(),
                });
            }
        });

        app.MapPost("/admin/branches/{branchId:int}/active", (int branchId, ActiveBody body) =>
        {
            lock (gate) BranchOf(branchId).Active = body.active;
            return Results.Ok();
        });

        app.MapPost("/admin/devices/{deviceId:int}/commands", (int deviceId, CommandBody body) =>
        {
            lock (gate)
            {
                if (!devices.ContainsKey(deviceId)) return Results.NotFound();
                var command = new Command(Guid.NewGuid().ToString("N"), deviceId, body.type ?? "", body.payload ?? EmptyObject, body.expires_at);
                commands.Add(command);
                return Results.Json(new { id = command.Id });
            }
        });

        app.MapGet("/admin/acks", () => { lock (gate) return Results.Json(acks.ToList()); });
    }
}
