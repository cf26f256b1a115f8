using Microsoft.Win32;

namespace SelriRix.Radio.Services;

public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SelriRix Radyo";

    /// <summary>
    /// Registers the current executable to start hidden at login. Rewritten on every start, so a
    /// moved or updated executable keeps a correct path.
    /// </summary>
    public static void EnsureCurrentUserStartup(AppPaths paths)
    {
        try
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Process path is unavailable.");
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            key.SetValue(ValueName, $"\"{exe}\" --background", RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            // Startup registration is a convenience; the radio keeps running without it.
            paths.AppendLog($"Startup registration failed: {ex}");
        }
    }
}
