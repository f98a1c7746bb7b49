/*
 * Checks that HtmlExport turns a hostile HTML message into one well-formed page with no scripts,
 * handlers, javascript links or refresh tags. It inlines cid images as data URIs, and the page's
 * policy admits remote images only on request. Also checks that AutoConfig fills a known
 * provider's settings and refuses malformed addresses without changing the account.
 */
using Caldabex.Core;
using MimeKit;
using Xunit;

namespace Caldabex.Tests.Core;

public class HtmlExportTests
{
    static MimeMessage HtmlMail()
    {
        var html = new TextPart("html")
        {
            Text = "<html><head><meta http-equiv=\"refresh\" content=\"0\"></head><body onload=\"steal()\">" +
                   "<p onclick='x()'>Hello</p><script type=\"text/javascript\">alert(1)</script>" +
                   "<a href=\"javascript:evil()\">link</a><img src=\"http://tracker.example/p.gif\"><img src=\"cid:logo@example\"></body></html>"
        };
        // The inline image is the bytes 1, 2 and 3, whose base64 is AQID, as the exported src is
        // expected to show.
        var logo = new MimePart("image", "png") { ContentId = "logo@example", Content = new MimeContent(new MemoryStream([1, 2, 3])) };
        var m = Mail.Mime("News & more");
        m.Body = new MultipartRelated { html, logo };
        return m;
    }

    [Fact]
    public void Build_RemovesScripts_BlocksRemoteImagesUnlessAllowed_InlinesCidImages()
    {
        var m = HtmlMail();
        string doc = HtmlExport.Build(m, allowRemoteImages: false);

        Assert.StartsWith("<!DOCTYPE html>", doc);
        // The message carries its own html and body tags, yet the page must contain exactly one of
        // each.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(doc, "<html"));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(doc, "<body"));
        Assert.EndsWith("</html>\n", doc);
        Assert.DoesNotContain("<script", doc);
        Assert.DoesNotContain("alert(1)", doc);
        Assert.DoesNotContain("onclick", doc);
        Assert.DoesNotContain("onload", doc);
        Assert.DoesNotContain("javascript:", doc);
        Assert.DoesNotContain("refresh", doc);
        Assert.Contains("News &amp; more", doc);
        Assert.Contains("src=\"data:image/png;base64,AQID\"", doc);
        Assert.Contains("img-src data:\"", doc);                           // remote images not allowed by the CSP
        Assert.Contains(Loc.RemoteBlocked, doc);
        Assert.True(HtmlExport.HasRemoteContent(m));

        // withHeader false drops the banner, so the status line is absent even with remote images
        // allowed.
        string shown = HtmlExport.Build(m, allowRemoteImages: true, withHeader: false);
        Assert.Contains("img-src " + Loc.CspImages + "\"", shown);
        Assert.DoesNotContain(Loc.RemoteShown, shown);
        Assert.False(HtmlExport.HasRemoteContent(Mail.Mime("plain")));
    }
}

public class AutoConfigTests
{
    [Fact]
    public async Task KnownProvider_IsFilledFromTheBuiltInTable()
    {
        var a = new Account { Email = "someone@GMail.com" };
        var r = await AutoConfig.ConfigureAsync(a, useOnlineDatabase: true, TestContext.Current.CancellationToken);
        Assert.Equal(new AutoConfig.Result(true, "Known provider"), r);
        // The mixed-case domain still matches, and the address is copied unchanged into the user
        // name.
        Assert.Equal((IncomingProtocol.Imap, "imap.gmail.com", 993, SecureMode.SslOnConnect, "someone@GMail.com"),
            (a.Protocol, a.InHost, a.InPort, a.InSecurity, a.InUser));
        Assert.Equal(("smtp.gmail.com", 465, SecureMode.SslOnConnect), (a.SmtpHost, a.SmtpPort, a.SmtpSecurity));
    }

    [Theory]
    [InlineData("nobody")]
    [InlineData("user@")]
    public async Task InvalidAddress_IsRefusedWithoutLookingAnythingUp(string email)
    {
        // InHost starts empty and must stay empty, which shows that nothing was filled in for an
        // address with no @ or no domain.
        var a = new Account { Email = email, InHost = "" };
        var r = await AutoConfig.ConfigureAsync(a, useOnlineDatabase: true, TestContext.Current.CancellationToken);
        Assert.False(r.Found);
        Assert.Equal("", a.InHost);
    }
}
