// Runs the stand-ins for the central radio server and for Diyanet's prayer-time services, for
// people trying the program by hand. Not part of the program.
using SelriRix.Radio.StandIns;

await using var radio = await RadioServerStandIn.StartAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
await using var diyanet = await DiyanetStandIn.StartAsync(args.Length > 1 ? args[1] : "http://127.0.0.1:5081");
Console.WriteLine($"Radio server stand-in: {radio.BaseUrl}");
Console.WriteLine($"Diyanet stand-in:      {diyanet.BaseUrl}");
Console.WriteLine("Admin: GET /admin/devices, POST /admin/devices/{id}/approve {\"branch_id\":1}, "
    + "POST /admin/branches/{id}/playback {\"music\":[..],\"announcements\":[..]}, POST /admin/devices/{id}/commands, "
    + "GET /admin/acks. Ctrl+C stops.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
