using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

/// <summary>
/// Runs the update_app command: the installer is downloaded, checked against its SHA-256, recorded
/// as a pending update and started silently, and the program ends so its files can be replaced.
/// The next start reports the pending update by comparing versions.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>
    /// The supervisor looks for a process of this name to know an install is still running.
    /// </summary>
    public const string InstallerName = "SelriRixRadioSetup";
    private readonly AppPaths _paths;

    public AppUpdateService(AppPaths paths)
    {
        _paths = paths;
    }

    public static string CurrentVersion => typeof(AppUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task InstallAsync(RemoteCommand command, RadioApiClient api, CancellationToken cancellationToken)
    {
        string Field(string name) => command.Payload?.GetValueOrDefault(name) is { ValueKind: JsonValueKind.String } value
            ? value.GetString()!
            : throw new InvalidDataException($"Güncelleme komutunda '{name}' eksik.");
        var url = Field("url");
        var version = Field("version");
        var sha256 = Field("sha256");
        Directory.CreateDirectory(_paths.Updates);
        var installer = Path.Combine(_paths.Updates, InstallerName + ".exe");
        await api.DownloadAsync(url, installer, cancellationToken);
        string actual;
        await using (var stream = File.OpenRead(installer))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(installer);
            throw new InvalidDataException("Güncelleme dosyasının SHA-256 özeti eşleşmiyor; kurulum yapılmadı.");
        }

        await AtomicJsonStore.WriteAsync(_paths.PendingUpdate,
            new PendingAppUpdate(command.Id, CurrentVersion, DateTimeOffset.UtcNow), cancellationToken);
        try
        {
            Process.Start(new ProcessStartInfo(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
        }
        catch
        {
            // Nothing was installed, so the failure is acknowledged now rather than on the next start.
            ClearPending();
            throw;
        }
        _paths.AppendLog($"Update {version} installer started; the program ends so its files can be replaced.");
        Environment.Exit(0);
    }

    /// <summary>
    /// The pending update's command and its result: done when the running version differs from
    /// the one the update started from, else failed.
    /// </summary>
    public async Task<(string CommandId, string Status, string Message)?> ReadPendingResultAsync()
    {
        var pending = await AtomicJsonStore.ReadAsync<PendingAppUpdate>(_paths.PendingUpdate);
        if (pending is null) return null;
        return pending.PreviousVersion != CurrentVersion
            ? (pending.CommandId, "done", $"Sürüm {CurrentVersion} kuruldu.")
            : (pending.CommandId, "failed", pending.FailureMessage ?? $"Güncelleme kurulmadı; sürüm hâlâ {CurrentVersion}.");
    }

    public void ClearPending() => File.Delete(_paths.PendingUpdate);
}
