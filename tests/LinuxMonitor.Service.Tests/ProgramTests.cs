/*
 * Checks the built program's version command, and the CPU share computed from two busy/total
 * samples.
 */
using LinuxMonitor.Service.Platform;

namespace LinuxMonitor.Service.Tests;

public class ProgramTests
{
    [Fact]
    public void VersionPrintsThisBuildsVersion()
    {
        var result = new CommandRunner().Run("dotnet", [Path.Combine(AppContext.BaseDirectory, "linuxmonitor.dll"), "version"], TimeSpan.FromSeconds(60));

        // The version is printed on its own line, hence the Trim.
        Assert.Equal((0, "1.0.0"), (result.ExitCode, result.Output.Trim()));
    }

    [Theory]
    [InlineData(200, 1000, 260, 1400, 15)]
    [InlineData(200, 1000, 260, 1000, 0)]
    [InlineData(200, 1000, 100, 1400, 0)]
    public void CpuUsageIsTheBusyShareOfTheTimeBetweenSamples(ulong busyBefore, ulong totalBefore, ulong busyAfter, ulong totalAfter, double percent) =>
        Assert.Equal(percent, CpuTimes.UsagePercent(new CpuTimes(busyBefore, totalBefore), new CpuTimes(busyAfter, totalAfter)));
}
