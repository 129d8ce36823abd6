using System.Reflection;

namespace WindowsMonitor.Agent;

public static class AgentInfo
{
    /// <summary>This build's version, as the project file gives it (without the source revision).</summary>
    public static string Version { get; } = typeof(AgentInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    /// <summary>Whether candidate is a later version than current; false when either is not a version number.</summary>
    public static bool IsNewer(string candidate, string current) =>
        System.Version.TryParse(candidate, out var next) && System.Version.TryParse(current, out var now) && next > now;
}
