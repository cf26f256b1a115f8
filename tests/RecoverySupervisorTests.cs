/*
 * Checks that RecoverySupervisor's pulse file counts as fresh only while recently written, and
 * that a stop request ends a running supervisor. The stop test points XDG_DATA_HOME at a temporary
 * root so the default AppPaths used by RequestStop lands there.
 */
using SelriRix.Radio.Services;

namespace SelriRix.Radio.Tests;

public sealed class RecoverySupervisorTests
{
    [Fact]
    public void APulseIsFreshUntilItGoesStale()
    {
        var paths = StandInServers.NewPaths();
        Assert.False(RecoverySupervisor.IsPulseFresh(paths));
        RecoverySupervisor.WritePulse(paths);
        Assert.True(RecoverySupervisor.IsPulseFresh(paths));
        // Backdating the pulse by one minute makes it stale, so the freshness limit is shorter
        // than a minute.
        File.SetLastWriteTimeUtc(paths.Pulse, DateTime.UtcNow.AddMinutes(-1));
        Assert.False(RecoverySupervisor.IsPulseFresh(paths));
    }

    [Fact]
    public async Task AStopRequestEndsTheSupervisor()
    {
        // RequestStop writes to the default folder, the user's local application data.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandInServers.NewPaths().Root);
        try
        {
            var paths = new AppPaths();
            RecoverySupervisor.WritePulse(paths);
            var supervisor = RecoverySupervisor.RunAsync(["--supervisor"], paths);
            await Task.Delay(500);
            // Half a second without completion shows the supervisor does not end on its own.
            Assert.False(supervisor.IsCompleted);

            RecoverySupervisor.RequestStop();
            await supervisor.WaitAsync(TimeSpan.FromSeconds(10));
            // The stop file is expected to be consumed by the time the supervisor ends.
            Assert.False(File.Exists(paths.SupervisorStop));
        }
        finally
        {
            // Restoring the variable keeps later tests that build a default AppPaths unaffected.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
