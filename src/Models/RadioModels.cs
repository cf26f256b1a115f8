/*
 * Records that System.Text.Json binds to snake_case JSON through the JsonPropertyName attribute on
 * each positional property. ApiEnvelope<T> unwraps a top-level "data" field into any of the other
 * records.
 */
using System.Text.Json.Serialization;

namespace SelriRix.Radio.Models;

public sealed record ApiEnvelope<T>([property: JsonPropertyName("data")] T Data);

/// <summary>
/// BranchId is int?, so a JSON null or absent "branch_id" binds as null instead of failing.
/// </summary>
public sealed record RegistrationData(
    [property: JsonPropertyName("device_id")] int DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("branch_id")] int? BranchId,
    [property: JsonPropertyName("status")] string Status);

public sealed record BranchRow(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("code")] string Code);

/// <summary>
/// Music and announcement items are separate lists that share the same RemoteAudioItem shape.
/// </summary>
public sealed record RadioPlayback(
    [property: JsonPropertyName("branch")] BranchRow Branch,
    [property: JsonPropertyName("music_items")] IReadOnlyList<RemoteAudioItem> MusicItems,
    [property: JsonPropertyName("announcement_items")] IReadOnlyList<RemoteAudioItem> AnnouncementItems,
    [property: JsonPropertyName("announcement_interval_seconds")] int AnnouncementIntervalSeconds);

/// <summary>
/// DurationMs and Order are nullable, so items without a length or a position still bind, and any
/// code that sorts or times them must handle null.
/// </summary>
public sealed record RemoteAudioItem(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("duration_ms")] long? DurationMs,
    [property: JsonPropertyName("order")] int? Order);
