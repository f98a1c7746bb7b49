/*
 * Exercises mbox and single-message import and export in Mbox, and reply threading in Threader.
 * Import reads a file into a chosen account and folder. It skips Message-IDs already seen in the
 * file or in the store, keeps the read flag from the Status header, and files mail under Sent or
 * skips it by matching sender and recipient addresses. ImportResult counts imported messages first
 * and skipped ones second. Export writes a folder out in a form the same import reads back
 * unchanged, and Threader.Build turns flat headers into an ordered, indented list.
 */
using System.Text;
using Caldabex.Core;
using Xunit;

namespace Caldabex.Tests.Core;

public class MailboxFormatTests
{
    /// <summary>
    /// Builds one mbox entry: the 'From ' separator line, headers with Status RO for read or O for
    /// unread, a blank line, the body, and a trailing blank line that ends the entry.
    /// </summary>
    static string Entry(string id, string subject, string status, string from = "Alice <alice@example.com>", string body = "hello") =>
        $"From alice@example.com Mon Jan 05 09:03:00 2024\nFrom: {from}\nTo: me@example.org\nSubject: {subject}\n" +
        $"Message-ID: <{id}@example.com>\nDate: Mon, 05 Jan 2024 09:03:00 +0000\nStatus: {status}\n\n{body}\n\n";

    [Fact]
    public void Import_Mbox_SkipsDuplicates_KeepsReadState_UnescapesFromLines()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("already here", id: "<4@example.com>"), inbox, 1, false);
        string path = Path.Combine(t.Dir, "in.mbox");
        // Message 1 appears twice in the file and message 4 is already in the store, so only 1 and
        // 2 are added and two entries are skipped.
        File.WriteAllText(path, Entry("1", "read one", "RO", body: "line\n>From the start\n>>From quoted") + Entry("2", "unread one", "O")
            + Entry("1", "dup in file", "RO") + Entry("4", "dup in store", "RO"));

        var r = Mbox.Import(t.Store, a, inbox, path);

        Assert.Equal(new ImportResult(2, 2, 0), r);
        var hs = t.Store.GetHeaders(inbox.Id).ToDictionary(h => h.Subject);
        Assert.Equal(["already here", "read one", "unread one"], hs.Keys.Order());
        Assert.True(hs["read one"].IsRead);
        Assert.False(hs["unread one"].IsRead);
        string raw = Encoding.UTF8.GetString(t.Store.GetRaw(hs["read one"].Id)!);
        Assert.Contains("\nFrom the start", raw);
        // Each quoted From line loses one '>', so a doubly quoted line keeps one.
        Assert.Contains("\n>From quoted", raw);
    }

    [Fact]
    public void Import_SingleEml_AndOnlyAddressSortsSentAndSkipsUninvolved()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        string eml = Path.Combine(t.Dir, "one.eml");
        Mail.Mime("single").WriteTo(eml);
        Assert.Equal(new ImportResult(1, 0, 0), Mbox.Import(t.Store, a, inbox, eml));

        string path = Path.Combine(t.Dir, "mine.mbox");
        File.WriteAllText(path, Entry("10", "from me", "RO", from: "me@example.org")
            + Entry("11", "to me", "RO").Replace("To: me@example.org", "To: x@example.org\nDelivered-To: me@example.org")
            + Entry("12", "not mine", "RO").Replace("To: me@example.org", "To: x@example.org"));
        // The address is given in a different case from the messages, so matching ignores case.
        // The sender match is filed under Sent, the Delivered-To match stays in Inbox, and the
        // third message names neither address and is skipped.
        var r = Mbox.Import(t.Store, a, inbox, path, onlyAddress: "ME@example.org");

        Assert.Equal(new ImportResult(2, 1, 0), r);
        Assert.Equal("from me", Assert.Single(t.Store.GetHeaders(t.Kind(a, FolderKind.Sent).Id)).Subject);
        Assert.Contains(t.Store.GetHeaders(inbox.Id), h => h.Subject == "to me");

        string marked = Path.Combine(t.Dir, "marked.mbox");   // a sent-marking mailer files the mail under Sent
        File.WriteAllText(marked, Entry("13", "sent there", "O").Replace("Status: O", "Status: O\nX-Mailer: SquirrelMail"));
        Assert.Equal(new ImportResult(1, 0, 0), Mbox.Import(t.Store, a, inbox, marked));
        Assert.Contains(t.Store.GetHeaders(t.Kind(a, FolderKind.Sent).Id), h => h.Subject == "sent there");
    }

    [Fact]
    public void ExportFolder_WritesMbox_ThatImportsBackUnchanged()
    {
        using var t = new TempStore();
        var a = t.AddAccount();
        var inbox = t.Kind(a, FolderKind.Inbox);
        t.Store.AddMessage(Mail.Parsed("first", body: "From the top\nbye"), inbox, 1, false);
        t.Store.AddMessage(Mail.Parsed("second", from: "Bob <bob@example.net>", date: new DateTimeOffset(2024, 4, 2, 8, 0, 0, TimeSpan.Zero)), inbox, 2, false);
        string path = Path.Combine(t.Dir, "out.mbox");

        Assert.Equal(2, Mbox.ExportFolder(t.Store, inbox.Id, path));
        string text = File.ReadAllText(path);
        // The separator carries the bare sender address and the message date. The body line
        // starting with From is escaped with '>' so it cannot be read as a new entry.
        Assert.StartsWith("From bob@example.net Tue Apr 02 08:00:00 2024\n", text);
        Assert.Contains("\n>From the top", text);

        using var t2 = new TempStore();
        var b = t2.AddAccount("other@example.org");
        var inbox2 = t2.Kind(b, FolderKind.Inbox);
        // Importing into a separate store under another account gives two fresh messages and no
        // skips.
        Assert.Equal(new ImportResult(2, 0, 0), Mbox.Import(t2.Store, b, inbox2, path));
        string Raw(TempStore s, Folder f, string subject) =>     // the parser keeps the last message's separating blank line
            Encoding.UTF8.GetString(s.Store.GetRaw(s.Store.GetHeaders(f.Id).Single(h => h.Subject == subject).Id)!).TrimEnd('\n');
        Assert.Equal(Raw(t, inbox, "first"), Raw(t2, inbox2, "first"));
        Assert.Equal(Raw(t, inbox, "second"), Raw(t2, inbox2, "second"));
    }

    static MessageHeader H(string id, int day, string inReplyTo = "", string refs = "") =>
        new() { MessageId = id, Subject = id, InReplyTo = inReplyTo, References = refs, Date = new DateTimeOffset(2024, 1, day, 0, 0, 0, TimeSpan.Zero) };

    [Fact]
    public void Threader_OrdersThreadsByNewestMessage_AndIndentsReplies()
    {
        var headers = new[]
        {
            H("c", 5, "b"), H("a", 1), H("e", 4), H("b", 2, "a"),
            H("d", 3, "unknown", "a unknown"),           // In-Reply-To unknown: nearest known reference
            H("f", 6, "missing"),                         // parent absent: a root of its own
            H("g", 7, "h"), H("h", 1, "g"),               // a loop is broken, not followed
        };

        // Threads are ranked by their newest message: the looped pair reaches day 7, the lone f
        // day 6, a's thread day 5 through c, and e day 4. Within a thread, replies follow their
        // parent by date, so b (day 2) and its child c come before d (day 3), which hangs under a
        // through References.
        var items = Threader.Build(headers);
        Assert.Equal(["h", "g", "f", "a", "b", "c", "d", "e"], items.Select(i => i.Header.MessageId));
        Assert.Equal([0, 1, 0, 0, 1, 2, 1, 0], items.Select(i => i.Depth));
        Assert.Equal([2, 2, 1, 4, 4, 4, 4, 1], items.Select(i => i.ThreadSize));

        // Oldest-first reverses the ranking of whole threads but keeps each thread's inner order,
        // so h still comes before g.
        Assert.Equal(["e", "a", "b", "c", "d", "f", "h", "g"], Threader.Build(headers, newestFirst: false).Select(i => i.Header.MessageId));
    }
}
