/*
 * Builds a host folder with nginx, Apache, Postfix and Dovecot configurations, a Let's Encrypt
 * certificate and an extra certificate path. It then checks what each certificate store yields and
 * which bindings the server configurations give.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LinuxMonitor.Service.Platform;
using Microsoft.Extensions.Logging.Abstractions;

namespace LinuxMonitor.Service.Tests;

public class CertificateTests
{
    [Fact]
    public void ReadsEveryStoreWithItsBindings()
    {
        // A CA certificate appears both behind the www leaf and alone in /srv/certs. Each store
        // still expects a single subject, so authority certificates are never listed.
        var authority = Certificate("CN=Test Authority", authority: true);
        var root = Stubs.NewFolder(
            ("etc/nginx/nginx.conf", "events {}\nhttp {\n    include sites/*.conf;\n}\n"),
            ("etc/nginx/sites/www.conf", "server { listen 443 ssl; server_name www.example.org; ssl_certificate /etc/ssl/www.pem; }\n"),
            ("etc/apache2/apache2.conf", "<VirtualHost *:8443>\n  ServerName intranet.example.org\n  SSLCertificateFile /etc/ssl/intranet.pem\n</VirtualHost>\n"),
            ("etc/postfix/main.cf", "smtpd_tls_cert_file = /etc/ssl/mail.pem\n"),
            ("etc/dovecot/conf.d/10-ssl.conf", "ssl_cert = </etc/ssl/mail.pem\n"),
            ("etc/ssl/www.pem", Certificate("CN=www.example.org") + authority),
            ("etc/ssl/intranet.pem", Certificate("CN=intranet.example.org")),
            ("etc/ssl/mail.pem", Certificate("CN=mail.example.org")),
            ("etc/letsencrypt/live/example.org/cert.pem", Certificate("CN=example.org")),
            ("srv/certs/authority.pem", authority),
            ("srv/certs/api.crt", Certificate("CN=api.example.org")));
        var source = new LinuxCertificateSource(new HostFiles(root), ["/srv/certs"], NullLogger.Instance);

        var stores = LinuxCertificateSource.Stores.ToDictionary(s => s, s => source.Read(s));
        var bindings = source.ReadBindings();

        // The stores come in Stores order: nginx, apache, postfix, dovecot, letsencrypt, then the
        // configured path. Postfix and Dovecot both read mail.pem, so that subject appears twice.
        Assert.Equal(["CN=www.example.org", "CN=intranet.example.org", "CN=mail.example.org", "CN=mail.example.org", "CN=example.org", "CN=api.example.org"],
            stores.Values.Select(c => c.Single().Subject));
        Assert.Equal(["https www.example.org:443"], bindings[stores["nginx"][0].Thumbprint]);
        Assert.Equal(["https intranet.example.org:8443"], bindings[stores["apache"][0].Thumbprint]);
        // Postfix and Dovecot name the same file, so its one thumbprint collects both bindings.
        Assert.Equal(["smtp", "imap/pop3"], bindings[stores["postfix"][0].Thumbprint]);
        // Only www, intranet and mail are bound. Certificates that no configuration names get no
        // entry.
        Assert.Equal(3, bindings.Count);
        // An unknown store name throws rather than returning an empty list.
        Assert.Throws<CryptographicException>(() => source.Read("windows"));
    }

    /// <summary>
    /// A self-signed P-256 certificate, valid from a day ago for 90 days, whose basic constraints
    /// mark it as a CA or not.
    /// </summary>
    private static string Certificate(string subject, bool authority = false)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        // The trailing newline keeps two PEM blocks apart when they are concatenated into one
        // file.
        return certificate.ExportCertificatePem() + "\n";
    }
}
