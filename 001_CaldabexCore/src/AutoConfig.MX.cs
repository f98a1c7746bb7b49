/*
 * Finds servers by trying the candidate hosts in order: implicit-TLS IMAP on 993 first, then POP3
 * on 995 only if no IMAP host answered, then SMTP on 465 with TLS, and finally 587 with a plain
 * TCP check. The stored incoming host is the name ProbeCertificateAsync returns, which may be a
 * certificate name rather than the probed candidate.
 */
namespace Caldabex.Core;

/// <summary>Provides infrastructure-based auto-configuration by probing IMAP/POP3/SMTP ports.</summary>
public static partial class AutoConfig
{
    /// <summary>Attempts to detect IMAP, POP3, and SMTP servers by probing canonical ports on candidate hosts, preferring implicit TLS for SMTP.</summary>
    private static async Task<bool> ApplyMxAsync(Account a, string domain, CancellationToken ct)
    {
        string? host = null;
        var protocol = IncomingProtocol.Imap;
        string[] candidates = AutoConfig.Candidates("imap", domain);
        foreach (string candidate in candidates)
        {
            if ((host = await AutoConfig.ProbeCertificateAsync(candidate, 993, ct).ConfigureAwait(false)) is not null)
            {
                // The first candidate that completes a handshake wins; later ones are not tried.
                break;
            }
        }

        if (host is null)
        {
            protocol = IncomingProtocol.Pop3;
            candidates = AutoConfig.Candidates("pop3", domain);
            foreach (string candidate in candidates)
            {
                if ((host = await AutoConfig.ProbeCertificateAsync(candidate, 995, ct).ConfigureAwait(false)) is not null)
                {
                    break;
                }
            }
        }

        if (host is null)
        {
            return false;
        }

        a.Protocol = protocol;
        a.InHost = host;
        a.InPort = protocol == IncomingProtocol.Imap ? 993 : 995;
        a.InSecurity = SecureMode.SslOnConnect;
        // An InUser set earlier is kept; only an empty one defaults to the address.
        if (string.IsNullOrEmpty(a.InUser))
        {
            a.InUser = a.Email;
        }

        candidates = AutoConfig.Candidates("smtp", domain);
        foreach (string candidate in candidates)
        {
            if (await AutoConfig.ProbeCertificateAsync(candidate, 465, ct).ConfigureAwait(false) is { } smtpHost)
            {
                a.SmtpHost = smtpHost;
                a.SmtpPort = 465;
                a.SmtpSecurity = SecureMode.SslOnConnect;
                return true;
            }
        }

        candidates = AutoConfig.Candidates("smtp", domain);
        foreach (string candidate in candidates)
        {
            // Port 587 is only checked for a TCP connection, so the candidate name is stored
            // unchanged and STARTTLS is assumed.
            if (await AutoConfig.ProbeAsync(candidate, 587, ct).ConfigureAwait(false))
            {
                a.SmtpHost = candidate;
                a.SmtpPort = 587;
                a.SmtpSecurity = SecureMode.StartTls;
                return true;
            }
        }

        // Success depends only on the incoming server; if no SMTP port answered, the SMTP fields
        // keep their previous values.
        return true;
    }
}
