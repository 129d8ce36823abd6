/*
 * Checks journal reading against a journal given as JSON lines in the state folder. Record ids
 * follow the line order: the first two lines are 1 and 2, and the appended ones are 3 to 6.
 */
using LinuxMonitor.Service.Platform;

namespace LinuxMonitor.Service.Tests;

[Collection(Stubs.Collection)]
public class JournalTests
{
    [Fact]
    public void ReadsNewErrorsOfTheJournalAndOfAUnit()
    {
        var state = Stubs.NewState(("journal.jsonl", """
            {"PRIORITY":"3","SYSLOG_IDENTIFIER":"kernel","MESSAGE":"before the start"}
            {"PRIORITY":"6","SYSLOG_IDENTIFIER":"sshd","MESSAGE":"accepted"}

            """));
        var journal = new JournalEventLogSource(new CommandRunner());
        // Taken before the append, so only records after 2 may come back.
        var checkpoint = journal.NewestRecordId(JournalEventLogSource.SystemLog)!.Value;
        File.AppendAllLines(Path.Combine(state, "journal.jsonl"), [
            """{"PRIORITY":"3","_SYSTEMD_UNIT":"nginx.service","MESSAGE":"bind failed"}""",
            """{"PRIORITY":"2","SYSLOG_IDENTIFIER":"linuxmonitor","MESSAGE":"own diagnostics"}""",
            """{"PRIORITY":"2","_COMM":"sshd","MESSAGE":"out of memory"}""",
            """{"PRIORITY":"6","SYSLOG_IDENTIFIER":"cron","MESSAGE":"job ran"}"""]);

        var system = journal.ReadNewestFirst(JournalEventLogSource.SystemLog, checkpoint).ToList();
        var nginx = journal.ReadNewestFirst("nginx", 0).ToList();

        Assert.Equal(2, checkpoint);
        // Record 4 has error priority but is the monitor's own identifier, and record 6 is
        // informational; both are left out. Priorities 2 and 3 come out as levels 1 and 2. The
        // nginx source is the unit name without ".service".
        Assert.Equal([(5L, "sshd", 1, "out of memory"), (3L, "nginx", 2, "bind failed")],
            system.Select(e => (e.RecordId, e.Source, e.Level, e.Message())));
        // A unit log keeps only that unit's entries, and a checkpoint of 0 returns all of them.
        Assert.Equal([3L], nginx.Select(e => e.RecordId));
        Assert.Equal(3, journal.NewestRecordId("nginx"));
    }

    [Fact]
    public void ParseReadsTheFieldsJournalctlSends()
    {
        // The cursor's i= value is hexadecimal (1f gives 31). The timestamp is in microseconds
        // (1500000 gives 1.5 s). MESSAGE may be a byte array, and for a repeated SYSLOG_IDENTIFIER
        // the first value wins.
        var entry = JournalEventLogSource.Parse(
            """{"__CURSOR":"s=ab;i=1f;b=cd","__REALTIME_TIMESTAMP":"1500000","MESSAGE":[104,105],"SYSLOG_IDENTIFIER":["cron","CRON"],"PRIORITY":"2"}""");
        Assert.Equal(new JournalEventLogSource.JournalEntry(31, DateTime.UnixEpoch.AddSeconds(1.5), 2, "cron", "hi"), entry);

        var sparse = JournalEventLogSource.Parse("""{"__CURSOR":"i=2","_SYSTEMD_UNIT":"ssh.service","_COMM":"sshd"}""")!;
        // Without PRIORITY the entry counts as 3. The unit, stripped of ".service", wins over
        // _COMM.
        Assert.Equal((3, "ssh"), (sparse.Priority, sparse.Source));
        Assert.Equal("journal", JournalEventLogSource.Parse("""{"__CURSOR":"i=2"}""")!.Source);

        // An entry is dropped when it has no cursor, when the cursor has no i= part, or when the
        // line is not JSON.
        Assert.Null(JournalEventLogSource.Parse("""{"MESSAGE":"no cursor"}"""));
        Assert.Null(JournalEventLogSource.Parse("""{"__CURSOR":"s=ab"}"""));
        Assert.Null(JournalEventLogSource.Parse("not json"));
    }
}
