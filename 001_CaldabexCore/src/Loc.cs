/*
 * Fixed fragments that HtmlExport.Build joins into one standalone page: a head with a
 * Content-Security-Policy meta tag and title, an optional banner with subject, sender, date and
 * remote-image status, then the message body.
 */
namespace Caldabex.Core;

/// <summary>The pieces of the HTML document that HtmlExport.Build joins.</summary>
public static class Loc
{
    public const string HtmlOpen = "<!DOCTYPE html>\n<html>";
    public const string HtmlHeadOpen = "<head><meta charset=\"utf-8\">";
    /// <summary>
    /// The policy blocks scripts and every other load by default. The img-src list written after
    /// this prefix is data: alone when images are blocked, or CspImages when allowed, and
    /// CspMetaSuffix then closes the attribute.
    /// </summary>
    public const string CspMetaPrefix = "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src ";
    public const string CspMetaSuffix = "\">";
    /// <summary>The img-src sources when remote images are allowed.</summary>
    public const string CspImages = "data: http: https:";
    public const string HtmlHeadClose = "<style>body{font-family:sans-serif;margin:1em}.banner{border-bottom:1px solid #ccc;margin-bottom:1em}.status{color:#666}</style>";
    public const string BodyOpen = "";
    public const string HeadOpen = "<title>";
    public const string HeadClose = "</title></head>\n<body>";
    public const string BannerOpen = "<div class=\"banner\">";
    public const string H1Open = "<h1>";
    public const string H1CloseFrom = "</h1><p>From: ";
    public const string PDate = "<br>Date: ";
    public const string DateFormat = "yyyy-MM-dd HH:mm";
    public const string PClose = "</p>";
    public const string PStatusOpen = "<p class=\"status\">";
    public const string RemoteShown = "Remote images are shown.";
    public const string RemoteBlocked = "Remote images are blocked.";
    public const string ContentEnd = "</p></div>\n";
    public const string BodyClose = "\n</body>\n</html>\n";
    public const string JavaScriptUrlReplacement = "about:blank#";
    /// <summary>
    /// These two wrap an inline part as a data URI, as in data:image/png;base64,AQID.
    /// </summary>
    public const string DataPrefix = "data:";
    public const string DataInfix = ";base64,";
}
