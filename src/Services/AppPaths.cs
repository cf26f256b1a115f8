using System.IO;

namespace SelriRix.Radio.Services;

/// <summary>
/// Every file of the agent lives under the current user's local application data folder
/// (SelriRix\Radio). The media cache folder holds media only, because MediaCache deletes every
/// file there that no snapshot lists.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        Root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "SelriRix", "Radio"));
        Directory.CreateDirectory(Cache);
    }

    public string Root { get; }
    public string Cache => Path.Combine(Root, "cache");
    public string Snapshot => Path.Combine(Root, "snapshot.json");
    public string Settings => Path.Combine(Root, "settings.json");
    public string LocationDirectory => Path.Combine(Root, "locations.json");
    public string PrayerSchedule => Path.Combine(Root, "prayer-schedule.json");
    public string Pulse => Path.Combine(Root, "pulse");
    public string SupervisorStop => Path.Combine(Root, "supervisor-stop");
    public string PendingUpdate => Path.Combine(Root, "pending-update.json");
    public string Updates => Path.Combine(Root, "updates");
    public string Log => Path.Combine(Root, "agent.log");

    public void AppendLog(string message)
    {
        try
        {
            File.AppendAllText(Log, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never break the caller; a locked or full disk loses the line.
        }
    }
}
