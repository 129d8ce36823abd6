using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent;

namespace LinuxMonitor.Service.Platform;

/// <summary>
/// The collector's certificates on Linux. The store names are the servers whose configurations name certificates, Let's Encrypt's live folder and
/// the configured paths (`files`); the bindings tie a server's certificates to the places where the server uses them.
/// </summary>
public class LinuxCertificateSource : ICertificateSource
{
    public static readonly string[] Stores = ["nginx", "apache", "postfix", "dovecot", "letsencrypt", "files"];
    private static readonly string[] CertificateExtensions = [".pem", ".crt", ".cer"];
    /// <summary>
    /// A directory path in the collector's config must not turn a collection cycle into hundreds of parsed certificates.
    /// </summary>
    private const int MaxFilesPerFolder = 500;

    private HostFiles _files;
    private IReadOnlyList<string> _certificatePaths;
    private ILogger _logger;
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    public LinuxCertificateSource(HostFiles files, IReadOnlyList<string> certificatePaths, ILogger logger)
    {
        _files = files;
        _certificatePaths = certificatePaths;
        _logger = logger;
    }

    public IReadOnlyList<X509Certificate2> Read(string storeName)
    {
        // Store names match case-insensitively, and an unknown name throws rather than returning
        // an empty list.
        IEnumerable<(string File, bool SkipAuthorities)> paths = storeName.ToLowerInvariant() switch
        {
            "nginx" => ServerConfigs.Nginx(_files, "/etc/nginx/nginx.conf").Select(u => (u.File, false)),
            "apache" => ServerConfigs.Apache(_files, "/etc/apache2/apache2.conf").Select(u => (u.File, false)),
            "postfix" => ServerConfigs.Postfix(_files, "/etc/postfix/main.cf").Select(u => (u.File, false)),
            "dovecot" => ServerConfigs.Dovecot(_files, "/etc/dovecot").Select(u => (u.File, false)),
            // live/ holds symlinks into archive/; cert.pem only.
            "letsencrypt" => _files.List("/etc/letsencrypt/live").Where(n => _files.Exists($"/etc/letsencrypt/live/{n}/cert.pem"))
                .Select(n => ($"/etc/letsencrypt/live/{n}/cert.pem", false)),
            "files" => _certificatePaths.SelectMany(ExpandPath),
            _ => throw new CryptographicException($"Unknown certificate store {storeName} (Linux: {string.Join(", ", Stores)})")
        };
        var certificates = new List<X509Certificate2>();
        // A file named by several directives is loaded only once, and its first occurrence decides
        // SkipAuthorities.
        foreach (var entry in paths.DistinctBy(p => p.File, StringComparer.Ordinal))
        {
            var loaded = Load(entry.File, entry.SkipAuthorities);
            if (loaded is not null) certificates.Add(loaded);
        }
        return certificates;
    }

    /// <summary>
    /// The live configuration's bindings, keyed by SHA-1 thumbprint, read from the server configurations whatever the store list.
    /// </summary>
    public IReadOnlyDictionary<string, List<string>> ReadBindings()
    {
        var bindings = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var use in ServerConfigs.Nginx(_files, "/etc/nginx/nginx.conf")
            .Concat(ServerConfigs.Apache(_files, "/etc/apache2/apache2.conf"))
            .Concat(ServerConfigs.Postfix(_files, "/etc/postfix/main.cf"))
            .Concat(ServerConfigs.Dovecot(_files, "/etc/dovecot"))
            .Where(u => u.Binding is not null)
            .GroupBy(u => u.File, StringComparer.Ordinal))
        {
            // Grouping by file loads each certificate once however many bindings it has. It is
            // disposed here because only its thumbprint is kept.
            using var certificate = Load(use.Key, false);
            if (certificate is null) continue;
            // Keys are stored in uppercase, though lookups ignore case anyway.
            var thumbprint = certificate.Thumbprint.ToUpperInvariant();
            if (!bindings.TryGetValue(thumbprint, out var list)) bindings[thumbprint] = list = [];
            // Bindings already listed for this thumbprint are not repeated, including ones added
            // from another file that holds the same certificate.
            foreach (var binding in use.Select(u => u.Binding).Where(b => !list.Contains(b!))) list.Add(binding!);
        }
        return bindings;
    }

    /// <summary>
    /// A configured path is a certificate file or a folder of them; a folder may also hold authorities, which are skipped there.
    /// </summary>
    private IEnumerable<(string File, bool SkipAuthorities)> ExpandPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return [];
        // Anything that is not a folder, including a path that does not exist, is tried as a file.
        // Load stays silent when the file is missing.
        if (!Directory.Exists(_files.PathOf(path))) return [(path, false)];
        // The cap counts only names with a certificate extension, so other files in the folder do
        // not use it up.
        return _files.List(path).Where(n => CertificateExtensions.Any(e => n.EndsWith(e, StringComparison.OrdinalIgnoreCase))).Take(MaxFilesPerFolder)
            .Select(n => (path.TrimEnd('/') + "/" + n, true));
    }

    /// <summary>
    /// Both forms that occur in practice: one certificate per PEM file, or the whole chain — signing authorities included — in one file, of which
    /// the first is kept. With skipAuthorities the first certificate that is not an authority is kept instead.
    /// </summary>
    private X509Certificate2? Load(string path, bool skipAuthorities)
    {
        // The paths are the collected host's; PathOf maps them to where they can be read.
        var physical = _files.PathOf(path);
        try
        {
            var certificates = new X509Certificate2Collection();
            // Non-PEM content throws here. Swallowing it lets the binary load below try the file,
            // and that load's own failure is caught further down.
            try { certificates.ImportFromPemFile(physical); }
            catch (CryptographicException) { }
            if (certificates.Count == 0) certificates.Add(X509CertificateLoader.LoadCertificateFromFile(physical));
            X509Certificate2? leaf = null;
            foreach (var certificate in certificates)
                if (leaf is null && !(skipAuthorities && IsCertificateAuthority(certificate))) leaf = certificate;
                else certificate.Dispose();
            return leaf;
        }
        catch (UnauthorizedAccessException)
        {
            WarnOnce(path, "Cannot read certificate {Path}: no permission for the agent's user (see the agent's INSTALL.md)");
        }
        catch (Exception ex) when (ex is IOException || ex is CryptographicException)
        {
            // A missing standard store is every folder that is not installed; a file that exists but cannot be read is something else.
            if (File.Exists(physical))
                WarnOnce(path, "Cannot read certificate {Path}: " + ex.Message.Replace("{", "{{").Replace("}", "}}"));
        }
        return null;
    }

    private static bool IsCertificateAuthority(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);

    private void WarnOnce(string path, string message)
    {
        // Only the first failure per path is logged for this instance's lifetime, so an unreadable
        // file does not warn on every read.
        lock (_warned)
            if (!_warned.Add(path)) return;
        _logger.LogWarning(message, path);
    }
}
