/*
 * Test helpers. TempStore gives each test its own MailStore in a new temporary directory and
 * deletes the directory on dispose. Mail builds a simple MimeMessage with a text body, or its
 * parsed form, from a few optional header values.
 */
using Caldabex.Core;
using MimeKit;

namespace Caldabex.Tests.Core;

/// <summary>A store in a fresh temp folder, removed again on dispose.</summary>
sealed class TempStore : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("cdx-core-").FullName;
    public MailStore Store { get; private set; }
    public TempStore() { Store = new MailStore(Dir); }
    /// <summary>
    /// Disposes the current store and opens a new one on the same directory, so a test can check
    /// what was persisted.
    /// </summary>
    public MailStore Reopen() { Store.Dispose(); return Store = new MailStore(Dir); }
    public Account AddAccount(string email = "me@example.org")
    {
        var a = new Account { Name = "Me", Email = email, DisplayName = "Me", InHost = "imap.example.org", InUser = email, InPassword = "pw", SmtpHost = "smtp.example.org" };
        Store.SaveAccount(a);
        return a;
    }
    public Folder Kind(Account a, FolderKind k) => Store.GetFolderByKind(a.Id, k)!;
    /// <summary>
    /// An IOException while deleting is ignored, so cleanup cannot fail a test.
    /// </summary>
    public void Dispose() { Store.Dispose(); try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

static class Mail
{
    public static MimeMessage Mime(string subject, string from = "Alice <alice@example.com>", string to = "me@example.org",
        string body = "hello", string? id = null, string? inReplyTo = null, DateTimeOffset? date = null, string? cc = null)
    {
        var m = new MimeMessage();
        m.From.Add(MailboxAddress.Parse(from));
        m.To.AddRange(InternetAddressList.Parse(to));
        if (cc != null) m.Cc.AddRange(InternetAddressList.Parse(cc));
        m.Subject = subject;
        m.MessageId = id ?? MimeKit.Utils.MimeUtils.GenerateMessageId("example.com");
        // A given In-Reply-To is also added to References, as a reply carries both.
        if (inReplyTo != null) { m.InReplyTo = inReplyTo; m.References.Add(inReplyTo); }
        m.Date = date ?? new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);
        m.Body = new TextPart("plain") { Text = body };
        return m;
    }

    /// <summary>
    /// Parsed passes no Cc, so its messages never have one.
    /// </summary>
    public static ParsedMessage Parsed(string subject, string from = "Alice <alice@example.com>", string to = "me@example.org",
        string body = "hello", string? id = null, string? inReplyTo = null, DateTimeOffset? date = null)
        => MessageParser.Parse(Mime(subject, from, to, body, id, inReplyTo, date));
}
