/*
 * Checks how ServerConfigs turns nginx, Apache, Postfix and Dovecot configuration files into
 * CertificateUse pairs: a certificate path and a binding text. That includes inheritance, relative
 * paths, skipped variables and the listen forms.
 */
using LinuxMonitor.Service.Platform;

namespace LinuxMonitor.Service.Tests;

public class ServerConfigTests
{
    [Fact]
    public void NginxServersInheritTakeOverAndListen()
    {
        var files = new HostFiles(Stubs.NewFolder(("etc/nginx/nginx.conf", """
            http {
                ssl_certificate /etc/ssl/default.pem;
                server { listen 443 ssl; server_name _; }
                server { ssl on; listen [::]:8443; listen 127.0.0.1; server_name a.example b.example; ssl_certificate "own.pem"; }
                server { listen 443 ssl; ssl_certificate /etc/ssl/$ssl_server_name.pem; }
                server { listen 80; server_name plain.example; ssl_certificate /etc/ssl/plain.pem; }
            }
            stream { server { listen 993 ssl; server_name ignored; ssl_certificate /etc/ssl/stream.pem; } }
            """)));

        // The first server inherits the http-level certificate, and server_name _ becomes "*".
        // Relative own.pem resolves under /etc/nginx. "ssl on" makes both listens count, and a
        // bare address defaults to 80. A path with $ssl_server_name yields nothing. A server whose
        // only listen lacks ssl still appears, at 443. Stream servers become "tls *:port" and
        // ignore server_name.
        Assert.Equal([
            new CertificateUse("/etc/ssl/default.pem", "https *:443"),
            new CertificateUse("/etc/nginx/own.pem", "https a.example:8443"), new CertificateUse("/etc/nginx/own.pem", "https b.example:8443"),
            new CertificateUse("/etc/nginx/own.pem", "https a.example:80"), new CertificateUse("/etc/nginx/own.pem", "https b.example:80"),
            new CertificateUse("/etc/ssl/plain.pem", "https plain.example:443"),
            new CertificateUse("/etc/ssl/stream.pem", "tls *:993")], ServerConfigs.Nginx(files));
    }

    [Theory]
    [InlineData("[::]", 80)]
    [InlineData("localhost", 80)]
    [InlineData("unix:/run/nginx.sock", null)]
    [InlineData("default_server", null)]
    public void ListenPortReadsNginxAddresses(string address, int? port) => Assert.Equal(port, ServerConfigs.ListenPort(address));

    [Fact]
    public void ApachePostfixAndDovecotNameTheirCertificates()
    {
        var files = new HostFiles(Stubs.NewFolder(
            ("etc/apache2/apache2.conf", "SSLCertificateFile /etc/ssl/global.pem\nIncludeOptional sites-enabled/*.conf\n"),
            ("etc/apache2/sites-enabled/mail.conf", """
                <VirtualHost 192.0.2.1:443 [2001:db8::1]:8443>
                    ServerAlias webmail.example.org
                    ServerName mail.example.org:443
                    SSLCertificateFile \
                        "ssl/mail.pem"
                    SSLCertificateFile ${APACHE_CERT}
                </VirtualHost>
                """),
            ("etc/postfix/main.cf", "# smtpd_tls_cert_file = /etc/ssl/old.pem\nsmtpd_tls_chain_files =\n    /etc/ssl/rsa.pem,\n    /etc/ssl/ec.pem $x.pem\n"),
            ("etc/dovecot/dovecot.conf", "ssl_cert = </etc/ssl/dovecot.pem\n"),
            ("etc/dovecot/conf.d/10-ssl.conf", "local 192.0.2.1 {\n  ssl_server_cert_file = \"/etc/ssl/local.pem\"\n}\n")));

        // A certificate outside any VirtualHost has a null binding. In the vhost, the port after
        // ServerName is dropped, aliases are added, a backslash continues the line, and quoted
        // relative paths resolve under /etc/apache2. ${APACHE_CERT} yields nothing. Uses are
        // listed per address port, then per name.
        Assert.Equal([
            new CertificateUse("/etc/ssl/global.pem", null),
            new CertificateUse("/etc/apache2/ssl/mail.pem", "https mail.example.org:443"), new CertificateUse("/etc/apache2/ssl/mail.pem", "https webmail.example.org:443"),
            new CertificateUse("/etc/apache2/ssl/mail.pem", "https mail.example.org:8443"), new CertificateUse("/etc/apache2/ssl/mail.pem", "https webmail.example.org:8443")],
            ServerConfigs.Apache(files));
        // The commented line is ignored. The chain file list continues over indented lines and
        // splits on commas, and the $x.pem entry is skipped.
        Assert.Equal([new CertificateUse("/etc/ssl/rsa.pem", "smtp"), new CertificateUse("/etc/ssl/ec.pem", "smtp")], ServerConfigs.Postfix(files));
        // "<" before a path marks a file name. conf.d is read after dovecot.conf, and a nested
        // local block's quoted ssl_server_cert_file is also found.
        Assert.Equal([new CertificateUse("/etc/ssl/dovecot.pem", "imap/pop3"), new CertificateUse("/etc/ssl/local.pem", "imap/pop3")], ServerConfigs.Dovecot(files));
    }
}
