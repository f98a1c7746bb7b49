namespace Caldabex.Core;

/// <summary>Provides known-provider auto-configuration for popular email services.</summary>
public static partial class AutoConfig
{
    /// <summary>Applies known-provider IMAP/SMTP settings for recognized email domains.</summary>
    private static bool ApplyKnown(Account a, string key)
    {
        (string ih, string oh, int op, SecureMode os)? info = key == ("gmail.com") || key == ("googlemail.com") ? (("imap.gmail.com"), ("smtp.gmail.com"), 465, SecureMode.SslOnConnect)
            : key == ("yahoo.com") ? (("imap.mail.yahoo.com"), ("smtp.mail.yahoo.com"), 465, SecureMode.SslOnConnect)
            : key == ("outlook.com") || key == ("hotmail.com") || key == ("live.com") ? (("outlook.office365.com"), ("smtp.office365.com"), 587, SecureMode.StartTls)
            : null;
        if (info is null)
        {
            return false;
        }

        a.Protocol = IncomingProtocol.Imap;
        a.InHost = info.Value.ih;
        a.InPort = 993;
        a.InSecurity = SecureMode.SslOnConnect;
        a.InUser = a.Email;
        a.SmtpHost = info.Value.oh;
        a.SmtpPort = info.Value.op;
        a.SmtpSecurity = info.Value.os;
        return true;
    }
}
