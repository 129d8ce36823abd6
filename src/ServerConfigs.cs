/*
 * Finds the TLS certificate files named in nginx, Apache, Postfix and Dovecot configuration, read
 * through HostFiles, and returns each as a CertificateUse holding the path and a listener label,
 * or null where none is known. Nginx text is tokenized into a directive tree, with include
 * expanded in place, and server blocks inherit certificates from their enclosing http or stream
 * block. Apache is read as a flat directive stream in which the current VirtualHost is the only
 * state carried between lines. Postfix and Dovecot share one key = value reader, and the nginx and
 * Apache include handling shares Glob; both recursive readers stop past MaxIncludeDepth.
 */
namespace LinuxMonitor.Service.Platform;

using System.Text.RegularExpressions;

/// <summary>
/// Parsers that find the TLS certificates configured for nginx, Apache,
/// Postfix and Dovecot, each with the listener it is served on where the
/// configuration names one.
/// </summary>
public static partial class ServerConfigs
{
    /// <summary>
    /// Depth starts at 0 and grows by one per include, so files nested deeper than ten includes are
    /// read as empty, which also ends include cycles.
    /// </summary>
    private const int MaxIncludeDepth = 10;

    /* ---------------------------------------------------------------- Nginx */

    public static List<CertificateUse> Nginx(HostFiles files, string mainFile = "/etc/nginx/nginx.conf")
    {
        var result = new List<CertificateUse>();
        if (!files.Exists(mainFile))
        {
            return result;
        }

        // For the default path this is "/etc/nginx"; relative includes and relative certificate
        // paths at every include level resolve against it.
        var baseDir = Path.GetDirectoryName(mainFile)!;
        // Only top-level http and stream blocks are searched; an include inside them has already
        // been spliced in, so servers from included files appear here too.
        foreach (var root in ParseNginx(files, mainFile, baseDir, 0)
            .Where(d => d.Block != null && d.Name is "http" or "stream"))
        {
            var block = root.Block!;
            // Certificates set at the http or stream level become the default for servers that
            // have no ssl_certificate of their own.
            var defaultCerts = Certificates(block, baseDir);
            foreach (var server in block.Where(d => d.Name == "server" && d.Block != null))
            {
                AddNginxServer(result, server.Block!, defaultCerts, baseDir, root.Name == "stream");
            }
        }
        return result;
    }

    private static void AddNginxServer(
        List<CertificateUse> result,
        List<NginxDirective> server,
        List<string> inherited,
        string baseDir,
        bool stream)
    {
        var own = Certificates(server, baseDir);
        // The choice depends on whether any ssl_certificate directive exists, not on the filtered
        // list, so a server whose only certificate uses a variable ends up with none and does not
        // fall back to the inherited default.
        var certs = server.Any(d => d.Name == "ssl_certificate") ? own : inherited;
        if (certs.Count == 0)
        {
            return;
        }

        // With "ssl on" every listen directive counts as TLS; otherwise a listen needs an ssl or
        // quic flag after its address, so "listen 443 ssl;" gives 443 and "listen 80;" is skipped.
        var sslOn = server.Any(d => d.Name == "ssl" && d.Args.FirstOrDefault() == "on");
        var ports = server.Where(d => d.Name == "listen" && d.Args.Count > 0 &&
                                      (sslOn || d.Args.Skip(1).Any(a => a is "ssl" or "quic")))
            .Select(d => ListenPort(d.Args[0]))
            .OfType<int>()
            .Distinct()
            .ToList();
        // An http server with its own certificate but no TLS listen is given 443; inherited
        // certificates or stream servers get no default port and are recorded below with a null
        // listener.
        if (ports.Count == 0 && own.Count > 0 && !stream)
        {
            ports.Add(443);
        }

        // "_" and empty names are catch-all placeholders and become "*".
        var names = server.Where(d => d.Name == "server_name")
            .SelectMany(d => d.Args)
            .Select(n => n is "_" or "" or "\"\"" ? "*" : n)
            .Distinct()
            .ToList();
        if (names.Count == 0 || stream)
        {
            names = ["*"];
        }

        // Each certificate is paired with every port and name, so 2 certificates, 2 ports and 2
        // names give 8 entries such as "https example.com:443" or "tls *:853".
        foreach (var certificate in certs)
        {
            if (ports.Count == 0)
            {
                result.Add(new CertificateUse(certificate, null));
                continue;
            }
            foreach (var port in ports)
            {
                foreach (var name in names)
                {
                    result.Add(new CertificateUse(certificate, $"{(stream ? "tls" : "https")} {name}:{port}"));
                }
            }
        }
    }

    /// <summary>
    /// Only single-argument paths without variables or inline data: content are kept; "certs/a.pem"
    /// under baseDir "/etc/nginx" becomes "/etc/nginx/certs/a.pem".
    /// </summary>
    private static List<string> Certificates(List<NginxDirective> block, string baseDir) =>
        block.Where(d => d.Name == "ssl_certificate" && d.Args.Count == 1 &&
                         !d.Args[0].Contains('$') && !d.Args[0].StartsWith("data:", StringComparison.Ordinal))
            .Select(d => Path.IsPathRooted(d.Args[0]) ? d.Args[0] : Path.Combine(baseDir, d.Args[0]))
            .ToList();

    /// <summary>Port of an nginx listen address argument: the explicit port or
    /// bare port number, 80 for an address without a port, and null for unix:
    /// sockets and other arguments that are neither.</summary>
    public static int? ListenPort(string address)
    {
        if (address.StartsWith("unix:", StringComparison.Ordinal))
        {
            return null;
        }
        // Comparing against the last ']' keeps an IPv6 literal's own colons from being read as the
        // port separator.
        var sep = address.LastIndexOf(':');
        var bracket = address.LastIndexOf(']');
        // Examples: "[::1]:8443" and "*:443" give 8443 and 443, and "8080" parses whole.
        if (int.TryParse(sep > bracket ? address[(sep + 1)..] : address, out var port) && port is > 0 and < 65536)
        {
            return port;
        }
        return sep > bracket || address.Contains('.') || address.StartsWith('[') || address == "localhost"
            ? 80
            : null;
    }

    /* -------------------------------------------------------------- parsing */
    /* Nginx's configuration language: ';' terminated directives, '#' comments,
       '{}' blocks, single or double quoted arguments. include is resolved by
       the parser itself so every file comes through this one path. */

    private sealed record NginxDirective(string Name, List<string> Args, List<NginxDirective>? Block);

    private static List<NginxDirective> ParseNginx(HostFiles files, string file, string baseDir, int depth)
    {
        // An unreadable file, like one past the depth limit, contributes no directives.
        if (depth > MaxIncludeDepth || files.Read(file) is not { } text)
        {
            return [];
        }
        var tokens = TokenizeNginx(text);
        var position = 0;
        // Position is shared by reference with every nested block parse, so each returns having
        // consumed through its closing brace.
        return ParseNginxBlock(files, tokens, ref position, baseDir, depth);
    }

    private static List<NginxDirective> ParseNginxBlock(
        HostFiles files, List<string> tokens, ref int position, string baseDir, int depth)
    {
        var directives = new List<NginxDirective>();
        var words = new List<string>();
        while (position < tokens.Count)
        {
            var token = tokens[position++];
            switch (token)
            {
                case ";":
                    if (words.Count > 0)
                    {
                        // An include with exactly one pattern is replaced by the top-level
                        // directives of each matched file, spliced into the current block; any
                        // other include form stays an ordinary directive.
                        if (words[0] == "include" && words.Count == 2)
                        {
                            foreach (var included in Glob(files, words[1], baseDir))
                            {
                                // The main file's directory is passed on unchanged, so an included
                                // file's own relative includes still resolve from there.
                                directives.AddRange(ParseNginx(files, included, baseDir, depth + 1));
                            }
                        }
                        else
                        {
                            directives.Add(new NginxDirective(words[0], words.Skip(1).ToList(), null));
                        }
                    }
                    words = [];
                    break;

                case "{":
                    // The nested call consumes up to the matching "}"; a block with no preceding
                    // words is parsed and dropped.
                    var block = ParseNginxBlock(files, tokens, ref position, baseDir, depth);
                    if (words.Count > 0)
                    {
                        directives.Add(new NginxDirective(words[0], words.Skip(1).ToList(), block));
                    }
                    words = [];
                    break;

                // A "}" ends the current block; met at a file's top level it ends that file's
                // parse, and words not yet closed by ';' are dropped.
                case "}":
                    return directives;

                default:
                    words.Add(token);
                    break;
            }
        }
        // Running out of tokens returns what was collected, so an unclosed block keeps its
        // directives.
        return directives;
    }

    private static List<string> TokenizeNginx(string text)
    {
        var tokens = new List<string>();
        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            if (char.IsWhiteSpace(character))
            {
                index++;
            }
            else if (character == '#')
            {
                while (index < text.Length && text[index] != '\n')
                {
                    index++;
                }
            }
            else if (character is ';' or '{' or '}')
            {
                tokens.Add(character.ToString());
                index++;
            }
            else if (character is '"' or '\'')
            {
                var quoted = new System.Text.StringBuilder();
                index++;
                while (index < text.Length && text[index] != character)
                {
                    // A backslash keeps the next character literally, so an escaped quote does not
                    // end the argument.
                    if (text[index] == '\\' && index + 1 < text.Length)
                    {
                        index++;
                    }
                    quoted.Append(text[index]);
                    index++;
                }
                // Steps over the closing quote; an unterminated quote runs to the end of the text.
                index++;
                tokens.Add(quoted.ToString());
            }
            else
            {
                var start = index;
                while (index < text.Length && !char.IsWhiteSpace(text[index]) &&
                       text[index] is not (';' or '{' or '}'))
                {
                    index++;
                }
                tokens.Add(text[start..index]);
            }
        }
        return tokens;
    }

    /* --------------------------------------------------------------- Apache */
    /* Certificates inside a VirtualHost are served on its ports under its
       ServerName and ServerAlias names; ones outside any VirtualHost are
       recorded without a listener. */

    private sealed class VirtualHost(List<int> ports)
    {
        /// <summary>
        /// ServerName is inserted at the front and ServerAlias values appended, so the primary name
        /// comes first whatever the order in the file.
        /// </summary>
        public List<string> Names { get; } = [];
        public List<string> Certificates { get; } = [];

        public void AddTo(List<CertificateUse> result)
        {
            // A host with no names is labelled "*"; one with no certificates or no ports adds
            // nothing.
            var names = Names.Count == 0 ? ["*"] : Names.Distinct().ToList();
            foreach (var certificate in Certificates)
            {
                foreach (var port in ports)
                {
                    foreach (var name in names)
                    {
                        result.Add(new CertificateUse(certificate, $"https {name}:{port}"));
                    }
                }
            }
        }
    }

    public static List<CertificateUse> Apache(HostFiles files, string mainFile = "/etc/apache2/apache2.conf")
    {
        var result = new List<CertificateUse>();
        if (!files.Exists(mainFile))
        {
            return result;
        }
        // Include patterns and relative SSLCertificateFile paths both resolve against this
        // directory.
        var serverRoot = Path.GetDirectoryName(mainFile)!;
        // Only one VirtualHost is tracked; opening another replaces it, and a host is recorded
        // only when a closing tag is read while it is open.
        VirtualHost? host = null;
        foreach (var (name, arguments) in ApacheDirectives(files, mainFile, serverRoot, 0))
        {
            // Directive names are matched case-insensitively.
            switch (name.ToLowerInvariant())
            {
                case "<virtualhost":
                    // Whitespace splitting leaves the '>' on the last address, hence the trim;
                    // "<VirtualHost *:443 *:8443>" gives ports 443 and 8443, and an address
                    // without a port gives 80.
                    host = new VirtualHost(arguments.Select(a => ListenPort(a.TrimEnd('>')) ?? 80)
                        .Distinct().ToList());
                    break;
                case "</virtualhost>":
                case "</virtualhost":
                    host?.AddTo(result);
                    host = null;
                    break;
                case "servername":
                    if (host != null && arguments.Count > 0)
                    {
                        // "example.com:443" is stored as "example.com".
                        host.Names.Insert(0, arguments[0].Split(':')[0]);
                    }
                    break;
                case "serveralias":
                    if (host != null)
                    {
                        host.Names.AddRange(arguments);
                    }
                    break;
                case "sslcertificatefile":
                    // Multi-argument values and ${...} references are not resolved and are
                    // skipped.
                    if (arguments.Count != 1 || arguments[0].Contains("${", StringComparison.Ordinal))
                    {
                        break;
                    }
                    var path = Path.IsPathRooted(arguments[0])
                        ? arguments[0]
                        : Path.Combine(serverRoot, arguments[0]);
                    if (host != null)
                    {
                        host.Certificates.Add(path);
                    }
                    else
                    {
                        // A certificate outside any VirtualHost has no known listener.
                        result.Add(new CertificateUse(path, null));
                    }
                    break;
            }
        }
        return result;
    }

    /// <summary>Apache's directive stream: one directive per logical line across
    /// '\' continuations, '#' comments, quoted arguments, Include globbed
    /// relative to the server root.</summary>
    private static IEnumerable<(string Name, List<string> Arguments)> ApacheDirectives(
        HostFiles files, string file, string serverRoot, int depth)
    {
        if (depth > MaxIncludeDepth || files.Read(file) is not { } text)
        {
            yield break;
        }
        var pending = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // The backslash must be the last character after only '\r' is removed; trailing spaces
            // after it prevent the line from continuing.
            if (line.EndsWith('\\'))
            {
                pending += line[..^1] + " ";
                continue;
            }
            line = (pending + line).Trim();
            pending = "";
            // A '#' counts as a comment only at the start of the joined, trimmed line.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var words = ApacheWords(line);
            if (words.Count == 0)
            {
                continue;
            }
            // Each pattern on an Include line is globbed and its files' directives are yielded
            // inline, so the caller's VirtualHost state carries across files; the Include line
            // itself is not yielded.
            if (words[0].Equals("Include", StringComparison.OrdinalIgnoreCase) ||
                words[0].Equals("IncludeOptional", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pattern in words.Skip(1))
                {
                    foreach (var included in Glob(files, pattern, serverRoot))
                    {
                        foreach (var directive in ApacheDirectives(files, included, serverRoot, depth + 1))
                        {
                            yield return directive;
                        }
                    }
                }
                continue;
            }
            yield return (words[0], words.Skip(1).ToList());
        }
    }

    /// <summary>
    /// A double-quoted argument yields its inner text, which may be empty; anything else splits on
    /// whitespace.
    /// </summary>
    private static List<string> ApacheWords(string line) =>
        ApacheWord().Matches(line).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

    [GeneratedRegex(@"""([^""]*)""|(\S+)")]
    private static partial Regex ApacheWord();

    /* -------------------------------------------------------------- Postfix */
    /* main.cf is flat: only smtpd_tls_cert_file and smtpd_tls_chain_files are
       read, and only absolute paths without $ expansions are kept. */

    public static List<CertificateUse> Postfix(HostFiles files, string mainCf = "/etc/postfix/main.cf")
    {
        var result = new List<CertificateUse>();
        // A missing main.cf reads as null, which KeyValues treats as empty text, giving an empty
        // result.
        foreach (var (key, value) in KeyValues(files.Read(mainCf), true))
        {
            if (key is not ("smtpd_tls_cert_file" or "smtpd_tls_chain_files"))
            {
                continue;
            }
            // Values may list several files: "/a.pem, /b.pem" gives two entries, while
            // "$config_directory/x.pem" or a relative path is dropped.
            foreach (var path in value.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (path.StartsWith('/') && !path.Contains('$'))
                {
                    result.Add(new CertificateUse(path, "smtp"));
                }
            }
        }
        return result;
    }

    /* -------------------------------------------------------------- Dovecot */
    /* ssl_cert and ssl_server_cert_file from dovecot.conf, local.conf and the
       conf.d/*.conf files; a leading '<' is stripped to get the path. */

    public static List<CertificateUse> Dovecot(HostFiles files, string configDir = "/etc/dovecot")
    {
        var result = new List<CertificateUse>();
        // dovecot.conf and local.conf come first, then conf.d entries ending in ".conf"
        // (case-sensitive) in the order List returns them; include directives are not followed.
        var configFiles = new[] { configDir + "/dovecot.conf", configDir + "/local.conf" }
            .Concat(files.List(configDir + "/conf.d")
                .Where(n => n.EndsWith(".conf", StringComparison.Ordinal))
                .Select(n => configDir + "/conf.d/" + n));
        foreach (var file in configFiles)
        {
            // Section nesting is ignored, so matching keys inside braces are collected like
            // top-level ones.
            foreach (var (key, value) in KeyValues(files.Read(file), false))
            {
                if (key is not ("ssl_cert" or "ssl_server_cert_file"))
                {
                    continue;
                }
                // Dovecot's "<" prefix means read from file; "</etc/ssl/cert.pem" yields
                // "/etc/ssl/cert.pem".
                var path = value.TrimStart('<').Trim().Trim('"');
                if (path.StartsWith('/') && !path.Contains('$'))
                {
                    result.Add(new CertificateUse(path, "imap/pop3"));
                }
            }
        }
        return result;
    }

    /* --------------------------------------------- shared key = value shapes */

    /// <summary>key = value lines, # comments, and continuation lines (Postfix
    /// main.cf multi-line values are indented). Yields every assignment in
    /// order.</summary>
    private static IEnumerable<(string Key, string Value)> KeyValues(string? text, bool continuationIndented)
    {
        // A non-null key means an assignment is pending and may still gain continuation lines.
        string? key = null;
        var value = new System.Text.StringBuilder();
        foreach (var rawLine in (text ?? "").Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var content = line.Trim();
            // Comment lines are skipped without ending the pending assignment, so a comment
            // between continuation lines keeps the value together.
            if (content.StartsWith('#'))
            {
                continue;
            }
            // Only indented non-blank lines continue a value: "smtpd_tls_chain_files = /a.pem,"
            // followed by "  /b.pem" gives "/a.pem, /b.pem".
            if (continuationIndented && key != null && line.Length > 0 && char.IsWhiteSpace(line[0]) && content.Length > 0)
            {
                value.Append(' ').Append(content);
                continue;
            }
            // Any other line, blank ones included, ends the pending assignment.
            if (key != null)
            {
                yield return (key, value.ToString().Trim());
            }
            key = null;
            var eq = content.IndexOf('=');
            // Requiring eq > 0 skips lines without '=' and lines that start with one; "key="
            // yields an empty value, and text after a mid-line '#' stays in the value.
            if (eq > 0)
            {
                key = content[..eq].Trim();
                value.Clear().Append(content[(eq + 1)..].Trim());
            }
        }
        // The last assignment has no following line to end it, so it is yielded here.
        if (key != null)
        {
            yield return (key, value.ToString().Trim());
        }
    }

    /// <summary>
    /// Include targets, resolved relative to baseDir, with *, ? and [] wildcards
    /// in the file name matched against the directory's entries; hidden files
    /// are skipped.
    /// </summary>
    public static IEnumerable<string> Glob(HostFiles files, string pattern, string baseDir)
    {
        var full = Path.IsPathRooted(pattern) ? pattern : Path.Combine(baseDir, pattern);
        var name = Path.GetFileName(full);
        var dir = Path.GetDirectoryName(full) ?? "/";
        // Without a wildcard in the file name, the include resolves only if that exact path
        // exists; wildcards in directory parts are never expanded.
        if (!name.Contains('*') && !name.Contains('?') && !name.Contains('['))
        {
            return files.Exists(full) ? [full] : [];
        }
        // Regex.Escape escapes '*', '?' and '[' but not ']', so re-enabling them turns "[ab].conf"
        // into "^[ab]\.conf$" and "*.conf" into "^.*\.conf$".
        var expression = new Regex("^" + Regex.Escape(name)
            .Replace(@"\*", ".*").Replace(@"\?", ".").Replace(@"\[", "[") + "$");
        // Names starting with '.' are excluded even when the pattern would match them, and matches
        // keep the order List returns.
        return files.List(dir)
            .Where(n => !n.StartsWith('.') && expression.IsMatch(n))
            .Select(n => dir.TrimEnd('/') + "/" + n);
    }
}
