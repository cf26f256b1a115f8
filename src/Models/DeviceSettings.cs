namespace SelriRix.Radio.Models;

/// <summary>
/// Saved device settings. The server address stays empty until the user enters one; DeviceId,
/// DeviceToken and BranchId come from the radio server and are dropped to register again.
/// </summary>
public sealed record DeviceSettings
{
    public string ApiBaseUrl { get; init; } = "";
    public string DeviceName { get; init; } = Environment.MachineName;
    public int? DeviceId { get; init; }
    public string? DeviceToken { get; init; }
    public int? BranchId { get; init; }
    public double MusicVolume { get; init; } = 0.7;
    public double AnnouncementVolume { get; init; } = 1.0;
    public bool PrayerSilenceEnabled { get; init; }
    public string PrayerProvince { get; init; } = "";
    public string PrayerDistrict { get; init; } = "";
}
