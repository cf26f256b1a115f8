using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

/// <summary>
/// Calls the central radio server on the settings' ApiBaseUrl with the device token. A token the
/// server no longer knows fails with an HttpRequestException whose StatusCode is Unauthorized,
/// which callers tell apart from a network failure.
/// </summary>
public sealed class RadioApiClient : IDisposable
{
    /// <summary>
    /// Media and installers above this size are refused, and a read that stalls this long fails.
    /// </summary>
    private const long MaximumDownloadBytes = 500L * 1024 * 1024;
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient _http;

    public RadioApiClient(HttpClient? http = null)
    {
        // The timeout covers a call up to its response headers, so a long download is bounded by
        // the stall timeout instead.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<RegistrationData> RegisterAsync(DeviceSettings settings, string appVersion, CancellationToken cancellationToken)
    {
        var body = new Dictionary<string, string> { ["device_name"] = settings.DeviceName, ["app_version"] = appVersion };
        return await SendAsync<RegistrationData>(settings, HttpMethod.Post, "api/devices/register", body, cancellationToken);
    }

    public Task<HeartbeatData> SendHeartbeatAsync(DeviceSettings settings, object report, CancellationToken cancellationToken) =>
        SendAsync<HeartbeatData>(settings, HttpMethod.Post, "api/devices/heartbeat", report, cancellationToken);

    public Task<RadioPlayback> GetPlaybackAsync(DeviceSettings settings, CancellationToken cancellationToken) =>
        SendAsync<RadioPlayback>(settings, HttpMethod.Get, "api/devices/playback", null, cancellationToken);

    public async Task AcknowledgeCommandAsync(DeviceSettings settings, string commandId, string status, string message, CancellationToken cancellationToken)
    {
        var body = new Dictionary<string, string> { ["status"] = status, ["message"] = message };
        using var response = await SendRawAsync(settings, HttpMethod.Post, $"api/devices/commands/{Uri.EscapeDataString(commandId)}/ack", body, cancellationToken);
    }

    /// <summary>
    /// Streams to destinationPath; a body larger than the limit or shorter than its Content-Length
    /// fails with InvalidDataException.
    /// </summary>
    public async Task DownloadAsync(string url, string destinationPath, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = File.Create(destinationPath);
        await BoundedDownload.CopyAsync(source, destination, response.Content.Headers.ContentLength,
            MaximumDownloadBytes, StallTimeout, cancellationToken);
    }

    private async Task<T> SendAsync<T>(DeviceSettings settings, HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendRawAsync(settings, method, route, body, cancellationToken);
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(cancellationToken);
        return envelope is { Data: not null } ? envelope.Data : throw new InvalidDataException("Sunucu yanıtı boş.");
    }

    private async Task<HttpResponseMessage> SendRawAsync(DeviceSettings settings, HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(new Uri(settings.ApiBaseUrl.TrimEnd('/') + "/"), route));
        if (settings.DeviceToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.DeviceToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        var response = await _http.SendAsync(request, cancellationToken);
        try
        {
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public void Dispose() => _http.Dispose();
}
