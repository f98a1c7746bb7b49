using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Caldabex.Core;

/// <summary>
/// Renders an email as a self-contained HTML document for the browser. Remote content —
/// external images, stylesheets, scripts and tracking pixels — is blocked by default and can be
/// loaded explicitly, mirroring the client's own HTML view. Inline images referenced by
/// <c>cid:</c> URLs are resolved to embedded data URIs so they display without network access.
/// </summary>
public static partial class HtmlExport
{
    /// <summary>
    /// Singleline lets the lazy script match span newlines; it ends at the first closing tag.
    /// </summary>
    [GeneratedRegex(@"<script\b.*?</script\s*>|<(link|base|iframe|frame|object|embed|meta|form|input|button)\b[^>]*>|</(iframe|object|embed|form|button)\s*>|<!doctype[^>]*>|</?(html|head|body)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SanitizeRegex();

    /// <summary>
    /// Covers double-quoted, single-quoted and unquoted values; the leading whitespace keeps names
    /// like "sonar=" inside other attributes from matching.
    /// </summary>
    [GeneratedRegex(@"\son\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EventAttrRegex();

    /// <summary>
    /// The lookbehind limits this to values opened by a quote, parenthesis or equals sign, so the
    /// word in ordinary prose text is left alone.
    /// </summary>
    [GeneratedRegex(@"(?<=[""'(=])\s*javascript:", RegexOptions.IgnoreCase)]
    private static partial Regex JavaScriptUrlRegex();

    [GeneratedRegex("""cid:([^"'\s)>]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex CidRegex();

    /// <summary>
    /// Also catches protocol-relative "//host" references in attributes and CSS url().
    /// </summary>
    [GeneratedRegex("""(src|background)\s*=\s*["']?\s*(https?:)?//|url\(\s*["']?\s*(https?:)?//""", RegexOptions.IgnoreCase)]
    private static partial Regex RemoteRefRegex();

    /// <summary>Whether the message references any remotely loaded content.</summary>
    public static bool HasRemoteContent(MimeMessage message) => RemoteRefRegex().IsMatch(MessageParser.GetHtml(message));

    /// <summary>
    /// Builds a complete, printable HTML document for <paramref name="message"/>. Remote content is
    /// blocked unless <paramref name="allowRemoteImages"/> is set. Set <paramref name="withHeader"/>
    /// to <see langword="false"/> when the document's own banner and controls would be redundant.
    /// </summary>
    public static string Build(MimeMessage message, bool allowRemoteImages, bool withHeader = true)
    {
        var body = MessageParser.GetHtml(message);
        // Drop scripts, embedded objects, forms and document scaffolding so the message renders as an isolated fragment.
        body = SanitizeRegex().Replace(body, "");
        // Event attributes (onclick, onload, ...) execute even in a sandboxed document.
        body = EventAttrRegex().Replace(body, "");
        body = JavaScriptUrlRegex().Replace(body, Loc.JavaScriptUrlReplacement);
        // Runs after the removal passes, so the inserted base64 data is never scanned by them. The
        // captured ID is HTML-decoded because attribute text may hold entities, and an unresolved
        // reference keeps its original text.
        body = CidRegex().Replace(body, m => TryEmbedInline(message, WebUtility.HtmlDecode(m.Groups[1].Value)) ?? m.Value);

        var csp = allowRemoteImages ? Loc.CspImages : Loc.DataPrefix;
        var meta = Loc.CspMetaPrefix + csp + Loc.CspMetaSuffix;
        var html = new StringBuilder()
            .Append(Loc.HtmlOpen).Append(Loc.HtmlHeadOpen).Append(meta).Append(Loc.HtmlHeadClose)
            .Append(Loc.BodyOpen)
            .Append(Loc.HeadOpen).Append(Esc(message.Subject)).Append(Loc.HeadClose);
        // Without the banner, the title still carries the subject.
        if (withHeader)
        {
            html.Append(Loc.BannerOpen)
            .Append(Loc.H1Open).Append(Esc(message.Subject)).Append(Loc.H1CloseFrom)
            .Append(Esc(message.From.ToString())).Append(Loc.PDate)
            .Append(Esc(message.Date.ToLocalTime().ToString(Loc.DateFormat))).Append(Loc.PClose)
            .Append(Loc.PStatusOpen)
            .Append(allowRemoteImages ? Loc.RemoteShown : Loc.RemoteBlocked)
                .Append(Loc.ContentEnd);
        }
        html.Append(body)
            .Append(Loc.BodyClose);
        return html.ToString();
    }

    /// <summary>
    /// Resolves a <c>cid:</c> reference to an inline image part by its Content-ID, returning a
    /// base64 data URI — or <see langword="null"/> if no such image exists.
    /// </summary>
    private static string? TryEmbedInline(MimeMessage message, string cid)
    {
        // With duplicate Content-IDs the first part wins; matching ignores case.
        var part = message.BodyParts.OfType<MimePart>()
            .FirstOrDefault(p => string.Equals(p.ContentId, cid, StringComparison.OrdinalIgnoreCase));
        // Null for a missing part, empty content or non-image type, so the caller keeps the cid:
        // text.
        if (part?.Content == null || !part.ContentType.IsMimeType("image", "*")) return null;
        using var ms = new MemoryStream();
        part.Content.DecodeTo(ms);
        return Loc.DataPrefix + part.ContentType.MimeType + Loc.DataInfix + Convert.ToBase64String(ms.ToArray());
    }

    internal static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");
}
