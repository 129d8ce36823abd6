namespace LinuxMonitor.Service.Platform;

/// <summary>A certificate file a server's configuration names, and where the server uses it (null when that is not known).</summary>
public record CertificateUse(string File, string? Binding);
