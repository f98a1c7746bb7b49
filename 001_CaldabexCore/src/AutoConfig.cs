/*
 * Discovers an account's mail servers by trying three sources in order and stopping at the first
 * that works: a built-in table of large providers, provider autoconfiguration XML fetched over
 * HTTPS, and port probing of guessed hosts. The XML path parses the document, picks an IMAP or
 * else a POP3 server plus an SMTP server, and writes them onto the account after expanding address
 * placeholders. A caller's cancellation propagates, while network, timeout and parse errors from
 * one XML source just move on to the next source.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;

namespace Caldabex.Core;

/// <summary>Discovers incoming and outgoing mail servers for an account.</summary>
public static partial class AutoConfig
{
    /// <summary>Shared HTTP client used for provider autoconfiguration lookups.</summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>Configures <paramref name="a"/> using known providers, provider autoconfiguration XML, or probed candidate hosts.</summary>
    public static async Task<Result> ConfigureAsync(Account a, bool useOnlineDatabase = true, CancellationToken ct = default)
    {
        int at = a.Email.IndexOf('@');
        // Rejects addresses with no local part or no domain, such as "@example.org" or "bob@"; the
        // split uses the first @.
        if (at <= 0 || at == a.Email.Length - 1)
        {
            return new Result(false, "Invalid email");
        }

        // The domain is trimmed and lowercased for matching and URLs, while the local part is kept
        // exactly as typed.
        string domain = a.Email[(at + 1)..].Trim().ToLowerInvariant();
        string local = a.Email[..at];
        if (AutoConfig.ApplyKnown(a, domain))
        {
            return new Result(true, "Known provider");
        }

        if (useOnlineDatabase)
        {
            string[] urls =
            [
                "https://" + domain + "/.well-known/autoconfig/mail/config-v1.1.xml",
                "https://autoconfig.thunderbird.net/v1.1/" + domain
            ];

            // The domain's own well-known file is tried before the Thunderbird ISP database.
            foreach (string url in urls)
            {
                try
                {
                    if (await AutoConfig.ApplyXmlAsync(a, url, local, ct).ConfigureAwait(false))
                    {
                        return new Result(true, "Provider XML autoconfiguration");
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or IOException)
                {
                    // An HttpClient timeout also surfaces as TaskCanceledException, so only the
                    // caller's token decides whether to rethrow or try the next URL.
                    if (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }
        }

        bool found = await AutoConfig.ApplyMxAsync(a, domain, ct).ConfigureAwait(false);
        return found ? new Result(true, "MX inference and probing") : new Result(false, "No candidate found");
    }

    /// <summary>Applies XML autoconfiguration from <paramref name="url"/> to <paramref name="a"/> when a valid provider document is returned.</summary>
    private static async Task<bool> ApplyXmlAsync(Account a, string url, string local, CancellationToken ct)
    {
        using HttpResponseMessage response = await HttpClient.GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        string document = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        XElement? server = XDocument.Parse(document).Root?.Element("emailProvider");
        if (server is null)
        {
            return false;
        }

        // IMAP is preferred over POP3 when the document lists both.
        XElement? incoming = server.Elements("incomingServer").FirstOrDefault(x => (string?)x.Attribute("type") == "imap")
            ?? server.Elements("incomingServer").FirstOrDefault(x => (string?)x.Attribute("type") == "pop3");
        XElement? outgoing = server.Elements("outgoingServer").FirstOrDefault(x => (string?)x.Attribute("type") == "smtp");
        // Requires a password-based method such as "password-cleartext" or "password-encrypted",
        // since the value only has to start with "password".
        if (incoming is null || outgoing is null || !incoming.Elements("authentication").Any(x => x.Value.StartsWith("password", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (!int.TryParse(incoming.Element("port")?.Value, out int inPort) || !int.TryParse(outgoing.Element("port")?.Value, out int outPort))
        {
            return false;
        }

        // Account fields are written before the final host check, so a false result can still
        // leave them changed.
        a.Protocol = (string?)incoming.Attribute("type") == "imap" ? IncomingProtocol.Imap : IncomingProtocol.Pop3;
        a.InHost = AutoConfig.Substitute(incoming.Element("hostname")?.Value, a, local);
        a.InPort = inPort;
        a.InSecurity = AutoConfig.MapSecurity(incoming.Element("socketType")?.Value);
        a.InUser = AutoConfig.Substitute(incoming.Element("username")?.Value, a, local);
        a.SmtpHost = AutoConfig.Substitute(outgoing.Element("hostname")?.Value, a, local);
        a.SmtpPort = outPort;
        a.SmtpSecurity = AutoConfig.MapSecurity(outgoing.Element("socketType")?.Value);
        string smtpUser = AutoConfig.Substitute(outgoing.Element("username")?.Value, a, local);
        // An empty SmtpUser marks that SMTP logs in with the same name as the incoming server.
        a.SmtpUser = smtpUser == a.InUser ? "" : smtpUser;
        // Returns false if either host expanded to an empty string.
        return a.InHost.Length > 0 && a.SmtpHost.Length > 0;
    }

    /// <summary>Fills in placeholder tokens in a configuration string from the account's address.</summary>
    private static string Substitute(string? s, Account a, string local)
    {
        return (s ?? "%EMAILADDRESS%").Replace("%EMAILADDRESS%", a.Email).Replace("%EMAILDOMAIN%", a.Email.Substring(local.Length + 1)).Replace("%EMAILLOCALPART%", local);
    }

    /// <summary>Maps a provider socket-type string (<c>ssl</c>, <c>starttls</c>, <c>plain</c>) to a <see cref="SecureMode"/>.</summary>
    internal static SecureMode MapSecurity(string? value)
    {
        // Matching ignores case, so "plain" and "SSL" both map; null or unknown values give Auto.
        return value?.ToUpperInvariant() switch
        {
            "SSL" => SecureMode.SslOnConnect,
            "STARTTLS" => SecureMode.StartTls,
            "PLAIN" => SecureMode.None,
            _ => SecureMode.Auto
        };
    }
}
