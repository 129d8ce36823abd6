using System.Security.Cryptography.X509Certificates;

namespace WindowsMonitor.Agent;

/// <summary>The host's certificate stores, and where their certificates are in use.</summary>
public interface ICertificateSource
{
    IReadOnlyList<X509Certificate2> Read(string storeName);

    /// <summary>The places each certificate is used, keyed by its SHA-1 thumbprint.</summary>
    IReadOnlyDictionary<string, List<string>> ReadBindings();
}
