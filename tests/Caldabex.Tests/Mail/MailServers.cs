/*
 * Starts a local dovecot IMAP/POP3 server and an aiosmtpd SMTP server once for every test class in
 * the "Mail servers" collection, and gives tests ways to reach them. The constructor picks three
 * free loopback ports and runs start.sh with the ports, the user list and the shared password in
 * its environment; Dispose runs stop.sh and removes the temp folder that both scripts get as their
 * argument. Account builds store accounts that point at these ports without TLS. Session, Put,
 * List and PopUids use MailKit to seed or inspect mailboxes from the server side, so a test can
 * check what the program sent or fetched.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Caldabex.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using MailStore = Caldabex.Core.MailStore;
using Xunit;

namespace Caldabex.Tests.Mail;

/// <summary>
/// xUnit builds one MailServers for the whole collection, so every class marked [Collection("Mail
/// servers")] shares the same running servers and ports.
/// </summary>
[CollectionDefinition("Mail servers")]
public sealed class MailServersCollection : ICollectionFixture<MailServers> { }

/// <summary>The local dovecot and aiosmtpd (stubs/mailserver), started once in a temp folder for the collection.</summary>
public sealed class MailServers : IDisposable
{
    public const string Password = "secret";
    /// <summary>
    /// Each name becomes a mailbox user@localhost, and all of them share Password; the window tests
    /// seed and read their own user here, such as "setup" or "compose".
    /// </summary>
    public static readonly string[] Users = ["test", "imap", "pop", "send", "rcpt", "rules", "gmail", "compose", "setup", "recv", "ops"];
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Created when the instance is built, before the constructor body runs, so the folder already
    /// exists when start.sh is given it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("cdx-mail-").FullName;
    public int Imap { get; }
    public int Pop3 { get; }
    public int Smtp { get; }

    public MailServers()
    {
        var p = FreePorts();
        (Imap, Pop3, Smtp) = (p[0], p[1], p[2]);
        // Script turns each value into a string, so ports become decimal text and MAIL_USERS
        // becomes "test@localhost imap@localhost …" with one space between addresses.
        var (rc, output) = Script("start.sh", ("IMAP_PORT", Imap), ("POP3_PORT", Pop3), ("SMTP_PORT", Smtp),
            ("MAIL_USERS", string.Join(' ', Users.Select(u => u + "@localhost"))), ("MAIL_PASSWORD", Password));
        // The constructor throws, so no caller ever holds this instance to dispose; cleanup runs
        // here and the script output goes into the message.
        if (rc != 0) { Dispose(); throw new InvalidOperationException("mail servers did not start: " + output); }
    }

    public void Dispose()
    {
        Script("stop.sh");
        // A folder that cannot be removed is left behind rather than failing the collection's
        // teardown.
        try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    (int, string) Script(string name, params (string, object)[] env)
    {
        var psi = new ProcessStartInfo("/bin/bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Every script gets the same two arguments, its path under stubs/mailserver and the temp
        // folder, so start and stop work on the same server state.
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", "mailserver", name));
        psi.ArgumentList.Add(dir);
        // These values are added to the environment the child inherits from the test process.
        foreach (var (k, v) in env) psi.Environment[k] = v.ToString();
        using var p = Process.Start(psi)!;
        // Reading stderr asynchronously while stdout is read to the end keeps the script from
        // blocking on a full stderr pipe; the result holds stdout followed by stderr.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    static string FindRoot()
    {
        // Walks up from the test binary's folder to the first folder that holds Caldabex.sln;
        // because Root is a static field, a failure here surfaces as a type-initialisation error
        // on first use.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Caldabex.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("Caldabex.sln not found above " + AppContext.BaseDirectory);
    }

    public static int[] FreePorts(int n = 3)
    {
        // Binding to port 0 lets the operating system choose a free port; all n listeners are
        // started before any is stopped, so the returned ports differ from each other.
        var listeners = Enumerable.Range(0, n).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        listeners.ForEach(l => l.Start());
        var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        listeners.ForEach(l => l.Stop());
        return ports;
    }

    /// <summary>A saved account of the store for user@localhost on these servers.</summary>
    public Account Account(MailStore store, string user, IncomingProtocol protocol = IncomingProtocol.Imap, string password = Password)
    {
        string email = user + "@localhost";
        var a = new Account
        {
            Name = user, Email = email, DisplayName = user, Protocol = protocol, InHost = "127.0.0.1",
            InPort = protocol == IncomingProtocol.Pop3 ? Pop3 : Imap, InSecurity = SecureMode.None, InUser = email,
            InPassword = password, SmtpHost = "127.0.0.1", SmtpPort = Smtp, SmtpSecurity = SecureMode.None,
        };
        // The account is saved before it is returned, so it already has whatever the store assigns
        // on save when the caller gets it.
        store.SaveAccount(a);
        return a;
    }

    /// <summary>Runs f in an IMAP session of user@localhost.</summary>
    public async Task<T> Session<T>(string user, Func<ImapClient, Task<T>> f)
    {
        // The using disposes the client even if f throws; the orderly disconnect runs only on
        // success.
        using var c = new ImapClient();
        await c.ConnectAsync("127.0.0.1", Imap, SecureSocketOptions.None);
        await c.AuthenticateAsync(user + "@localhost", Password);
        T result = await f(c);
        await c.DisconnectAsync(true);
        return result;
    }

    /// <summary>
    /// Returns c.Inbox for "INBOX"; any other name is looked up, and a missing folder is created
    /// under the first personal namespace only when create is true, otherwise
    /// FolderNotFoundException reaches the caller.
    /// </summary>
    static async Task<IMailFolder> Box(ImapClient c, string name, bool create = false)
    {
        if (name == "INBOX") return c.Inbox;
        try { return await c.GetFolderAsync(name); }
        catch (FolderNotFoundException) when (create)
        {
            return (await (await c.GetFolderAsync(c.PersonalNamespaces[0].Path)).CreateAsync(name, true))!;
        }
    }

    /// <summary>Puts messages into a server folder of user@localhost (created if missing).</summary>
    public Task<bool> Put(string user, string folder, bool seen, params MimeMessage[] messages) => Session(user, async c =>
    {
        var box = await Box(c, folder, true);
        foreach (var m in messages) await box.AppendAsync(m, seen ? MessageFlags.Seen : MessageFlags.None);
        // The value only satisfies Session's Func<ImapClient, Task<T>>.
        return true;
    });

    /// <summary>Subject and \Seen of each message in a server folder of user@localhost.</summary>
    public Task<List<(string Subject, bool Seen)>> List(string user, string folder = "INBOX") => Session(user, async c =>
    {
        var box = await Box(c, folder);
        // The folder is opened read-only, so reading the summaries leaves the messages' flags as
        // the test set them.
        await box.OpenAsync(FolderAccess.ReadOnly);
        // FetchAsync(0, -1, …) reads every message; an empty folder skips the fetch and yields an
        // empty list.
        IList<IMessageSummary> items = box.Count == 0 ? [] : await box.FetchAsync(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags);
        // A missing subject becomes "", and sorting by subject gives tests a stable order to
        // compare against.
        return items.Select(s => (Subject: s.Envelope!.Subject ?? "", Seen: s.Flags!.Value.HasFlag(MessageFlags.Seen))).OrderBy(s => s.Subject).ToList();
    });

    /// <summary>The POP3 UIDLs of user@localhost's INBOX.</summary>
    public async Task<IList<string>> PopUids(string user)
    {
        using var c = new Pop3Client();
        await c.ConnectAsync("127.0.0.1", Pop3, SecureSocketOptions.None);
        await c.AuthenticateAsync(user + "@localhost", Password);
        // These are the server's UIDL strings for the mailbox, as a POP3 client of the program
        // would see them.
        var uids = await c.GetMessageUidsAsync();
        await c.DisconnectAsync(true);
        return uids;
    }
}
