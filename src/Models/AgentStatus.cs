/*
 * Defines a heartbeat payload whose properties map to snake_case JSON names, and an immutable
 * status snapshot in which every field except Message has a default.
 */
using System.Text.Json.Serialization;

namespace SelriRix.Radio.Models;

/// <summary>
/// BranchId may be null, and BranchIsActive is true unless a value is given.
/// </summary>
public sealed record HeartbeatData(
    [property: JsonPropertyName("branch_id")] int? BranchId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("commands")] IReadOnlyList<RemoteCommand> Commands,
    [property: JsonPropertyName("branch_is_active")] bool BranchIsActive = true);

/// <summary>
/// By default, five songs remain before an announcement, music volume is 0.7, announcement volume
/// is 1.0, and prayer silencing is off.
/// </summary>
public sealed record AgentStatus(
    string Message,
    string? NowPlaying = null,
    DateTimeOffset? LastSuccessfulSync = null,
    int? DeviceId = null,
    string? NowPlayingCategory = null,
    bool IsPaused = false,
    int SongsUntilAnnouncement = 5,
    IReadOnlyList<string>? MusicItems = null,
    IReadOnlyList<string>? AnnouncementItems = null,
    double MusicVolume = 0.7,
    double AnnouncementVolume = 1.0,
    bool IsPrayerSilenced = false,
    string PrayerSilenceMessage = "Ezan sessizliği ayarlanmadı",
    bool PrayerSilenceEnabled = false,
    string PrayerProvince = "",
    string PrayerDistrict = "");
