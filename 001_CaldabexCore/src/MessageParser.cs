/*
 * Turns a MimeKit message into what the store keeps: a header record, a plain-text body and the
 * raw bytes. Parse builds the header from the message and takes the body from GetBodyText, which
 * prefers the text part and otherwise runs the HTML part through HtmlToText. The preview is
 * derived from that body. HtmlToText walks MimeKit's HTML tokens, hides script, style, head and
 * title content, breaks lines at block tags, appends link targets, and finally tidies the lines.
 * The static constructor registers code-page encodings before the class is first used.
 */
using System.Text;
using MimeKit;
using MimeKit.Text;

namespace Caldabex.Core;

/// <summary>MIME → Kopfdaten für die Ablage + Textrumpf + Rohform.</summary>
public static class MessageParser
{
	// Blockelemente, nach denen im Klartext eine neue Zeile beginnt.
	static readonly HashSet<string> BlockTags;

	/// <summary>
	/// Registering CodePagesEncodingProvider makes legacy code-page charsets available to decoding
	/// on .NET.
	/// </summary>
	static MessageParser()
	{
		BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"p", "div", "br", "li", "tr", "table", "ul", "ol", "h1", "h2",
			"h3", "h4", "h5", "h6", "blockquote", "hr", "pre", "section", "article",
		};
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	public static ParsedMessage Parse(MimeMessage message, byte[]? raw = null)
	{
		// Without raw bytes the message is serialized here, so Raw and Size always describe actual
		// bytes.
		if (raw == null)
		{
			using var ms = new MemoryStream();
			message.WriteTo(ms);
			raw = ms.ToArray();
		}
		string body = GetBodyText(message);
		var from = message.From.Mailboxes.FirstOrDefault();
		// A Date of MinValue is replaced by the current time.
		var date = message.Date == DateTimeOffset.MinValue ? DateTimeOffset.Now : message.Date;
		// FromName falls back to the first sender's address when the name is blank, and is empty
		// when there is no From mailbox.
		var header = new MessageHeader
		{
			MessageId = message.MessageId ?? "",
			InReplyTo = message.InReplyTo ?? "",
			References = string.Join(' ', message.References),
			Subject = (message.Subject ?? "").Trim(),
			FromName = !string.IsNullOrWhiteSpace(from?.Name) ? from!.Name : from?.Address ?? "",
			FromAddress = from?.Address ?? "",
			To = message.To.ToString(),
			Cc = message.Cc.ToString(),
			Date = date,
			Size = raw.Length,
			HasAttachments = message.Attachments.Any(),
			Preview = Preview(body),
		};
		return new ParsedMessage { Header = header, BodyText = body, Raw = raw };
	}

	public static MimeMessage Load(byte[] raw)
	{
		using var ms = new MemoryStream(raw, false);
		return MimeMessage.Load(ms);
	}

	/// <summary>Text-Vorlage: vorhandener Text bevorzugt, sonst Html entformt.</summary>
	public static string GetBodyText(MimeMessage message)
	{
		// Any exception from TextBody or HtmlBody is swallowed, and the body becomes "".
		try
		{
			var text = message.TextBody;
			if (!string.IsNullOrWhiteSpace(text)) return Normalize(text);
			var html = message.HtmlBody;
			if (!string.IsNullOrWhiteSpace(html)) return HtmlToText(html);
		}
		catch (Exception) { }
		return "";
	}

	public static string GetHtml(MimeMessage message)
	{
		try { return message.HtmlBody ?? ""; }
		catch (Exception) { return ""; }
	}

	/// <summary>
	/// CRLF and lone CR both become LF, and trailing whitespace is dropped.
	/// </summary>
	static string Normalize(string s)
		=> s.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();

	/// <summary>Vorschauzeile: Leerraum und Zitatzeichen zu einem Leerzeichen zusammengefasst, höchstens 150 Zeichen.</summary>
	static string Preview(string text)
	{
		var sb = new StringBuilder(160);
		// Starting as true keeps leading whitespace and quote marks out. For example, "> Hi\n>
		// there" yields "Hi there".
		bool lastWasSpace = true;
		foreach (char c in text)
		{
			if (char.IsWhiteSpace(c) || c == '>')
			{
				if (!lastWasSpace) sb.Append(' ');
				lastWasSpace = true;
			}
			else
			{
				sb.Append(c);
				lastWasSpace = false;
			}
			// The check runs after each append, so the preview is at most 150 characters. The
			// final Trim removes a trailing space.
			if (sb.Length >= 150) break;
		}
		return sb.ToString().Trim();
	}

	public static string HtmlToText(string html)
	{
		var sb = new StringBuilder(html.Length / 2);
		var tokenizer = new HtmlTokenizer(new StringReader(html)) { DecodeCharacterReferences = true };
		// skipDepth counts open script, style, head and title elements. A title inside head needs
		// both end tags before text shows again.
		int skipDepth = 0;
		string? href = null;
		int linkStart = 0;
		while (tokenizer.ReadNextToken(out var token))
		{
			if (token.Kind == HtmlTokenKind.Data)
			{
				if (skipDepth <= 0) AppendCollapsed(sb, ((HtmlDataToken)token).Data);
			}
			else if (token.Kind == HtmlTokenKind.Tag)
			{
				var tag = (HtmlTagToken)token;
				var name = tag.Name;
				if (name.Equals("script", StringComparison.OrdinalIgnoreCase) || name.Equals("style", StringComparison.OrdinalIgnoreCase)
					|| name.Equals("head", StringComparison.OrdinalIgnoreCase) || name.Equals("title", StringComparison.OrdinalIgnoreCase))
				{
					// An unmatched end tag never drives the depth below zero, and self-closing
					// tags do not raise it.
					if (tag.IsEndTag) { if (skipDepth > 0) skipDepth--; }
					else if (!tag.IsEmptyElement) skipDepth++;
				}
				else if (skipDepth <= 0)
				{
					if (name.Equals("a", StringComparison.OrdinalIgnoreCase))
					{
						if (!tag.IsEndTag)
						{
							href = tag.Attributes.FirstOrDefault(a => a.Name.Equals("href", StringComparison.OrdinalIgnoreCase))?.Value;
							// linkStart marks where this link's text begins in sb.
							linkStart = sb.Length;
						}
						else if (href != null)
						{
							string linkText = sb.ToString(linkStart, sb.Length - linkStart).Trim();
							// Ziel des Links anhängen, wenn es nicht schon im Linktext steht.
							if (href.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !linkText.Contains(href, StringComparison.OrdinalIgnoreCase))
								sb.Append(" <").Append(href).Append('>');
							href = null;
						}
					}
					else if (BlockTags.Contains(name))
					{
						// Both start and end block tags begin a new line, but only when sb is
						// non-empty and does not already end in one.
						if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');
					}
					else if ((name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase)) && tag.IsEndTag)
						sb.Append(' ');
				}
			}
		}

		// Zeilen säubern, höchstens eine Leerzeile hintereinander.
		var lines = sb.ToString().Split('\n');
		var result = new StringBuilder(sb.Length);
		int blank = 0;
		foreach (var line in lines)
		{
			// Spaces, tabs, no-break and zero-width characters are trimmed. The blank counter
			// keeps at most one empty line in a row.
			var t = line.Trim(' ', '\t', '\u00A0', '\u200B', '\u200C', '\uFEFF');
			if (t.Length == 0)
			{
				if (++blank > 1) continue;
			}
			else
				blank = 0;
			result.Append(t).Append('\n');
		}
		return result.ToString().Trim();
	}

	static void AppendCollapsed(StringBuilder sb, string data)
	{
		foreach (char c in data)
		{
			if (c == '\r' || c == '\n' || c == '\t' || c == ' ')
			{
				// Each run of whitespace becomes a single space, and no space is added at the
				// start or right after a newline.
				if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '\n')
					sb.Append(' ');
			}
			else
				sb.Append(c);
		}
	}
}
