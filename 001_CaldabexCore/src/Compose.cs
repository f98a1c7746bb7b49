/*
 * Turns the compose form into MIME messages and back again. Draft only holds the form's text
 * fields, the reply chain and the attachments. New, Reply, Forward and FromDraft fill a Draft, and
 * Build or BuildDraft turn it into a MimeMessage. Build parses every address field strictly
 * through ParseAddresses and throws FormatException when the input can't be used. BuildDraft
 * instead keeps the typed address text in X-Caldabex-* headers and ignores parse failures, so
 * FromDraft can restore exactly what was typed.
 */
using MimeKit;
using MimeKit.Utils;

namespace Caldabex.Core;

/// <summary>写信表单的数据：一次书写发给谁、主题是什么、正文写了什么。</summary>
public sealed class Draft
{
    /// <summary>
    /// Every text field starts as an empty string rather than null, so Trim and Replace in Build
    /// and BuildDraft work on a fresh Draft.
    /// </summary>
    private string _to = "", _cc = "", _bcc = "";
    private string _subject = "", _body = "";
    private string _inReplyTo = "";
    private List<string> _references = new();
    private List<string> _attachmentPaths = new();
    private List<MimeEntity> _forwardedAttachments = new();

    /// <summary>选择发件账户。</summary>
    public Account From
    {
        // From has no initializer, so it is null until assigned; Build and BuildDraft read
        // From.DisplayName and From.Email and need it set first.
        get => field;
        set => field = value;
    }
    /// <summary>收件人列表。</summary>
    public string To
    {
        get => _to;
        set => _to = value;
    }
    /// <summary>抄送列表。</summary>
    public string Cc
    {
        get => _cc;
        set => _cc = value;
    }
    /// <summary>密送列表。</summary>
    public string Bcc
    {
        get => _bcc;
        set => _bcc = value;
    }
    /// <summary>邮件主题。</summary>
    public string Subject
    {
        get => _subject;
        set => _subject = value;
    }
    /// <summary>邮件正文。</summary>
    public string Body
    {
        get => _body;
        set => _body = value;
    }
    /// <summary>回复时引用的原信 Message-ID。</summary>
    public string InReplyTo
    {
        get => _inReplyTo;
        set => _inReplyTo = value;
    }
    /// <summary>回复链中的历史 Message-ID。</summary>
    public List<string> References
    {
        get => _references;
        set => _references = value;
    }
    /// <summary>待添加的附件文件路径。</summary>
    public List<string> AttachmentPaths
    {
        get => _attachmentPaths;
        set => _attachmentPaths = value;
    }
    /// <summary>本地缓存的原始附件（用于转发）。</summary>
    public List<MimeEntity> ForwardedAttachments
    {
        get => _forwardedAttachments;
        set => _forwardedAttachments = value;
    }
}

/// <summary>把表单内容编排成可发送的 MIME 邮件。</summary>
public static class Compose
{
    /// <summary>
    /// BuildDraft writes these header names and FromDraft reads them back, so the two must stay the
    /// same.
    /// </summary>
    private const string ToHeader = "X-Caldabex-To";
    private const string CcHeader = "X-Caldabex-Cc";
    private const string BccHeader = "X-Caldabex-Bcc";

    /// <summary>新建一封空白信；签名作为正文末尾的提示文本自动附上。</summary>
    public static Draft New(Account from) => new()
    {
        From = from,
        Body = Signature(from),
    };

    /// <summary>
    /// A blank signature adds nothing. Otherwise CRLF becomes LF, trailing whitespace is cut, and
    /// the text is framed by a blank line above and one newline below, e.g. "Tom\r\n" becomes
    /// "\n\nTom\n".
    /// </summary>
    private static string Signature(Account account) =>
        string.IsNullOrWhiteSpace(account.Signature)
            ? string.Empty
            : "\n\n" + account.Signature.Replace("\r\n", "\n").TrimEnd() + "\n";

    /// <summary>
    /// 挑出回复时发件人应使用的账户：遍历「所有能发信的账户」，哪个的地址出现在原信的收件人或抄送里
    /// 就是哪个；哪个都不是，对方很可能发到了别名，就退而求其次用当前账户（本来就能发信则原样，否则换一个能发的）。
    /// </summary>
    public static Account PickReplyAccount(MimeMessage original, IReadOnlyList<Account> accounts, Account fallback)
    {
        var addressedTo = original.To.Mailboxes.Concat(original.Cc.Mailboxes)
            .Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The choice runs in order: the first sending account that was addressed, then the
        // fallback if it can send, then the first account that can send, and finally the fallback
        // even when it can't send.
        return accounts.FirstOrDefault(a => a.CanSend && addressedTo.Contains(a.Email))
               ?? (fallback.CanSend ? fallback : accounts.FirstOrDefault(a => a.CanSend) ?? fallback);
    }

    /// <summary>
    /// 构造回复草稿。发给谁（发件人优先回到 Reply-To），主题保留 Re: 前缀，
    /// 正文前附上引语行并逐行加 "> " 引用，References 串起回复链以便对方邮件客户端归并成会话。
    /// </summary>
    public static Draft Reply(MimeMessage original, IReadOnlyList<Account> accounts, Account fallback, bool replyAll)
    {
        var account = PickReplyAccount(original, accounts, fallback);

        // 全部回复：抄送原信所有收件人与抄送，去掉自己账户（它们本来就在发件账户的收取范围里）和重复地址。
        var ownAddresses = accounts.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A non-empty Reply-To wins over From as the primary recipient.
        var to = new InternetAddressList(original.ReplyTo.Count > 0 ? original.ReplyTo : original.From);
        var cc = new InternetAddressList();
        if (replyAll)
        {
            // The set starts with the primary recipients, and Add returns false for repeats. A
            // person who is both in Reply-To and in the original To is therefore added only once,
            // and later duplicates in Cc are skipped too.
            var alreadyCopied = to.Mailboxes.Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var m in original.To.Mailboxes.Where(m => !ownAddresses.Contains(m.Address) && alreadyCopied.Add(m.Address)))
                to.Add(m);
            foreach (var m in original.Cc.Mailboxes.Where(m => !ownAddresses.Contains(m.Address) && alreadyCopied.Add(m.Address)))
                cc.Add(m);
        }

        var subject = original.Subject ?? string.Empty;
        // The leading-space-tolerant, case-insensitive check keeps "RE: x" or " re: x" from
        // becoming "Re: RE: x".
        if (!subject.TrimStart().StartsWith("Re:", StringComparison.OrdinalIgnoreCase))
            subject = "Re: " + subject;

        // The original's own Message-ID goes last, after its References, so the chain stays in
        // oldest-to-newest order for the recipient's threading.
        var references = original.References.ToList();
        if (!string.IsNullOrEmpty(original.MessageId))
            references.Add(original.MessageId);

        var author = original.From.Mailboxes.FirstOrDefault();
        // The attribution reads "Name <addr>" when a display name exists, the bare address
        // otherwise, and is empty if the original has no From mailbox.
        var authorText = author is null ? string.Empty
            : string.IsNullOrWhiteSpace(author.Name) ? author.Address : $"{author.Name} <{author.Address}>";

        var quoted = new System.Text.StringBuilder();
        quoted.Append("\n\n");
        quoted.Append($"{original.Date.ToLocalTime():yyyy-MM-dd HH:mm}，{authorText} 写道：\n");
        foreach (var line in MessageParser.GetBodyText(original).Split('\n'))
        {
            // Lines already quoted only get ">", so "> hi" becomes ">> hi" while "hi" becomes ">
            // hi", which keeps nested quotes compact.
            quoted.Append(line.StartsWith('>') ? ">" : "> ").Append(line).Append('\n');
        }
        quoted.Append(Signature(account));

        return new Draft
        {
            From = account,
            To = to.ToString(),
            Cc = cc.ToString(),
            Subject = subject,
            Body = quoted.ToString(),
            InReplyTo = original.MessageId ?? string.Empty,
            References = references,
        };
    }

    /// <summary>
    /// 构造转发草稿：正文附上转发头部字段，并把原信的附件当作「原始附件」随发送一并重建。
    /// </summary>
    public static Draft Forward(MimeMessage original, IReadOnlyList<Account> accounts, Account fallback)
    {
        var account = PickReplyAccount(original, accounts, fallback);

        var subject = original.Subject ?? string.Empty;
        // Both the English and the Chinese forward prefixes count as already marked, so neither
        // gets "Fwd: " added again.
        if (!subject.TrimStart().StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase)
            && !subject.TrimStart().StartsWith("转发:", StringComparison.OrdinalIgnoreCase))
            subject = "Fwd: " + subject;

        var body = new System.Text.StringBuilder();
        body.Append("\n\n---------- 转发邮件 ----------\n");
        body.Append($"发件人: {original.From}\n");
        body.Append($"日期: {original.Date.ToLocalTime():yyyy-MM-dd HH:mm}\n");
        body.Append($"收件人: {original.To}\n");
        // The Cc line is written only when the original had Cc recipients.
        if (original.Cc.Count > 0) body.Append($"抄送: {original.Cc}\n");
        body.Append($"主题: {original.Subject}\n\n");
        body.Append(MessageParser.GetBodyText(original)).Append('\n');
        body.Append(Signature(account));

        return new Draft
        {
            From = account,
            Subject = subject,
            Body = body.ToString(),
            ForwardedAttachments = original.Attachments.ToList(),
        };
    }

    /// <summary>
    /// 把一封草稿编排成存进「草稿箱」用的 MIME 信件：收件人、抄送、密送的原始文本另记在
    /// 「X-Caldabex-*」隐藏头部里，地址写得不规范也能原样还原，以便随时在「草稿箱」里接着写。
    /// </summary>
    public static MimeMessage BuildDraft(Draft d)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(d.From.DisplayName, d.From.Email));
        AddSavedField(message.To, d.To, ToHeader, message);
        AddSavedField(message.Cc, d.Cc, CcHeader, message);
        AddSavedField(message.Bcc, d.Bcc, BccHeader, message);
        message.Subject = d.Subject.Trim();
        message.Date = DateTimeOffset.Now;
        // Drafts get a Message-ID under a fixed local domain, unlike Build, which uses the
        // sender's domain.
        message.MessageId = MimeUtils.GenerateMessageId("caldabex.local");
        if (!string.IsNullOrEmpty(d.InReplyTo)) message.InReplyTo = d.InReplyTo;
        foreach (var r in d.References) message.References.Add(r);

        // Normalizing to LF first and then to CRLF gives every line exactly one CRLF, e.g.
        // "a\r\nb\nc" becomes "a\r\nb\r\nc" with no doubled CR.
        var builder = new BodyBuilder { TextBody = d.Body.Replace("\r\n", "\n").Replace("\n", "\r\n") };
        // Paths whose file no longer exists are skipped, so a moved file doesn't stop the draft
        // from being saved.
        foreach (var path in d.AttachmentPaths.Where(File.Exists))
            builder.Attachments.Add(path);
        foreach (var entity in d.ForwardedAttachments)
            builder.Attachments.Add(entity);
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// 把「草稿箱」里存着的信还原成表单（继续编辑）：优先挑出草稿原本那个发件账户（找不到或它
    /// 不能再发信时退而求其次），把收件人、主题、正文、引用链原样放回去。
    /// </summary>
    public static Draft FromDraft(MimeMessage stored, IReadOnlyList<Account> accounts, Account fallback)
    {
        var author = stored.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
        // The same fallback order as PickReplyAccount applies, but the match is made on the
        // draft's From address instead of its recipients.
        var account = accounts.FirstOrDefault(a => a.CanSend && a.Email.Equals(author, StringComparison.OrdinalIgnoreCase))
                      ?? (fallback.CanSend ? fallback : accounts.FirstOrDefault(a => a.CanSend) ?? fallback);
        // 隐藏头部里保存的是原始 To/Cc/Bcc 文本；没有这个头部时才退回当前的解析值。
        string Saved(string header, InternetAddressList fallbackList) => stored.Headers[header] ?? fallbackList.ToString();
        return new Draft
        {
            From = account,
            To = Saved(ToHeader, stored.To),
            Cc = Saved(CcHeader, stored.Cc),
            Bcc = Saved(BccHeader, stored.Bcc),
            Subject = stored.Subject ?? string.Empty,
            Body = (stored.TextBody ?? string.Empty).Replace("\r\n", "\n"),
            InReplyTo = stored.InReplyTo ?? string.Empty,
            References = stored.References.ToList(),
            ForwardedAttachments = stored.Attachments.ToList(),
        };
    }

    /// <summary>
    /// 把填在表单里的收件人/抄送/密送文本解析为邮箱地址列表。
    /// 同时接受逗号、分号（含全角）、顿号、换行作为分隔，对中文输入法习惯友好。有明显不是邮箱地址的片段时抛出说明信息。
    /// </summary>
    public static InternetAddressList ParseAddresses(string text, string fieldName)
    {
        var list = new InternetAddressList();
        if (string.IsNullOrWhiteSpace(text)) return list;

        // Quoted display names are kept as they are, so a full-width comma in a name stays part of it.
        var normalized = System.Text.RegularExpressions.Regex.Replace(text, @"""(?:[^""\\]|\\.)*""|[;；，、\n]",
            m => m.Value[0] == '"' ? m.Value : ",").Trim().Trim(',');
        if (!InternetAddressList.TryParse(normalized, out var parsed))
            throw new FormatException($"{fieldName}里的地址写法看不懂：{text}");
        foreach (var mailbox in parsed.Mailboxes)
        {
            var at = mailbox.Address.IndexOf('@');
            // This rejects "bob" (no @), "@x.com" (@ first), "bob@" (nothing after @) and any
            // address containing a space.
            if (at <= 0 || at == mailbox.Address.Length - 1 || mailbox.Address.Contains(' '))
                throw new FormatException($"{fieldName}里的地址缺少合法的邮箱部分：{mailbox.Address}");
        }
        list.AddRange(parsed);
        return list;
    }

    /// <summary>把一份草稿编排成发送路由可直接使用的 MIME 消息对象。</summary>
    public static MimeMessage Build(Draft d)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(d.From.DisplayName, d.From.Email));
        message.To.AddRange(ParseAddresses(d.To, "收件人"));
        message.Cc.AddRange(ParseAddresses(d.Cc, "抄送"));
        message.Bcc.AddRange(ParseAddresses(d.Bcc, "密送"));
        // All three lists empty means there is nowhere to send, so this fails before any header is
        // set.
        if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            throw new FormatException("请至少填写一位收件人、抄送或密送地址。");

        // 账户设置了自动密送地址时，把它添到 Bcc；已在收件人、抄送、密送里的地址不重复添加。
        if (!string.IsNullOrWhiteSpace(d.From.BccAddress))
        {
            var already = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The account's auto-Bcc goes through the same strict parsing, so a malformed setting
            // throws FormatException naming that setting. Its addresses are added only if they are
            // not already in To, Cc or Bcc.
            var autoBcc = ParseAddresses(d.From.BccAddress, "自动密送地址");
            foreach (var m in autoBcc.Mailboxes)
                if (already.Add(m.Address)) message.Bcc.Add(m);
        }

        message.Subject = d.Subject.Trim();
        message.Date = DateTimeOffset.Now;
        var atIdx = d.From.Email.IndexOf('@');
        message.MessageId = MimeUtils.GenerateMessageId(atIdx > 0 ? d.From.Email.Substring(atIdx + 1) : "caldabex.local");
        if (!string.IsNullOrEmpty(d.InReplyTo)) message.InReplyTo = d.InReplyTo;
        foreach (var r in d.References) message.References.Add(r);

        message.Headers.Add(HeaderId.XMailer, "Caldabex/0.1.0 (macOS) EWS/15.00.1497.024");

        var builder = new BodyBuilder { TextBody = d.Body.Replace("\r\n", "\n").Replace("\n", "\r\n") };
        foreach (var path in d.AttachmentPaths)
            builder.Attachments.Add(path);
        foreach (var entity in d.ForwardedAttachments)
            builder.Attachments.Add(entity);
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>把一段（草稿记录里存的）地址写进消息的某个隐藏头部，再解析成真正可用的地址列表。</summary>
    private static void AddSavedField(InternetAddressList target, string text, string header, MimeMessage message)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The trimmed raw text is stored UTF-8 encoded, so Chinese names or unparseable input
        // survive for FromDraft.
        message.Headers.Add(header, System.Text.Encoding.UTF8, text.Trim());
        // A parse failure leaves the real address list without those entries while the hidden
        // header still holds the text.
        try { target.AddRange(ParseAddresses(text, header)); }
        catch (FormatException) { /* 隐藏头部本来就只是备忘，解析不出来也不阻碍保存 */ }
    }
}
