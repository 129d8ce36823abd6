namespace WindowsMonitor.Agent;

/// <summary>The host's services and their states.</summary>
public interface IServiceSource
{
    IReadOnlyList<ServiceSnapshot> GetServices();

    /// <summary>One service by name, or null when the host has none by that name.</summary>
    ServiceSnapshot? GetService(string name);
}

/// <summary>
/// A service as collected. Status is Running, StartPending, StopPending, Failed or Stopped; StartType is Automatic, Manual or
/// Disabled. StoppedOnPurpose marks a service that is stopped without having crashed (it ran once and exited, or its start
/// condition skipped it). DelayedAutoStart is Windows' delayed automatic start, which Linux does not have.
/// </summary>
public record ServiceSnapshot(string Name, string? Description, string Status, string StartType, bool StoppedOnPurpose, bool DelayedAutoStart);
