/*
 * Drives MailSync and GmailImport end to end against the local IMAP, POP3 and SMTP servers that
 * the MailServers fixture provides, with the mail store of each test kept in its own TempStore.
 * MailServers.Put fills a user's server folder with messages and a seen flag, and List reads back
 * subjects with their seen state. Each test then compares server and local state after a receive,
 * send or import. Repeated ReceiveAsync calls that return 0 check that nothing already fetched,
 * uploaded or routed is fetched again.
 */
using Caldabex.Core;
using Caldabex.Tests.Core;
using MailKit.Security;
using MimeKit;
using Xunit;
using Msg = Caldabex.Tests.Core.Mail;

namespace Caldabex.Tests.Mail;

/// <summary>The mail jobs end to end against the local servers; each test has its own user.</summary>
[Collection("Mail servers")]
public class MailJobTests(MailServers servers)
{
    /// <summary>
    /// The xunit token of the running test, which is cancelled when the test run is cancelled.
    /// </summary>
    static CancellationToken Ct => TestContext.Current.CancellationToken;
    static MimeMessage M(string subject) => Msg.Mime(subject);
    /// <summary>
    /// Sorted, so assertions do not depend on the order in which headers come back.
    /// </summary>
    static List<string> Subjects(TempStore t, Folder f) => t.Store.GetHeaders(f.Id).Select(h => h.Subject).Order().ToList();

    [Fact]
    public async Task TestConnection_PassesWithTheRightPassword_AndExplainsAWrongOne()
    {
        using var t = new TempStore();
        var a = servers.Account(t.Store, "test");
        await MailSync.TestAsync(a, Ct);
        // The explanation text for a refused login; both failures below must end with it.
        string refused = MailSync.Explain(new AuthenticationException());

        a.InPassword = "wrong";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => MailSync.TestAsync(a, Ct));
        // Failures surface as InvalidOperationException, with the original AuthenticationException
        // kept as the inner exception.
        Assert.IsType<AuthenticationException>(ex.InnerException);
        Assert.EndsWith(refused, ex.Message);

        (a.InPassword, a.SmtpPassword) = (MailServers.Password, "wrong");   // incoming passes, SMTP login fails
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => MailSync.TestAsync(a, Ct));
        Assert.IsType<AuthenticationException>(ex.InnerException);
        Assert.EndsWith(refused, ex.Message);
    }

    [Fact]
    public async Task ImapReceive_MapsFoldersByRole_KeepsReadState_AndReplaysOfflineChanges()
    {
        using var t = new TempStore();
        var a = servers.Account(t.Store, "imap");
        await servers.Put("imap", "INBOX", false, M("A"), M("C"));
        await servers.Put("imap", "INBOX", true, M("B"));
        await servers.Put("imap", "Sent", true, M("S"));
        var sync = new MailSync(t.Store);

        // Four messages arrive: A, B and C in INBOX, and S in Sent. The local standard folders
        // take their server paths from the server's folders.
        Assert.Equal(4, await sync.ReceiveAsync(a, null, Ct));
        FolderKind[] kinds = [FolderKind.Inbox, FolderKind.Sent, FolderKind.Drafts, FolderKind.Trash, FolderKind.Junk];
        Assert.Equal(["INBOX", "Sent", "Drafts", "Trash", "Junk"], kinds.Select(k => t.Store.GetFolderByKind(a.Id, k)?.ServerPath));
        Folder inbox = t.Kind(a, FolderKind.Inbox), trash = t.Kind(a, FolderKind.Trash);
        var got = t.Store.GetHeaders(inbox.Id).ToDictionary(h => h.Subject);
        Assert.Equal([false, true, false], new[] { "A", "B", "C" }.Select(s => got[s].IsRead));
        Assert.Equal(["S"], Subjects(t, t.Kind(a, FolderKind.Sent)));
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));

        // Offline, as the main window does it: the local change plus a queued op for the server.
        t.Store.SetRead(got["A"].Id, true);
        // Ops are queued with the INBOX path and the UIDs read before any local move, since
        // MoveMessage resets the local UID to 0.
        t.Store.AddPendingOp(a.Id, inbox.ServerPath!, got["A"].Uid, PendingOpKind.SetSeen);
        t.Store.SetRead(got["B"].Id, false);
        t.Store.AddPendingOp(a.Id, inbox.ServerPath!, got["B"].Uid, PendingOpKind.SetUnseen);
        t.Store.AddPendingOp(a.Id, inbox.ServerPath!, got["C"].Uid, PendingOpKind.MoveToTrash);
        t.Store.MoveMessage(got["C"].Id, trash);

        // This receive replays the queued ops instead of fetching, so it returns 0, empties the
        // queue, and leaves C once in Trash both on the server and locally.
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));
        Assert.Empty(t.Store.GetPendingOps(a.Id));
        Assert.Equal([("A", true), ("B", false)], await servers.List("imap"));
        Assert.Equal("C", Assert.Single(await servers.List("imap", "Trash")).Subject);
        Assert.Equal([true, false], new[] { "A", "B" }.Select(s => t.Store.GetHeader(got[s].Id)!.IsRead));
        Assert.Equal(["C"], Subjects(t, trash));
    }

    [Fact]
    public async Task Pop3Receive_FetchesOnce_LeavesOrDeletes_AndExpiresAfterKeepDays()
    {
        using var t = new TempStore();
        var a = servers.Account(t.Store, "pop", IncomingProtocol.Pop3);   // left on the server, no age limit
        var sync = new MailSync(t.Store);
        await servers.Put("pop", "INBOX", false, M("P1"), M("P2"));
        Assert.Equal(2, await sync.ReceiveAsync(a, null, Ct));
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));
        Assert.Equal(2, (await servers.List("pop")).Count);

        // P3 was downloaded 20 days ago; with a keep of 14 days it goes from the server, the others stay.
        await servers.Put("pop", "INBOX", false, M("P3"));
        Folder inbox = t.Kind(a, FolderKind.Inbox);
        // P3's POP3 UID is the only one on the server that is not yet among the inbox's seen keys.
        string old = (await servers.PopUids("pop")).Except(t.Store.GetSeenKeys(inbox.Id)).Single();
        // Recording it as seen 20 days ago means P3 is never downloaded. Because that is past the
        // 14-day keep, P3 is deleted from the server on the next receive.
        t.Store.AddSeenKey(inbox.Id, old, DateTimeOffset.UtcNow.AddDays(-20));
        a.ServerKeepDays = 14;
        t.Store.SaveAccount(a);
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));
        // P1 and P2 were seen recently, so they stay on the server.
        Assert.Equal(["P1", "P2"], (await servers.List("pop")).Select(m => m.Subject));

        a.LeaveOnServer = false;
        t.Store.SaveAccount(a);
        await servers.Put("pop", "INBOX", false, M("P4"));
        // With LeaveOnServer off, P4 is fetched and then deleted from the server; P3 never reaches
        // the local Inbox.
        Assert.Equal(1, await sync.ReceiveAsync(a, null, Ct));
        Assert.DoesNotContain("P4", (await servers.List("pop")).Select(m => m.Subject));
        Assert.Equal(["P1", "P2", "P4"], Subjects(t, inbox));
    }

    [Fact]
    public async Task Send_ArrivesInTheRecipientsInbox_AndIsFiledInSent()
    {
        using var t = new TempStore();
        var a = servers.Account(t.Store, "send");
        var sync = new MailSync(t.Store);
        await sync.ReceiveAsync(a, null, Ct);                              // learns the server's Sent folder
        await sync.SendAsync(a, Msg.Mime("Hi", from: "send@localhost", to: "rcpt@localhost"), Ct);

        Assert.Equal("Hi", Assert.Single(await servers.List("rcpt")).Subject);
        // The server's Sent copy is flagged as seen, and the local copy has a non-zero UID, which
        // the next receive uses to skip it.
        Assert.Equal([("Hi", true)], await servers.List("send", "Sent"));
        var copy = Assert.Single(t.Store.GetHeaders(t.Kind(a, FolderKind.Sent).Id));
        Assert.NotEqual(0, copy.Uid);
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));             // the uploaded copy is not fetched again
    }

    [Fact]
    public async Task Rules_RouteIncomingMailDuringReceive()
    {
        using var t = new TempStore();
        var a = servers.Account(t.Store, "rules");
        var bills = t.Store.EnsureFolder(a.Id, "Bills", null, FolderKind.Normal);
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.Subject, Pattern = "invoice", FolderId = bills.Id });
        await servers.Put("rules", "INBOX", false, M("Your INVOICE 42"), M("Hello"));
        var sync = new MailSync(t.Store);

        Assert.Equal(2, await sync.ReceiveAsync(a, null, Ct));
        // The rule matches 'invoice' in a different case, and the routed message is still
        // recognised, so the repeat receive finds nothing.
        Assert.Equal(["Your INVOICE 42"], Subjects(t, bills));
        Assert.Equal(["Hello"], Subjects(t, t.Kind(a, FolderKind.Inbox)));
        Assert.Equal(0, await sync.ReceiveAsync(a, null, Ct));
    }

    [Fact]
    public async Task GmailImport_CopiesEveryFolder_CountsDuplicates_AndKeepsFolders()
    {
        var known = M("Known");
        await servers.Put("gmail", "INBOX", true, known, M("New"));
        await servers.Put("gmail", "Projects", false, M("Plan"));
        await servers.Put("gmail", "Sent", true, M("Out"));
        using var t = new TempStore();
        var a = t.AddAccount();
        Folder inbox = t.Kind(a, FolderKind.Inbox);
        // Known is stored locally with UID 0 before the import, so the import counts it as a
        // duplicate.
        t.Store.AddMessage(MessageParser.Parse(known), inbox, 0, true);
        (GmailImport.Host, GmailImport.Port, GmailImport.Security) = ("127.0.0.1", servers.Imap, SecureSocketOptions.None);

        // The host, port and security on GmailImport are static, and they were just pointed at the
        // local IMAP server without TLS. Three messages are copied and Known is counted as
        // skipped.
        var first = await GmailImport.RunAsync(t.Store, a, "gmail@localhost", MailServers.Password, true, null, Ct, false);
        Assert.Equal(new ImportResult(3, 1, 0), first);
        Assert.Equal(["Known", "New"], Subjects(t, inbox));
        var projects = t.Store.GetFolders(a.Id).Single(f => f.Name == "Projects");
        // Seen state is kept: Plan was put on the server unseen and arrives unread in a local
        // Projects folder created by name.
        Assert.False(Assert.Single(t.Store.GetHeaders(projects.Id)).IsRead);
        Assert.Equal(["Plan"], Subjects(t, projects));
        Assert.Equal(["Out"], Subjects(t, t.Kind(a, FolderKind.Sent)));

        var again = await GmailImport.RunAsync(t.Store, a, "gmail@localhost", MailServers.Password, false, null, Ct, false);
        // Every server message is now already present locally, so all four are skipped.
        Assert.Equal(new ImportResult(0, 4, 0), again);
    }
}
