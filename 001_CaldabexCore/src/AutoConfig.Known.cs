/*
 * Fills in fixed IMAP and SMTP settings for a few large mail domains, matched on the exact
 * lowercased domain, and reports whether the domain was one of them.
 */
namespace Caldabex.Core;

/// <summary>Provides known-provider auto-configuration for popular email services.</summary>
public static partial class AutoConfig
{
    /// <summary>Applies known-provider IMAP/SMTP settings for recognized email domains.</summary>
    private static bool ApplyKnown(Account a, string key)
    {
        (string inHost, string smtpHost, int smtpPort, SecureMode smtpSecurity)? info = key == "gmail.com" || key == "googlemail.com" ? ("imap.gmail.com", "smtp.gmail.com", 465, SecureMode.SslOnConnect)
            : key == "yahoo.com" ? ("imap.mail.yahoo.com", "smtp.mail.yahoo.com", 465, SecureMode.SslOnConnect)
            : key == "outlook.com" || key == "hotmail.com" || key == "live.com" ? ("outlook.office365.com", "smtp.office365.com", 587, SecureMode.StartTls)
            : null;
        // Any other domain, including subdomains of these, returns false and leaves the account
        // untouched.
        if (info is null)
        {
            return false;
        }

        a.Protocol = IncomingProtocol.Imap;
        a.InHost = info.Value.inHost;
        a.InPort = 993;
        a.InSecurity = SecureMode.SslOnConnect;
        // The login is always the full address here, overwriting any InUser already set; SmtpUser
        // is left as it was.
        a.InUser = a.Email;
        a.SmtpHost = info.Value.smtpHost;
        a.SmtpPort = info.Value.smtpPort;
        a.SmtpSecurity = info.Value.smtpSecurity;
        return true;
    }
}
