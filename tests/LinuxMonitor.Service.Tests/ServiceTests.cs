/*
 * Checks systemd service reading from unit property files in the state folder, the mapping of
 * systemd states to snapshot status and start type, and the parsing of list-units output.
 */
using LinuxMonitor.Service.Platform;
using WindowsMonitor.Agent;

namespace LinuxMonitor.Service.Tests;

[Collection(Stubs.Collection)]
public class ServiceTests
{
    [Fact]
    public void ListsTheServicesAndReadsOne()
    {
        Stubs.NewState(
            ("units/ssh.service", "Description=OpenSSH server\nLoadState=loaded\nActiveState=active\nUnitFileState=enabled\nType=notify\n"),
            ("units/backup.service", "LoadState=loaded\nActiveState=inactive\nUnitFileState=static\nType=oneshot\nRemainAfterExit=no\n"));
        var services = new SystemdServiceSource(new CommandRunner());

        // Services come sorted by name, so backup precedes ssh. A unit without Description gets
        // null, and a static unit counts as Manual.
        Assert.Equal([
            new ServiceSnapshot("backup", null, "Stopped", "Manual", true, false),
            new ServiceSnapshot("ssh", "OpenSSH server", "Running", "Automatic", false, false)], services.GetServices());
        Assert.Equal("Running", services.GetService("ssh")?.Status);
        Assert.Null(services.GetService("missing"));
    }

    [Theory]
    [InlineData("LoadState=not-found,ActiveState=inactive", null)]
    [InlineData("ActiveState=activating,UnitFileState=masked", "StartPending Disabled False")]
    [InlineData("ActiveState=deactivating,UnitFileState=enabled-runtime", "StopPending Automatic False")]
    [InlineData("ActiveState=maintenance,Type=oneshot,RemainAfterExit=yes", "Stopped Manual False")]
    [InlineData("ActiveState=inactive,ConditionResult=no,ConditionTimestampMonotonic=81234", "Stopped Manual True")]
    [InlineData("ActiveState=inactive,ConditionResult=no,ConditionTimestampMonotonic=0", "Stopped Manual False")]
    public void ToSnapshotMapsSystemdStates(string properties, string? expected)
    {
        // Turns "Key=Value,Key=Value" into the property block, and Id is added because every case
        // needs it.
        var block = properties.Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        block["Id"] = "unit.service";
        var snapshot = SystemdServiceSource.ToSnapshot(block);
        Assert.Equal(expected, snapshot is null ? null : $"{snapshot.Status} {snapshot.StartType} {snapshot.StoppedOnPurpose}");
    }

    [Fact]
    public void ParseUnitListKeepsServiceNamesOnly()
    {
        // The ● marker is skipped, the timer is dropped, the name with an escaped \x2d is left
        // out, and the repeated ssh.service is listed once.
        Assert.Equal(["nginx.service", "ssh.service"], SystemdServiceSource.ParseUnitList(
            "● nginx.service loaded failed failed nginx\nssh.service loaded active running OpenSSH\n" +
            "cron.timer loaded active waiting cron\nsystemd-fsck@dev-disk-by\\x2duuid.service loaded active exited fsck\nssh.service loaded active running OpenSSH\n"));
    }
}
