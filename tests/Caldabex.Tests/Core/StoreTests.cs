/*
 * Covers MailStore, the SQLite database behind accounts, folders, messages, the full-text search
 * index, contacts collected from mail, routing rules, templates, settings, drafts, and backup and
 * restore. Each test gets a fresh TempStore, and several reopen it to show that writes reached the
 * file. Deleting an account, folder or message is checked to take dependent rows and index entries
 * with it, and later adds confirm that no stale rows clash with reused ids. RawColumn goes around
 * the store to inspect what is actually written on disk.
 */
using Caldabex.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Caldabex.Tests.Core;

public class StoreTests
{
    /// <summary>
    /// Opens a second, read-only connection with pooling off so the file is not held open after the
    /// query. The query must return a single string.
    /// </summary>
    static string RawColumn(string dir, string sql)
    {
        using var c = new SqliteConnection($"Data Source={Path.Combine(dir, MailStore.DbFileName)};Mode=ReadOnly;Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return (string)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void Accounts_PasswordsProtectedAtRest_AndReadBackAfterReopen()
    {
        using var t = new TempStore();
        var a = new Account { Name = "Work", Email = "me@example.org", InPassword = "in-s3cret", SmtpPassword = "out-s3cret", ServerKeepDays = 7, UseOAuth = true };
        t.Store.SaveAccount(a);
        a.Name = "Work 2";
        // The first save gives the account its id, so the second save updates that row instead of
        // inserting a new one.
        t.Store.SaveAccount(a);                       // update, not a second row

        // Both password columns are joined and checked, so neither may hold the plain text, yet
        // the reopened store below still reads both back.
        Assert.DoesNotContain("s3cret", RawColumn(t.Dir, "SELECT inpassword||smtppassword FROM accounts"));
        var back = Assert.Single(t.Reopen().GetAccounts());
        Assert.Equal(("Work 2", "in-s3cret", "out-s3cret", 7, true), (back.Name, back.InPassword, back.SmtpPassword, back.ServerKeepDays, back.UseOAuth));

        // A message is added before the delete so the account has message rows that the delete
        // must remove along with its folders.
        t.Store.AddMessage(Mail.Parsed("old"), t.Store.GetFolderByKind(back.Id, FolderKind.Inbox)!, 1, isRead: false);
        t.Store.DeleteAccount(back.Id);
        Assert.Empty(t.Store.GetAccounts());
        Assert.Empty(t.Store.GetFolders(back.Id));
        t.Store.AddMessage(Mail.Parsed("new"), t.Kind(t.AddAccount(), FolderKind.Inbox), 1, isRead: false);   // takes the freed id
    }

    [Fact]
    public void Folders_StandardOnes_CreateRenameDelete_AndCounts()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var projects = t.Store.EnsureFolder(a.Id, "Projects", "INBOX/Projects", FolderKind.Normal);
        // EnsureFolder finds the existing folder by account and name, even with a null server
        // path, instead of creating a second one.
        Assert.Equal(projects.Id, t.Store.EnsureFolder(a.Id, "Projects", null, FolderKind.Normal).Id);
        // The account's standard folders already exist, and Projects is listed between Drafts and
        // Trash.
        Assert.Equal(["Inbox", "Sent", "Drafts", "Projects", "Trash"], t.Store.GetFolders(a.Id).Select(f => f.Name));

        t.Store.RenameFolder(projects.Id, "Work");
        Assert.Equal("Work", t.Store.GetFolder(projects.Id)!.Name);

        t.Store.AddMessage(Mail.Parsed("one"), projects, 1, isRead: true);
        t.Store.AddMessage(Mail.Parsed("two"), projects, 2, isRead: false);
        // Two messages, one read and one unread, give (2, 1).
        Assert.Equal(new FolderCount(2, 1), t.Store.GetFolderCounts()[projects.Id]);

        t.Store.DeleteFolder(projects.Id);
        Assert.Null(t.Store.GetFolder(projects.Id));
        Assert.False(t.Store.GetFolderCounts().ContainsKey(projects.Id));
        // Deleting the folder also removed its messages from the search index.
        Assert.Empty(t.Store.Search("one"));

        // New messages take the freed ids again, after a folder delete and after a sync reset.
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("three"), inbox, 3, isRead: false);
        t.Store.ResetFolderSyncState(inbox.Id);
        t.Store.AddMessage(Mail.Parsed("four"), inbox, 4, isRead: false);
        Assert.Equal("four", Assert.Single(t.Store.Search("four")).Subject);
    }

    [Fact]
    public void Messages_ReadFlag_Move_Delete()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        var pm = Mail.Parsed("Quarterly numbers", body: "see attached figures");
        long id = t.Store.AddMessage(pm, inbox, 42, isRead: false);

        var h = t.Store.GetHeader(id)!;
        // The header keeps the bare sender address without its display name, and the UID given on
        // insert.
        Assert.Equal(("Quarterly numbers", "alice@example.com", 42L, false), (h.Subject, h.FromAddress, h.Uid, h.IsRead));
        Assert.Equal(pm.Raw, t.Store.GetRaw(id));
        Assert.True(t.Store.ExistsMessageId(a.Id, h.MessageId));
        // With the folder of the only copy excluded, the Message-ID no longer counts as present.
        Assert.False(t.Store.ExistsMessageId(a.Id, h.MessageId, exceptFolderId: inbox.Id));

        t.Store.SetRead(id, true);
        t.Store.SetFlagged(id, true);
        h = t.Store.GetHeader(id)!;
        Assert.True(h.IsRead && h.IsFlagged);

        var trash = t.Kind(a, FolderKind.Trash);
        t.Store.MoveMessage(id, trash);
        h = Assert.Single(t.Store.GetHeaders(trash.Id));
        // Moving resets the UID to 0; the inbox UID is not carried into Trash.
        Assert.Equal(0, h.Uid);
        Assert.Empty(t.Store.GetHeaders(inbox.Id));

        t.Store.DeleteMessage(id);
        Assert.Null(t.Store.GetHeader(id));
        Assert.Null(t.Store.GetRaw(id));
        // Deleting removes the raw bytes and the search index entry as well as the header.
        Assert.Empty(t.Store.Search("figures"));
    }

    [Fact]
    public void Search_FullTextOverBodySenderAndShortWords()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var b = t.AddAccount("other@example.org");
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("Q3 plan", body: "the zebra crossing"), inbox, 1, false);
        t.Store.AddMessage(Mail.Parsed("Lunch", from: "Bob Stone <bob@example.net>", body: "pizza"), inbox, 2, false);
        t.Store.AddMessage(Mail.Parsed("Zebra elsewhere", body: "zebra"), t.Kind(b, FolderKind.Inbox), 1, false);

        // Search ignores case and, with no account id given, spans every account, so both zebra
        // messages match.
        Assert.Equal(2, t.Store.Search("ZEBRA").Count);
        Assert.Equal("Q3 plan", Assert.Single(t.Store.Search("zebra", a.Id)).Subject);
        // Words may match different fields of one message: 'stone' is in the sender's display name
        // and 'pizza' is in the body.
        Assert.Equal("Lunch", Assert.Single(t.Store.Search("stone pizza")).Subject);
        Assert.Equal("Q3 plan", Assert.Single(t.Store.Search("q3")).Subject);   // under three letters: header LIKE
        Assert.Empty(t.Store.Search("zebra pizza"));                             // words are ANDed
        Assert.Empty(t.Store.Search("%"));                                       // wildcards are literal
        Assert.Empty(t.Store.Search("\"zebra\" OR pizza"));                      // operators are literal text
        // Input that is only whitespace returns no results rather than everything.
        Assert.Empty(t.Store.Search("   "));
    }

    [Fact]
    public void Contacts_CollectedFromMail_AndSavedByHand()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("hi"), inbox, 1, false);
        t.Store.AddMessage(Mail.Parsed("hi again"), inbox, 2, false);
        t.Store.AddMessage(Mail.Parsed("bounce", from: "no-reply@shop.example"), inbox, 3, false);
        t.Store.AddMessage(Mail.Parsed("out", from: "me@example.org", to: "Bob <bob@example.net>, me@example.org"), t.Kind(a, FolderKind.Sent), 0, true);

        var alice = t.Store.FindContact("alice@example.com")!;
        // Two messages from the same sender give RecvCount 2, with the name taken from the From
        // header. Collected contacts are not marked Saved.
        Assert.Equal(("Alice", 2, 0, false), (alice.Name, alice.RecvCount, alice.SentCount, alice.Saved));
        Assert.Equal(1, t.Store.FindContact("bob@example.net")!.SentCount);
        // A no-reply sender is not collected as a contact.
        Assert.Null(t.Store.FindContact("no-reply@shop.example"));
        Assert.Null(t.Store.FindContact("me@example.org"));                     // never ourselves

        // The address is trimmed before saving, so the lookups below find it without the spaces.
        t.Store.SaveContact(" carol@example.com ", "Carol Jones");
        t.Store.AddMessage(Mail.Parsed("x", from: "C. <carol@example.com>"), inbox, 4, false);
        var carol = t.Store.FindContact("carol@example.com")!;
        Assert.Equal(("Carol Jones", true), (carol.Name, carol.Saved));        // a typed name wins over the header's
        // SearchContacts matches part of the name and ignores case.
        Assert.Equal(carol.Id, Assert.Single(t.Store.SearchContacts("jon")).Id);

        // Passing the id edits that contact, so the old address stops resolving instead of a
        // second contact being created.
        t.Store.SaveContact("carol@example.org", "Carol J", carol.Id);         // edit by id changes the address
        Assert.Null(t.Store.FindContact("carol@example.com"));
        Assert.Equal("Carol J", t.Store.FindContact("carol@example.org")!.Name);
        t.Store.DeleteContact(carol.Id);
        Assert.Null(t.Store.FindContact("carol@example.org"));
    }

    [Fact]
    public void Rules_RouteIncomingByFromToSubject_AndApplyToInbox()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        var boss = t.Store.EnsureFolder(a.Id, "Boss", null, FolderKind.Normal);
        var lists = t.Store.EnsureFolder(a.Id, "Lists", null, FolderKind.Normal);
        var reports = t.Store.EnsureFolder(a.Id, "Reports", null, FolderKind.Normal);
        var gone = t.Store.EnsureFolder(a.Id, "Gone", null, FolderKind.Normal);
        // Five rules are saved in order and get Sort 1 to 5. The blank-pattern rule and the last
        // rule point at Gone, which is then deleted, but all five rules remain.
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.Subject, Pattern = "  ", FolderId = gone.Id });
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.From, Pattern = "BOSS@", FolderId = boss.Id });
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.To, Pattern = "list@", FolderId = lists.Id });
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.Subject, Pattern = "report ", FolderId = reports.Id });
        t.Store.SaveRule(new Rule { AccountId = a.Id, Field = RuleField.Subject, Pattern = "old", FolderId = gone.Id });
        t.Store.DeleteFolder(gone.Id);
        var rules = t.Store.GetRules(a.Id);
        Assert.Equal([1, 2, 3, 4, 5], rules.Select(r => r.Sort));

        Folder Route(ParsedMessage pm) => t.Store.RouteIncoming(rules, pm.Header, inbox);
        // The subject also matches the report rule, but the From rule sorts earlier, and its
        // upper-case pattern still matches.
        Assert.Equal(boss.Id, Route(Mail.Parsed("weekly report", from: "boss@corp.example")).Id);  // first match wins
        Assert.Equal(lists.Id, Route(MessageParser.Parse(Mail.Mime("x", cc: "dev-list@lists.example"))).Id);  // To covers Cc
        // The subject has no space after the word, yet it matches the pattern that has a trailing
        // space and a different case.
        Assert.Equal(reports.Id, Route(Mail.Parsed("Monthly Report")).Id);
        // A matching rule whose folder was deleted leaves the message in the Inbox passed in.
        Assert.Equal(inbox.Id, Route(Mail.Parsed("old stuff")).Id);           // target folder deleted
        Assert.Equal(inbox.Id, Route(Mail.Parsed("nothing")).Id);

        t.Store.AddMessage(Mail.Parsed("Monthly report"), inbox, 1, false);
        t.Store.AddMessage(Mail.Parsed("hi", from: "boss@corp.example"), inbox, 2, false);
        t.Store.AddMessage(Mail.Parsed("stays"), inbox, 3, false);
        // Applying the rules to messages already in the Inbox moves two of them and returns that
        // count.
        Assert.Equal(2, t.Store.ApplyRulesToInbox(a.Id));
        Assert.Equal("stays", Assert.Single(t.Store.GetHeaders(inbox.Id)).Subject);
        Assert.Single(t.Store.GetHeaders(boss.Id));

        // Rules are deleted by id; rules[1] is the From rule with Sort 2.
        t.Store.DeleteRule(rules[1].Id);
        Assert.Equal(4, t.Store.GetRules(a.Id).Count);
    }

    [Fact]
    public void InTransaction_RollsBackNestedWritesWhenTheActionFails()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        // InTransaction rethrows the action's exception after rolling back.
        Assert.Throws<InvalidOperationException>(() => t.Store.InTransaction(() =>
        {
            t.Store.AddMessage(Mail.Parsed("half done"), inbox, 1, false);
            throw new InvalidOperationException();
        }));
        Assert.Empty(t.Store.GetHeaders(inbox.Id));
        Assert.Empty(t.Store.Search("half"));
        // The rollback also covers the side effects of AddMessage: the search index entry and the
        // collected sender contact.
        Assert.Null(t.Store.FindContact("alice@example.com"));
        t.Store.SetSetting("k", "v");                                           // no transaction was left open
        Assert.Equal("v", t.Reopen().GetSetting("k"));
    }

    [Fact]
    public void TemplatesAndSettings_SavedUpdatedDeleted()
    {
        using var t = new TempStore();
        var tpl = new Template { Name = "Thanks", Subject = "Thank you", Body = "Many thanks." };
        t.Store.SaveTemplate(tpl);
        tpl.Body = "Thanks a lot.";
        t.Store.SaveTemplate(tpl);
        t.Store.SaveTemplate(new Template { Name = "Other" });
        // Templates are listed in the order they were first saved, not by name, and the second
        // save updated the first row.
        Assert.Equal(["Thanks", "Other"], t.Store.GetTemplates().Select(x => x.Name));
        Assert.Equal("Thanks a lot.", t.Store.GetTemplates()[0].Body);
        t.Store.DeleteTemplate(tpl.Id);
        Assert.Equal("Other", Assert.Single(t.Store.GetTemplates()).Name);

        // An unset setting reads as null.
        Assert.Null(t.Store.GetSetting("ui.theme"));
        t.Store.SetSetting("ui.theme", "dark");
        t.Store.SetSetting("ui.theme", "light");
        Assert.Equal("light", t.Reopen().GetSetting("ui.theme"));
    }

    [Fact]
    public void Drafts_SavingAgainReplacesThePreviousCopy()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var first = MessageParser.Parse(Compose.BuildDraft(new Draft { From = a, Subject = "v1" }));
        t.Store.SaveDraft(a.Id, first);
        var second = MessageParser.Parse(Compose.BuildDraft(new Draft { From = a, Subject = "v2" }));
        // Passing the first draft's Message-ID replaces that copy, so Drafts holds only the new
        // one, whose id is returned.
        long id = t.Store.SaveDraft(a.Id, second, first.Header.MessageId);
        Assert.Equal(id, Assert.Single(t.Store.GetHeaders(t.Kind(a, FolderKind.Drafts).Id)).Id);
        t.Store.DeleteDraft(second.Header.MessageId);
        Assert.Empty(t.Store.GetHeaders(t.Kind(a, FolderKind.Drafts).Id));
    }

    [Fact]
    public void Backup_ScheduledRestore_AppliedOnNextOpen()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("before backup"), inbox, 1, false);
        string backup = Path.Combine(t.Dir, "backup.db");
        t.Store.BackupTo(backup);
        t.Store.AddMessage(Mail.Parsed("after backup"), inbox, 2, false);
        Assert.True(MailStore.IsBackupFile(backup));

        t.Store.ScheduleRestore(backup);
        // The store must be disposed first, because ApplyPendingRestore moves the current database
        // file aside and returns the path it moved it to.
        t.Store.Dispose();
        string? aside = MailStore.ApplyPendingRestore(t.Dir);
        Assert.True(File.Exists(aside));
        Assert.Null(MailStore.ApplyPendingRestore(t.Dir));                   // applied once only
        var store = t.Reopen();
        Assert.Equal("before backup", Assert.Single(store.GetHeaders(inbox.Id)).Subject);
        // After reopening, only the message from before the backup remains, and the account
        // password from the backup still reads back in plain text.
        Assert.Equal("pw", Assert.Single(store.GetAccounts()).InPassword);
    }

    [Fact]
    public void IsBackupFile_RejectsNonDatabasesAndForeignDatabases()
    {
        using var t = new TempStore();
        string text = Path.Combine(t.Dir, "notes.txt"), other = Path.Combine(t.Dir, "other.db");
        File.WriteAllText(text, "just some text, not sqlite at all..................................................................");
        // A valid SQLite file that lacks the store's tables. Pooling is off and the connection is
        // disposed, so the file is closed before it is checked.
        using (var c = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE x(y)";
            cmd.ExecuteNonQuery();
        }
        Assert.False(MailStore.IsBackupFile(text));
        Assert.False(MailStore.IsBackupFile(other));
        // A missing path returns false instead of throwing.
        Assert.False(MailStore.IsBackupFile(Path.Combine(t.Dir, "missing.db")));
    }
}
