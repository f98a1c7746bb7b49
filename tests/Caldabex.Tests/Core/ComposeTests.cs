/*
 * Checks the Compose helpers against MimeKit messages: the signature in a new body, reply and
 * reply-all addressing, quoting and threading, and forwarding with attachments. It also checks a
 * draft's round trip through a temporary MailStore, and Build's address parsing, automatic Bcc and
 * refusal of bad input.
 */
using Caldabex.Core;
using MimeKit;
using Xunit;

namespace Caldabex.Tests.Core;

public class ComposeTests
{
    /// <summary>
    /// The signature has CRLF line ends and trailing spaces, and New is expected to turn them into
    /// LF lines with the spaces trimmed.
    /// </summary>
    static readonly Account Me = new() { Id = 1, Email = "me@example.org", DisplayName = "Me", SmtpHost = "smtp.example.org", Signature = "Cheers\r\nMe  " };
    static readonly Account Alt = new() { Id = 2, Email = "alt@example.org", DisplayName = "Alt", SmtpHost = "smtp.example.org" };
    static readonly Account[] Accounts = [Me, Alt];

    static MimeMessage Original()
    {
        // The original is addressed to both accounts and a third party, with one account and that
        // party repeated in Cc. It also carries a Reply-To and a References entry, so each reply
        // rule has something to drop or keep.
        var m = Mail.Mime("Plans", to: "Alt <alt@example.org>, Bob <bob@example.net>", cc: "Carol <carol@example.com>, me@example.org, bob@example.net",
            body: "line one\n> earlier", id: "orig@example.com");
        m.References.Add("root@example.com");
        m.ReplyTo.Add(MailboxAddress.Parse("list@example.com"));
        return m;
    }

    [Fact]
    public void New_AddsTrimmedSignature_OnlyWhenThereIsOne()
    {
        Assert.Equal("\n\nCheers\nMe\n", Compose.New(Me).Body);
        Assert.Equal("", Compose.New(Alt).Body);
    }

    [Fact]
    public void Reply_And_ReplyAll_AddressQuoteAndChain()
    {
        var r = Compose.Reply(Original(), Accounts, Alt, replyAll: false);
        Assert.Same(Me, r.From);                                           // the account the mail was sent to
        Assert.Equal("list@example.com", r.To);                            // Reply-To wins over From
        Assert.Equal("", r.Cc);
        Assert.Equal("Re: Plans", r.Subject);
        Assert.Equal("orig@example.com", r.InReplyTo);
        // The References chain is the original's chain with its Message-Id appended. Quoting puts
        // "> " before a plain line and only ">" before a line that is already quoted.
        Assert.Equal(["root@example.com", "orig@example.com"], r.References);
        Assert.Contains("\n> line one\n>> earlier\n", r.Body);

        var all = Compose.Reply(Original(), Accounts, Alt, replyAll: true);
        // Reply-all sends to the Reply-To address and the third party and leaves out both
        // accounts. Cc keeps the one Cc party that is not yet a recipient and drops the repeat
        // that is already in To.
        Assert.Equal(["list@example.com", "bob@example.net"], InternetAddressList.Parse(all.To).Mailboxes.Select(m => m.Address));
        Assert.Equal("carol@example.com", Assert.Single(InternetAddressList.Parse(all.Cc).Mailboxes).Address);

        var named = Mail.Mime("Hi", from: "\"张，三\" <zhang@example.com>");
        Assert.Equal("张，三", Assert.Single(Compose.ParseAddresses(Compose.Reply(named, Accounts, Me, false).To, "To").Mailboxes).Name);

        var again = Original();
        again.Subject = "RE: Plans";
        // A prefix in another letter case counts as present, so no second Re: is added.
        Assert.Equal("RE: Plans", Compose.Reply(again, Accounts, Me, false).Subject);
    }

    [Fact]
    public void Forward_CarriesBodyAndAttachments()
    {
        var b = new BodyBuilder { TextBody = "see file" };
        b.Attachments.Add("a.txt", "data"u8.ToArray());
        var m = Mail.Mime("Doc", to: "alias@example.org");
        m.Body = b.ToMessageBody();

        var f = Compose.Forward(m, Accounts, new Account { Email = "cannot@send.example" });
        Assert.Same(Me, f.From);                                           // no account addressed, fallback cannot send
        Assert.Equal("Fwd: Doc", f.Subject);
        Assert.Contains("see file", f.Body);
        Assert.Equal("a.txt", Assert.Single(f.ForwardedAttachments).ContentDisposition.FileName);
    }

    [Fact]
    public void Draft_RoundTripsThroughTheStore_KeepingRawAddressText()
    {
        using var t = new TempStore();
        var a = t.AddAccount("alt@example.org");
        var d = new Draft { From = a, To = "bob@example.net; not an address", Cc = "carol@example.com", Subject = " Hi ", Body = "a\nb",
            InReplyTo = "orig@example.com", References = ["root@example.com", "orig@example.com"] };
        // The raw To text, including the part that is no address, must survive storage unchanged.
        // The subject comes back trimmed, and the body is compared without trailing newlines.
        long id = t.Store.SaveDraft(a.Id, MessageParser.Parse(Compose.BuildDraft(d)));

        var back = Compose.FromDraft(MessageParser.Load(t.Store.GetRaw(id)!), [Me, a], Me);
        Assert.Same(a, back.From);
        Assert.Equal((d.To, d.Cc, "", "Hi", "a\nb", d.InReplyTo), (back.To, back.Cc, back.Bcc, back.Subject, back.Body.TrimEnd('\n'), back.InReplyTo));
        Assert.Equal(d.References, back.References);
    }

    [Fact]
    public void Build_ParsesAddressLists_AddsAutoBccOnce_AndRefusesBadInput()
    {
        var from = new Account { Email = "me@example.org", DisplayName = "Me", SmtpHost = "h", BccAddress = "archive@example.org" };
        // Semicolon, full-width comma and newline all separate recipients, which gives four. The
        // upper-case Bcc matches the automatic Bcc without regard to case, so only one copy
        // remains.
        var m = Compose.Build(new Draft { From = from, To = "a@x.example; b@y.example，c@z.example\nd@w.example", Bcc = "ARCHIVE@example.org",
            Subject = "S", Body = "x\r\ny\nz", InReplyTo = "p@example.com", References = ["p@example.com"] });
        Assert.Equal(4, m.To.Count);
        Assert.Single(m.Bcc);
        Assert.Equal("p@example.com", m.InReplyTo);
        Assert.EndsWith("@example.org", m.MessageId);

        m = Compose.Build(new Draft { From = from, Cc = "c@x.example" });
        Assert.Equal(["archive@example.org"], m.Bcc.Mailboxes.Select(b => b.Address));

        Assert.Throws<FormatException>(() => Compose.Build(new Draft { From = from, To = " ; " }));
        Assert.Throws<FormatException>(() => Compose.Build(new Draft { From = from, To = "bob@" }));
        Assert.Throws<FormatException>(() => Compose.Build(new Draft { From = from, To = "<<<" }));
    }
}
