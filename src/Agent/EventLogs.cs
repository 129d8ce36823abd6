namespace WindowsMonitor.Agent;

/// <summary>
/// An event log the collector reads: its newest record id, and its events newest first down to a checkpoint.
/// </summary>
public interface IEventLogSource
{
    /// <summary>The id of the log's newest record of any level; null when the log is empty.</summary>
    long? NewestRecordId(string logName);

    IEnumerable<RawEvent> ReadNewestFirst(string logName, long afterRecordId);
}

/// <summary>
/// One event as a source read it. Level 1 is critical and 2 is an error; the message is only built when it is asked for.
/// </summary>
public record RawEvent(string LogName, long RecordId, string Source, int EventId, int Level, DateTime Time, Func<string?> Message);

/// <summary>The log cannot be read on this host at all.</summary>
public class LogNotFoundException(string logName, Exception inner)
    : Exception($"The event log {logName} cannot be read: {inner.Message}", inner);
