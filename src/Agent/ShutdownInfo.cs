namespace WindowsMonitor.Contracts;

/// <summary>How a boot ended: Restart, PowerOff, Shutdown or Unexpected, and when.</summary>
public class ShutdownInfo
{
    public required string Kind { get; init; }

    public DateTime Time { get; init; }
}
