/*
 * Builds lists of host names to try for a mail domain and probes them over TCP and TLS.
 * ConnectAsync is the shared dialing step with a short timeout. ProbeAsync only reports whether it
 * connected, while ProbeCertificateAsync goes on to a TLS handshake and picks the host name to
 * store. A caller's cancellation is rethrown, but timeouts and network failures become null or
 * false, so callers can move on to the next candidate.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Caldabex.Core;

/// <summary>Provides candidate host generation and connection probing helpers.</summary>
public static partial class AutoConfig
{
    /// <summary>Builds the candidate host names for a domain: the prefixed host, the mail host and the domain itself.</summary>
    private static string[] Candidates(string prefix, string domain)
    {
        // The order sets probing priority: for prefix "imap" and domain "example.org" the list is
        // imap.example.org, mail.example.org, example.org.
        return [prefix + "." + domain, "mail." + domain, domain];
    }

    /// <summary>Attempts to open a TCP connection to host:port within <c>2.5s</c>. Returns <c>null</c> on timeout or error.</summary>
    private static async Task<TcpClient?> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var client = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's token or after 2500 ms, whichever comes
            // first.
            timeout.CancelAfter(2500);
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return client;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            client.Dispose();
            // Only the caller's cancellation escapes; a timeout from the linked source alone
            // leaves ct uncancelled and yields null.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }

    /// <summary>Probes whether a TCP connection to host:port can be established.</summary>
    private static async Task<bool> ProbeAsync(string host, int port, CancellationToken ct)
    {
        using TcpClient? client = await AutoConfig.ConnectAsync(host, port, ct).ConfigureAwait(false);
        return client is not null;
    }

    /// <summary>Opens a TLS connection to host:port and returns the certificate hostname, or <c>null</c> when unreachable.</summary>
    private static async Task<string?> ProbeCertificateAsync(string host, int port, CancellationToken ct)
    {
        using TcpClient? client = await AutoConfig.ConnectAsync(host, port, ct).ConfigureAwait(false);
        if (client is null)
        {
            return null;
        }

        X509Certificate2? cert = null;

        // Captures the server certificate during the TLS handshake.
        bool Validate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            if (certificate is not null)
            {
                // A copy is kept so the certificate can be examined after the handshake; the copy
                // is disposed in the finally block.
                cert = new X509Certificate2(certificate);
            }

            // A name mismatch is tolerated so the certificate's real names can be examined below;
            // any other policy error fails the handshake with an AuthenticationException, which
            // the catch turns into null.
            return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
        }

        try
        {
            using var ssl = new SslStream(client.GetStream(), false, Validate);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(4000);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token).ConfigureAwait(false);
            if (cert is null)
            {
                return null;
            }

            // When the certificate covers the probed host, that host is kept as is.
            if (cert.MatchesHostname(host))
            {
                return host;
            }

            // A certificate name replaces the probed host only if it resolves to this connected
            // peer address.
            var remoteAddress = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            var names = new List<string>();
            X509SubjectAlternativeNameExtension? san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
            if (san is not null)
            {
                names.AddRange(san.EnumerateDnsNames());
            }

            string? subject = cert.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrEmpty(subject))
            {
                names.Add(subject);
            }

            // Wildcard entries cannot be resolved, so they are skipped; the case-insensitive
            // Distinct avoids resolving the same name twice when the subject repeats an
            // alternative name.
            foreach (string name in names.Where(n => !n.Contains('*')).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // A name that fails to resolve is skipped by the empty catch, and the loop
                    // tries the next one.
                    if ((await System.Net.Dns.GetHostAddressesAsync(name, ct).ConfigureAwait(false)).Contains(remoteAddress))
                    {
                        return name;
                    }
                }
                catch (SocketException) { }
            }

            // With no resolvable match, the probed host is still returned, since the handshake
            // succeeded apart from the name.
            return host;
        }
        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or OperationCanceledException or SocketException)
        {
            ct.ThrowIfCancellationRequested();
            // Handshake failures and the 4000 ms handshake timeout both end here as null.
            return null;
        }
        finally
        {
            cert?.Dispose();
        }
    }
}
