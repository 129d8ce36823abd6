using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsMonitor.Contracts;

namespace LinuxMonitor.Service.Platform;

/// <summary>
/// Reads systemd's view of a shutdown in progress and of how the previous boot ended.
/// </summary>
public static class SystemdShutdown
{
    private static readonly TimeSpan SystemctlTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan JournalTimeout = TimeSpan.FromSeconds(15);
    private const int TailEntries = 300;

    /// <returns>
    /// The kind of shutdown systemd is carrying out right now, judged by the target units in its job
    /// queue; "Shutdown" when the kind can't be told. Null when the system isn't stopping.
    /// </returns>
    public static string? CurrentKind(ICommandRunner commands)
    {
        var isSystemRunning = commands.Run("systemctl", ["is-system-running"], SystemctlTimeout);
        // The exit code is ignored; only the printed state "stopping" counts.
        if (isSystemRunning.Output.Trim() != "stopping") return null;

        var queue = commands.Run("systemctl", ["list-jobs", "--no-legend", "--plain", "--no-pager"], SystemctlTimeout);
        // Plain list-jobs columns are job id, unit, type and state; a line with fewer than two
        // columns gives null.
        var units = queue.Output
            .Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1));
        // The system is stopping but no known target is queued, so the generic kind is used.
        return KindFromTargets(units) ?? "Shutdown";
    }

    private static string? KindFromTargets(IEnumerable<string?> units)
    {
        // Nulls from short job lines are dropped here.
        var targets = units.Where(unit => unit is not null).ToHashSet(StringComparer.Ordinal);
        // Restart wins over power-off when targets of both kinds are present.
        if (targets.Contains("reboot.target")
            || targets.Contains("kexec.target")
            || targets.Contains("soft-reboot.target"))
            return "Restart";
        if (targets.Contains("poweroff.target")
            || targets.Contains("halt.target"))
            return "PowerOff";
        return targets.Contains("shutdown.target") ? "Shutdown" : null;
    }

    /// <summary>
    /// How the previous boot ended, read from the tail of its journal; null when the journal can't be read.
    /// </summary>
    public static ShutdownInfo? Previous(ICommandRunner commands)
    {
        // JSON output keeps each entry machine-readable.
        var result = commands.Run("journalctl",
            ["-b", "-1", "-n", TailEntries.ToString(), "-o", "json", "--no-pager", "-q"], JournalTimeout);
        // A nonzero exit, for example when there is no previous boot, gives null.
        if (result.ExitCode == 0)
        {
            return ParsePrevious(result.Output.Split('\n'));
        }
        return null;
    }

    /// <summary>
    /// Looks for pid 1's stop-target records (started jobs or "Reached target ..." messages) in journal
    /// JSON lines. Without any, the boot ended unexpectedly at its last entry.
    /// </summary>
    public static ShutdownInfo? ParsePrevious(IEnumerable<string> jsonLines)
    {
        DateTime? completed = null;
        DateTime? newest = null;
        var names = new List<string>();
        foreach (var line in jsonLines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonObject? entry;
            try { entry = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
            if (entry is null) continue;
            if (Text(entry, "__REALTIME_TIMESTAMP") is not { } realtime
                || !long.TryParse(realtime, out var microsecondsSinceEpoch)) continue;
            // Journal times are microseconds since the Unix epoch, at 10 ticks each; 1,500,000
            // becomes 1.5 seconds after the epoch, in UTC.
            var time = DateTime.UnixEpoch.AddTicks(microsecondsSinceEpoch * TimeSpan.TicksPerMicrosecond);
            // Overwritten on every timestamped entry, so it ends as the last entry's time.
            newest = time;

            // Only pid 1's records count; other processes mentioning a target are ignored.
            if (Text(entry, "_PID") != "1") continue;

            if (Text(entry, "UNIT") is not { } unit || KindFromTargets([unit]) is null) continue;
            if (!(Text(entry, "JOB_TYPE") == "start" || Text(entry, "MESSAGE") is { } message && message.StartsWith("Reached target", StringComparison.Ordinal))) continue;
            // Keeps the time of the first matching stop-target record.
            completed ??= time;
            names.Add(unit);
        }
        if (newest is null) return null; // nothing in the previous boot's own log at all yet
        if (completed is not { } stopped) return new ShutdownInfo { Kind = "Unexpected", Time = newest.Value }; // crash / unexpected halt
        // Restart outranks power-off when both kinds of target appear.
        var kind = KindFromTargets(names.Distinct(StringComparer.Ordinal)) ?? "Unexpected";
        return new ShutdownInfo { Kind = kind, Time = stopped };
    }

    private static string? Text(JsonObject entry, string field) =>
        entry[field] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
