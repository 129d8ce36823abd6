/*
 * Checks how CommandRunner fails and stops: a missing program, a time limit on both Run and
 * StreamLines, and a streamed program that the caller stops reading.
 */
using System.Diagnostics;
using LinuxMonitor.Service.Platform;

namespace LinuxMonitor.Service.Tests;

public class CommandRunnerTests
{
    private readonly CommandRunner _commands = new();

    [Fact]
    public void AMissingProgramIsReportedAsSuch() =>
        Assert.Throws<CommandNotFoundException>(() => _commands.Run("no-such-program-here", [], TimeSpan.FromSeconds(5)));

    [Fact]
    public void AProgramPastItsTimeLimitIsStopped()
    {
        var clock = Stopwatch.StartNew();
        Assert.Throws<TimeoutException>(() => _commands.Run("sleep", ["30"], TimeSpan.FromMilliseconds(300)));
        Assert.Throws<TimeoutException>(() => _commands.StreamLines("sh", ["-c", "echo started; sleep 30"], TimeSpan.FromMilliseconds(300)).ToList());
        // Both commands would sleep 30 seconds. Finishing well under 20 shows each was stopped at
        // its 300 ms limit rather than awaited.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void StreamingStopsTheProgramWhenTheCallerStops()
    {
        // $$ prints the shell's process id, and exec makes yes run under that same id. Take(3)
        // then stops the enumeration after the id and two lines.
        var lines = _commands.StreamLines("sh", ["-c", "echo $$; exec yes"], TimeSpan.FromSeconds(30)).Take(3).ToList();

        var process = $"/proc/{lines[0]}";
        // Waits up to 50 × 100 ms for /proc to drop the process, since ending it is not
        // instantaneous.
        for (var i = 0; i < 50 && Directory.Exists(process); i++)
            Thread.Sleep(100);
        Assert.Equal(["y", "y"], lines[1..]);
        Assert.False(Directory.Exists(process));
    }
}
