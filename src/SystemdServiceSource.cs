using WindowsMonitor.Agent;

namespace LinuxMonitor.Service.Platform;

/// <summary>IServiceSource backed by systemctl.</summary>
public class SystemdServiceSource(ICommandRunner commands) : IServiceSource
{
    /// <summary>
    /// Batches systemctl show calls so argument lists stay bounded; 450 units take three calls of
    /// 200, 200 and 50.
    /// </summary>
    private const int UnitsPerCall = 200;

    /// <summary>Upper bound for each systemctl invocation.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Properties requested by GetServices; one systemctl invocation handles UnitsPerCall units.</summary>
    private static readonly string[] Properties = ["Id", "Description", "LoadState", "ActiveState", "UnitFileState", "Type", "RemainAfterExit", "ConditionResult", "ConditionTimestampMonotonic"];

    /// <summary>Systemd unit type suffixes; a name ending in one of them is already a unit name.</summary>
    private static readonly string[] UnitSuffixes = new[] {
        ".service", ".socket", ".timer", ".mount", ".automount", ".path", ".target", ".swap", ".slice", ".scope"
    };

    /// <summary>Conservative built-in exclude patterns.</summary>
    public static readonly string[] BuiltInExcludes = new[] {
        // Cloud / VM / golden-image first-boot units.
        "cloud-init*", "cloud-config", "cloud-final", "snapd.seeded", "snapd.autoimport",
        "snapd.core-fixup", "snapd.recovery-chooser-trigger", "snapd.system-shutdown",
        "plymouth*", "systemd-fsck*",
        // Periodic maintenance oneshots.
        "apt-daily*", "fwupd-refresh", "motd-news", "man-db", "e2scrub*", "fstrim",
        "logrotate", "dpkg-db-backup", "certbot", "phpsessionclean", "ua-timer",
        "ua-reboot-cmds", "ubuntu-advantage", "esm-cache", "update-notifier-*",
        "secureboot-db", "grub-common", "grub-initrd-fallback", "console-setup",
        "keyboard-setup", "setvtrgb", "pollinate", "dmesg", "sysstat-*",
        // Hypervisor guest agents/integration.
        "open-vm-tools", "vgauth", "hv-kvp-daemon", "hv-vss-daemon"
    };

    /// <summary>Lists service units and reads their state, skipping anything systemd never saw a unit file load for.</summary>
    public IReadOnlyList<ServiceSnapshot> GetServices()
    {
        var list = commands.Run("systemctl",
            ["list-units", "--type=service", "--all", "--plain", "--no-legend", "--no-pager"], Timeout);
        if (list.ExitCode != 0)
            throw new InvalidOperationException("systemctl list-units failed: " + FirstLine(list.Error));
        var units = ParseUnitList(list.Output);

        var snapshots = new List<ServiceSnapshot>();
        // No listed units means no show calls and an empty result.
        foreach (var batch in units.Chunk(UnitsPerCall))
        {
            // ToSnapshot returns null for unloadable units, and OfType drops those nulls.
            snapshots.AddRange(Show(batch).Select(ToSnapshot).OfType<ServiceSnapshot>());
        }
        return snapshots;
    }

    /// <summary>One service's snapshot, or null when systemd has no loadable unit for it.</summary>
    public ServiceSnapshot? GetService(string name)
    {
        var unit = UnitName(name);
        // Null when systemctl prints no block, or when the first block is not loadable.
        return Show([unit]).Select(ToSnapshot).FirstOrDefault();
    }

    /// <summary>Service units get ".service" appended; a name already carrying any unit-type suffix is taken whole.</summary>
    public static string UnitName(string name) =>
        UnitSuffixes.Any(s => name.EndsWith(s, StringComparison.Ordinal)) ? name : name + ".service";

    /// <summary>Reads the property blocks for the given units. Output is KEY=VALUE blocks separated by blank
    /// lines.</summary>
    private List<Dictionary<string, string>> Show(IReadOnlyCollection<string> units)
    {
        // "--" ends option parsing, so a unit name starting with "-" is not read as a flag.
        var arguments = new List<string> { "show", "--no-pager", "-p", string.Join(",", Properties), "--" };
        arguments.AddRange(units);
        var result = commands.Run("systemctl", arguments, Timeout);
        // show can exit nonzero for some requested units while still printing the other blocks.
        if (result.ExitCode != 0 && result.Output.Length == 0)
            throw new InvalidOperationException("systemctl show failed: " + FirstLine(result.Error));
        return ParseShow(result.Output);
    }

    /// <summary>`systemctl list-units --plain` prepends a ● to units in a failed state; strip it before trusting the name column.</summary>
    public static List<string> ParseUnitList(string output)
    {
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.TrimStart('●', '*', '×', ' ').Split(' ', 2)[0])
            .Where(unit => unit.EndsWith(".service", StringComparison.Ordinal) && !unit.Contains('\\'))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Parses systemctl show's name=value stream; blank lines separate the units' property blocks.</summary>
    public static List<Dictionary<string, string>> ParseShow(string output)
    {
        var blocks = new List<Dictionary<string, string>>();
        Dictionary<string, string>? current = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0)
            {
                current = null;
                continue;
            }
            var equals = line.IndexOf('=');
            // Skips lines with no "=" or an empty key. Only the first "=" splits, so a value
            // containing "=" stays whole.
            if (equals <= 0)
                continue;
            // A block starts at its first key, so runs of blank lines never add empty blocks.
            if (current is null)
                blocks.Add(current = new Dictionary<string, string>(StringComparer.Ordinal));
            // A repeated key in one block keeps its last value.
            current[line[..equals]] = line[(equals + 1)..];
        }
        return blocks;
    }

    /// <summary>Converts one unit's property block to a ServiceSnapshot, or null when the unit isn't loadable.</summary>
    public static ServiceSnapshot? ToSnapshot(Dictionary<string, string> p)
    {
        var id = p.GetValueOrDefault("Id", "");
        // Units with no Id, or a load state of not-found, bad-setting or error, yield no snapshot.
        if (id.Length == 0 || p.GetValueOrDefault("LoadState") is "not-found" or "bad-setting" or "error")
            return null;

        var status = p.GetValueOrDefault("ActiveState", "") switch
        {
            "active" or "reloading" or "refreshing" => "Running",
            "activating" => "StartPending",
            "deactivating" => "StopPending",
            "failed" => "Failed",
            // inactive, maintenance and anything else count as stopped.
            _ => "Stopped"
        };

        var startup = p.GetValueOrDefault("UnitFileState", "") switch
        {
            "enabled" or "enabled-runtime" => "Automatic",
            "masked" or "masked-runtime" => "Disabled",
            _ => "Manual"
        };

        // A one-shot unit that exits after running is "stopped" but not crashed.
        var userStopped = p.GetValueOrDefault("Type") == "oneshot" && p.GetValueOrDefault("RemainAfterExit") == "no";
        // An inactive unit whose start condition was checked and failed was skipped, not crashed.
        var conditionSkipped = p.GetValueOrDefault("ActiveState") == "inactive" && p.GetValueOrDefault("ConditionResult") == "no";
        if (conditionSkipped)
        {
            var timestamp = p.GetValueOrDefault("ConditionTimestampMonotonic", "0");
            // A zero or empty timestamp means the condition was never checked, so the "no" result
            // is not counted as a skip.
            conditionSkipped = timestamp is not ("0" or "");
        }
        // "ssh.service" is reported as "ssh"; other names pass through unchanged.
        return new ServiceSnapshot(
            id.EndsWith(".service", StringComparison.Ordinal) ? id[..^".service".Length] : id,
            p.GetValueOrDefault("Description") is { Length: > 0 } d ? d : null,
            status, startup,
            userStopped || conditionSkipped, false);
    }

    /// <summary>The first line of the text, trimmed.</summary>
    private static string FirstLine(string text) => text.Split('\n', 2)[0].Trim();
}
