using System.Diagnostics;
using System.IO;

namespace SelriRix.Radio.Services;

/// <summary>
/// A second copy of the program, started with --supervisor, that starts the app again when its
/// pulse file goes stale. A named mutex keeps one supervisor per session, and a stop request file
/// ends it, so that a user's Exit is not undone.
/// </summary>
public static class RecoverySupervisor
{
    private const string SupervisorArgument = "--supervisor";
    private const string SupervisorMutexName = @"Local\SelriRix.Radio.Supervisor";
    /// <summary>
    /// The app writes its pulse every 10 s, so 45 s without one means it stopped.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A restarted app gets this long to write its first pulse before it is started again.
    /// </summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(60);

    public static bool IsSupervisor(string[] args) => args.Contains(SupervisorArgument, StringComparer.OrdinalIgnoreCase);

    public static void WritePulse(AppPaths paths)
    {
        try { File.WriteAllText(paths.Pulse, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception ex) { paths.AppendLog($"Recovery pulse could not be written: {ex.Message}"); }
    }

    public static bool IsPulseFresh(AppPaths paths) =>
        File.Exists(paths.Pulse) && DateTime.UtcNow - File.GetLastWriteTimeUtc(paths.Pulse) < StaleAfter;

    public static void EnsureRunning(AppPaths paths)
    {
        if (Mutex.TryOpenExisting(SupervisorMutexName, out var running))
        {
            running.Dispose();
            return;
        }
        try { StartProgram(SupervisorArgument); }
        catch (Exception ex) { paths.AppendLog($"Recovery supervisor could not be started: {ex.Message}"); }
    }

    /// <summary>
    /// The stop request lives in the default folder, the one App and the supervisor process use.
    /// </summary>
    public static void RequestStop()
    {
        var paths = new AppPaths();
        try { File.WriteAllText(paths.SupervisorStop, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception ex) { paths.AppendLog($"Recovery supervisor stop could not be requested: {ex.Message}"); }
    }

    /// <summary>
    /// A stop request that no supervisor took (an Exit while none ran) would end the next one at
    /// once; a user's own start clears it so that supervision resumes.
    /// </summary>
    public static void ResumeAfterUpdate(AppPaths paths)
    {
        try { File.Delete(paths.SupervisorStop); }
        catch (Exception ex) { paths.AppendLog($"Recovery stop request could not be cleared: {ex.Message}"); }
    }

    public static async Task RunAsync(string[] args, AppPaths paths)
    {
        using var running = new Mutex(false, SupervisorMutexName, out var createdNew);
        if (!createdNew) return;
        var nextStartAllowed = 0L;
        while (!File.Exists(paths.SupervisorStop))
        {
            // During an install the old app stays down; once the installer ends, the new version
            // is started with --after-update so it reports the result.
            var updatePending = File.Exists(paths.PendingUpdate);
            if (!IsPulseFresh(paths) && Environment.TickCount64 >= nextStartAllowed &&
                !(updatePending && Process.GetProcessesByName(AppUpdateService.InstallerName).Length > 0))
            {
                try { StartProgram(updatePending ? "--after-update" : "--background"); }
                catch (Exception ex) { paths.AppendLog($"Recovery restart failed: {ex.Message}"); }
                nextStartAllowed = Environment.TickCount64 + (long)StartGrace.TotalMilliseconds;
            }
            await Task.Delay(CheckInterval);
        }
        try { File.Delete(paths.SupervisorStop); }
        catch (Exception ex) { paths.AppendLog($"Recovery stop request could not be removed: {ex.Message}"); }
    }

    private static void StartProgram(string argument) =>
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, argument) { UseShellExecute = false });
}
