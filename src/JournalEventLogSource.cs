using System.Globalization;
using System.Text;
using System.Text.Json;
using WindowsMonitor.Agent;

namespace LinuxMonitor.Service.Platform;

/// <summary>
/// Error-level events from the systemd journal, as produced by `journalctl`. The log names are pseudo: the whole journal (the Windows System channel)
/// or a single unit (Application). The record id is the journal cursor's sequence number, starting at 1 and always positive, so it stays above the
/// 0 that means "nothing collected yet".
/// </summary>
public class JournalEventLogSource : IEventLogSource
{
    public const string SystemLog = "System";
    public const string OwnIdentifier = "linuxmonitor";
    /// <summary>
    /// The fields Parse reads; the cursor and the timestamps come with every entry regardless.
    /// </summary>
    private const string Fields = "MESSAGE,PRIORITY,SYSLOG_IDENTIFIER,_SYSTEMD_UNIT,_COMM";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private ICommandRunner _commands;

    public JournalEventLogSource(ICommandRunner commands) => _commands = commands;

    public long? NewestRecordId(string logName)
    {
        CommandResult result;
        try
        {
            // No priority filter here, so the id is the newest entry of any level. Output is cut
            // to one field because the cursor, which carries the sequence, comes with every entry
            // anyway.
            result = _commands.Run("journalctl", [.. Selector(logName), "-n", "1", "-o", "json", "--output-fields=PRIORITY", "--no-pager", "-q"], Timeout);
        }
        catch (CommandNotFoundException ex)
        {
            throw new LogNotFoundException(logName, ex);
        }
        // This is checked before the exit code so that missing group membership gets its own
        // exception instead of the generic failure.
        if (result.Error.Contains("insufficient permissions", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("No permission to read the journal: the agent's user must be in the systemd-journal group");
        if (result.ExitCode != 0)
            throw new InvalidOperationException("journalctl failed: " + result.Error.Split('\n')[0].Trim());
        // An empty journal, or output with no parsable line, gives null.
        return result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(Parse).OfType<JournalEntry>().Select(e => (long?)e.Sequence).FirstOrDefault();
    }

    /// <remarks>
    /// journalctl orders oldest-first, so this reads newest-first (`-r`) and stops at the monitor's checkpoint instead of walking the whole
    /// journal every cycle. Only errors and worse (`-p 0..3`) are read.
    /// </remarks>
    public IEnumerable<RawEvent> ReadNewestFirst(string logName, long afterRecordId)
    {
        foreach (var line in _commands.StreamLines("journalctl",
            [.. Selector(logName), "-p", "0..3", "-r", "-o", "json", "--output-fields=" + Fields, "--no-pager", "-q"], Timeout))
        {
            if (Parse(line) is not { } entry) continue;
            // Output is newest-first, so the first entry at or below the checkpoint means every
            // later line is older too. A checkpoint of 0 reads everything, since sequences start
            // at 1.
            if (entry.Sequence <= afterRecordId) yield break;       // reached what was already kept
            if (entry.Source == OwnIdentifier) continue;            // our own timeout/save diagnostics would loop back into the log
            // Syslog priorities 0 to 2 map to level 1 and priority 3 maps to level 2. The message
            // is handed over through a lambda rather than directly.
            yield return new RawEvent(logName, entry.Sequence, entry.Source, 0, entry.Priority > 2 ? 2 : 1, entry.Time, () => entry.Message);
        }
    }

    private static string[] Selector(string logName) =>
        logName.Equals(SystemLog, StringComparison.OrdinalIgnoreCase) ? ["--system"] : ["--system", "--unit", logName];

    public record JournalEntry(long Sequence, DateTime Time, int Priority, string Source, string? Message);

    /// <summary>
    /// `-o json` may send a field as an array: the message, being binary for some producers, comes as an array of bytes — hence rebuilding it —
    /// and a repeated field as an array of strings, of which the first is taken. A line without a cursor is skipped; a missing priority counts
    /// as an error (3).
    /// </summary>
    public static JournalEntry? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            if (Text(root, "__CURSOR") is not { } cursor || SequenceOf(cursor) is not { } sequence) return null;
            // The timestamp is in microseconds since the Unix epoch, so 1,500,000 becomes
            // 15,000,000 ticks, 1.5 seconds past it. A missing value, or one with a sign or
            // spaces, falls back to now.
            var realtime = long.TryParse(Text(root, "__REALTIME_TIMESTAMP"), NumberStyles.None, CultureInfo.InvariantCulture, out var micros)
                ? DateTime.UnixEpoch.AddTicks(micros * TimeSpan.TicksPerMicrosecond) : DateTime.UtcNow;
            var priority = int.TryParse(Text(root, "PRIORITY"), NumberStyles.None, CultureInfo.InvariantCulture, out var syslog) ? syslog : 3;
            var unit = Text(root, "_SYSTEMD_UNIT");
            // For example, sshd.service becomes sshd.
            if (unit is not null && unit.EndsWith(".service", StringComparison.Ordinal)) unit = unit[..^".service".Length];
            var source = Text(root, "SYSLOG_IDENTIFIER") ?? unit ?? Text(root, "_COMM") ?? "journal";
            return new JournalEntry(sequence, realtime, priority, source, Text(root, "MESSAGE"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Cursor parts are separated by `;` and the record's own sequence number starts with `i=` in hexadecimal.
    /// </summary>
    public static long? SequenceOf(string cursor)
    {
        foreach (var part in cursor.Split(';'))
            if (part.StartsWith("i=", StringComparison.Ordinal)
                && long.TryParse(part[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var sequence)) return sequence;
        return null;
    }

    private static string? Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return null;
        return value.ValueKind == JsonValueKind.Array
            ? (value.GetArrayLength() > 0 && value[0].ValueKind == JsonValueKind.Number
                ? Encoding.UTF8.GetString([.. value.EnumerateArray().Select(b => b.TryGetByte(out var byteValue) ? byteValue : (byte)'?')])
                : value.GetArrayLength() > 0 && value[0].ValueKind == JsonValueKind.String ? value[0].GetString() : null)
            : value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
