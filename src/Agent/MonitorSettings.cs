namespace WindowsMonitor.Agent.Configuration;

/// <summary>
/// The agent's settings, bound from the section MonitorSettings of appsettings.json and the environment
/// (MonitorSettings__Name).
/// </summary>
public class MonitorSettings
{
    /// <summary>The key this server reports to the hub with; empty until the server is registered.</summary>
    public string ApiKey { get; set; } = "";

    public string HubUrl { get; set; } = "";

    public bool EnableSelfUpdate { get; set; } = true;

    /// <summary>The release signing key: base64 of its DER SubjectPublicKeyInfo. Without it there is no self-update.</summary>
    public string? UpdatePublicKey { get; set; }

    public int UpdateCheckIntervalHours { get; set; } = 24;

    public int UpdateRollbackMinutes { get; set; } = 10;

    public string DataDirectory { get; set; } = "/var/lib/linuxmonitor";

    /// <summary>The journal logs read: System (the whole journal) and unit names. Configured names are added to System.</summary>
    public List<string> EventLogs { get; set; } = ["System"];

    /// <summary>Certificate files, or folders of them, to watch besides the servers' own.</summary>
    public List<string> CertificatePaths { get; set; } = [];
}
