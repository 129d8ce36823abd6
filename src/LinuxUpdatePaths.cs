using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace LinuxMonitor.Service.Platform;

/// <summary>
/// The self-update's files: the installed program, the state directory the service shares with it, and root's work
/// directory for downloads and markers.
/// </summary>
public record LinuxUpdatePaths(string Program, string StateDirectory, string WorkDirectory)
{
    /// <summary>The running build's <c>linuxmonitor</c> and the configured data directory.</summary>
    public static LinuxUpdatePaths Installed(MonitorSettings settings) =>
        new(Path.Combine(AppContext.BaseDirectory, "linuxmonitor"), settings.DataDirectory, Path.Combine(settings.DataDirectory, "update"));

    /// <summary>The markers that the self-update and the service share.</summary>
    public UpdateState State => new(Path.Combine(StateDirectory, "updates"), WorkDirectory);
}
