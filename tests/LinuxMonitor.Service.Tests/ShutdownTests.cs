/*
 * Checks how SystemdShutdown reads the previous boot's end from a journal of JSON lines, and a
 * shutdown under way from the system state and the job list in the state folder.
 */
using LinuxMonitor.Service.Platform;

namespace LinuxMonitor.Service.Tests;

[Collection(Stubs.Collection)]
public class ShutdownTests
{
    [Fact]
    public void ReadsHowThePreviousBootEndedAndAShutdownUnderWay()
    {
        var commands = new CommandRunner();
        var state = Stubs.NewState(("system-state", "running\n"), ("previous-boot.jsonl", """
            {"__REALTIME_TIMESTAMP":"1000000","_PID":"1","MESSAGE":"Started cron.service."}
            {"__REALTIME_TIMESTAMP":"2000000","_PID":"1","UNIT":"poweroff.target","JOB_TYPE":"start"}
            {"__REALTIME_TIMESTAMP":"3000000","_PID":"1","UNIT":"reboot.target","MESSAGE":"Reached target reboot.target - System Reboot."}
            {"__REALTIME_TIMESTAMP":"4000000","_PID":"1","UNIT":"shutdown.target","MESSAGE":"Stopped target shutdown.target."}
            """));

        // Only PID 1 entries count. The kind comes from reboot.target, giving Restart even though
        // a poweroff job came first. The time is that first stop entry's, 2000000 µs, which is 2
        // s.
        var previous = SystemdShutdown.Previous(commands)!;
        Assert.Equal(("Restart", DateTime.UnixEpoch.AddSeconds(2)), (previous.Kind, previous.Time));
        // A "running" system state means no shutdown is under way.
        Assert.Null(SystemdShutdown.CurrentKind(commands));

        File.WriteAllText(Path.Combine(state, "system-state"), "stopping\n");
        // While stopping, halt or poweroff jobs make the kind PowerOff. With no such jobs, the
        // kind falls back to the generic Shutdown.
        File.WriteAllText(Path.Combine(state, "jobs"), "118 halt.target start waiting\n119 systemd-poweroff.service start waiting\n");
        Assert.Equal("PowerOff", SystemdShutdown.CurrentKind(commands));
        File.WriteAllText(Path.Combine(state, "jobs"), "120 cron.service stop running\n");
        Assert.Equal("Shutdown", SystemdShutdown.CurrentKind(commands));

        File.Delete(Path.Combine(state, "previous-boot.jsonl"));
        // Without a previous-boot journal there is no result rather than an error.
        Assert.Null(SystemdShutdown.Previous(commands));
    }

    [Fact]
    public void ABootWithoutAStopTargetEndedUnexpectedly()
    {
        // The reboot.target line comes from PID 733 and is ignored, and the non-JSON line is
        // skipped. With no stop target, the boot ended Unexpected at its last timestamp, 3 s.
        var previous = SystemdShutdown.ParsePrevious([
            """{"__REALTIME_TIMESTAMP":"1000000","_PID":"1","UNIT":"cron.service","JOB_TYPE":"start"}""",
            """{"__REALTIME_TIMESTAMP":"2000000","_PID":"733","UNIT":"reboot.target","MESSAGE":"Reached target reboot.target"}""",
            "not json",
            """{"__REALTIME_TIMESTAMP":"3000000","_PID":"1","MESSAGE":"kernel: out of memory"}"""])!;

        Assert.Equal(("Unexpected", DateTime.UnixEpoch.AddSeconds(3)), (previous.Kind, previous.Time));
        // Entries without a timestamp leave nothing to date, so the result is null.
        Assert.Null(SystemdShutdown.ParsePrevious(["""{"MESSAGE":"no timestamp"}"""]));
    }
}
