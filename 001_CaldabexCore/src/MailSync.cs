/*
 * MailSync moves mail between an account's servers and the local MailStore. ReceiveAsync first
 * makes sure the standard local folders exist, then picks a protocol path. The IMAP path lists the
 * server folders, gives each a FolderKind, replays queued offline operations, and then syncs the
 * downloadable folders with the inbox first. The POP3 path downloads by UIDL into the inbox and
 * can delete or expire the server copies. Both paths record each fetched server UID as a seen key
 * in the store, in the same transaction as the message, so later runs skip it. SendAsync delivers
 * over SMTP and then files a copy locally; TestAsync only connects and authenticates, and Explain
 * turns exceptions into user-facing text.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Caldabex.Core;

/// <summary>
/// Fetches mail from the IMAP/POP3 servers into the MailStore, and sends outgoing mail.
/// </summary>
public sealed class MailSync
{
    private MailStore _store;
    /// <summary>
    /// 60000 ms is 60 seconds and is set as the Timeout of every client used for syncing and
    /// sending; TestAsync sets its own 20000 ms (20 seconds) instead.
    /// </summary>
    private const int TimeoutMs = 60000;

    public MailSync(MailStore store) => _store = store;

    /// <summary>
    /// Maps a saved account's <see cref="SecureMode"/> to MailKit's socket options.
    /// </summary>
    private static SecureSocketOptions ToSocketOptions(SecureMode mode) => mode switch
    {
        SecureMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
        SecureMode.StartTls => SecureSocketOptions.StartTls,
        SecureMode.None => SecureSocketOptions.None,
        _ => SecureSocketOptions.Auto,
    };

    /// <summary>
    /// Authenticate either way: password, or an OAuth bearer token for OAuth accounts.
    /// </summary>
    private static Task AuthenticateAsync(IMailService service, Account account, string user, string secret, CancellationToken ct)
        => AuthenticateAsync(service, account.UseOAuth, user, secret, ct);

    /// <summary>
    /// With useOAuth, the stored secret goes through GoogleOAuth.GetAccessTokenAsync to get an
    /// access token, which is presented through MailKit's OAuth2 SASL mechanism; otherwise user and
    /// secret go to MailKit's password authentication.
    /// </summary>
    internal static async Task AuthenticateAsync(IMailService service, bool useOAuth, string user, string secret, CancellationToken ct)
    {
        if (useOAuth)
        {
            var token = await GoogleOAuth.GetAccessTokenAsync(secret, ct).ConfigureAwait(false);
            await service.AuthenticateAsync(new SaslMechanismOAuth2(user, token), ct).ConfigureAwait(false);
        }
        else
        {
            await service.AuthenticateAsync(user, secret, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sync one account's incoming mail. Returns the number of new messages.
    /// </summary>
    public async Task<int> ReceiveAsync(Account account, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // This runs before the protocol switch, so the POP3 path can look up its inbox and sent
        // folders by kind; an unknown protocol still gets the folders but returns 0.
        _store.EnsureStandardFolders(account.Id);
        return account.Protocol switch
        {
            IncomingProtocol.Imap => await ReceiveImapAsync(account, progress, ct).ConfigureAwait(false),
            IncomingProtocol.Pop3 => await ReceivePop3Async(account, progress, ct).ConfigureAwait(false),
            _ => 0,
        };
    }

    /// <summary>
    /// IMAP sync: map the server's folders to local ones, play the pending ops, then fetch new
    /// mail folder by folder, inbox first.
    /// </summary>
    private async Task<int> ReceiveImapAsync(Account account, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report($"{account} に接続します");
        // The using disposes the client after the finally below has disconnected it; if connecting
        // fails, ConnectImapAsync has already disposed it.
        using var client = await ConnectImapAsync(account, ct).ConfigureAwait(false);
        int total = 0;
        try
        {
            // Only the first personal namespace is listed; a server that reports none gets a
            // fallback namespace with '/' as its separator.
            var ns = client.PersonalNamespaces.Count > 0
                ? client.PersonalNamespaces[0]
                : new FolderNamespace('/', fa.fx.m());
            // Passing false lists all folders, not just subscribed ones, and StatusItems.None asks
            // for no per-folder counts.
            var folders = (await client.GetFoldersAsync(ns, StatusItems.None, false, ct).ConfigureAwait(false))
                .ToList();
            // The inbox may be missing from the namespace listing; inserting it at position 0
            // makes it the first folder classified, so it claims the Inbox role before any
            // name-matched folder can.
            if (!folders.Contains(client.Inbox)) folders.Insert(0, client.Inbox);
            var toSync = new List<(IMailFolder Folder, Folder Local)>();
            var uniqueKinds = new HashSet<FolderKind>();
            foreach (var folder in folders)
            {
                // Folders flagged NoSelect or NonExistent cannot be opened, so they get no local
                // folder at all.
                if (folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                    || folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
                var kind = ClassifyFolder(folder, client);
                if (kind == FolderKind.Virtual) continue;
                // Each special role belongs to one folder per account; later ones become normal.
                if ((kind is FolderKind.Inbox or FolderKind.Sent or FolderKind.Drafts
                        or FolderKind.Trash or FolderKind.Junk)
                    && !uniqueKinds.Add(kind))
                    kind = FolderKind.Normal;
                // This runs before EnsureFolder for the same kind and server path, so whatever it
                // changes is in place when EnsureFolder looks up or creates the local folder;
                // FullName is passed for two of EnsureFolder's arguments.
                _store.AdoptLocalFolder(account.Id, kind, folder.FullName);
                var local = _store.EnsureFolder(account.Id, folder.FullName, folder.FullName, kind);
                // Drafts, Trash and Junk folders get local folders but no mail is downloaded into
                // them; only Normal, Inbox, Sent and Archive are synced.
                if (kind is FolderKind.Normal or FolderKind.Inbox or FolderKind.Sent or FolderKind.Archive)
                    toSync.Add((folder, local));
            }
            // Pending ops run before any folder sync, so server read flags already include offline
            // changes when SyncFolderAsync mirrors them back.
            await PlayPendingOpsAsync(account, client, ct).ConfigureAwait(false);
            // OrderBy is a stable sort, so the non-inbox folders keep their server listing order
            // after the inbox.
            foreach (var (folder, local) in toSync.OrderBy(t => t.Local.Kind == FolderKind.Inbox ? 0 : 1))
            {
                ct.ThrowIfCancellationRequested();
                total += await SyncFolderAsync(account, folder, local, progress, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // QUIT is sent with CancellationToken.None, and its errors are swallowed, so a failed
            // disconnect cannot replace the sync result or the exception already in flight.
            if (client.IsConnected)
            {
                try { await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { }
            }
        }
        return total;
    }

    /// <summary>
    /// Connect and authenticate one IMAP session.
    /// </summary>
    private async Task<ImapClient> ConnectImapAsync(Account account, CancellationToken ct)
    {
        var client = new ImapClient();
        client.Timeout = TimeoutMs;
        try
        {
            await client.ConnectAsync(account.InHost, account.InPort, ToSocketOptions(account.InSecurity), ct).ConfigureAwait(false);
            await AuthenticateAsync(client, account, account.InUser, account.InPassword, ct).ConfigureAwait(false);
            // On success the caller owns the client; on any failure it is disposed here and the
            // exception is rethrown.
            return client;
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// The local role of a server folder: special-use attributes first, then well-known names.
    /// </summary>
    private static FolderKind ClassifyFolder(IMailFolder folder, ImapClient client)
    {
        // The inbox is matched by identity with client.Inbox or by a case-insensitive FullName
        // match; the attribute checks below run in fixed order, so a folder carrying both Sent and
        // Drafts becomes Sent.
        if (folder == client.Inbox || folder.FullName.Equals(fa.fx.Cz(), StringComparison.OrdinalIgnoreCase))
            return FolderKind.Inbox;
        var attributes = folder.Attributes;
        if (attributes.HasFlag(FolderAttributes.Sent)) return FolderKind.Sent;
        if (attributes.HasFlag(FolderAttributes.Drafts)) return FolderKind.Drafts;
        if (attributes.HasFlag(FolderAttributes.Trash)) return FolderKind.Trash;
        if (attributes.HasFlag(FolderAttributes.Junk)) return FolderKind.Junk;
        if (attributes.HasFlag(FolderAttributes.Archive)) return FolderKind.Archive;
        // Under the IMAP special-use attributes, All and Flagged mark views of messages stored in
        // other folders; these folders are returned as Virtual and skipped by the caller.
        if (attributes.HasFlag(FolderAttributes.All) || attributes.HasFlag(FolderAttributes.Flagged)
            || attributes.HasFlag(FolderAttributes.Important))
            return FolderKind.Virtual;
        // The name fallback applies only when no attribute matched; it compares the lowercased
        // leaf Name, not the full path, with fixed strings.
        string name = folder.Name.ToLowerInvariant();
        if (name == fa.fx.cA() || name == fa.fx.ca() || name == fa.fx.cc() || name == fa.fx.cd()
            || name == fa.fx.cC() || name == fa.fx.ce())
            return FolderKind.Sent;
        if (name == fa.fx.cD() || name == fa.fx.cE() || name == fa.fx.cF() || name == fa.fx.cH()
            || name == fa.fx.ch() || name == fa.fx.cg())
            return FolderKind.Trash;
        if (name == fa.fx.cf() || name == fa.fx.cI() || name == fa.fx.ci())
            return FolderKind.Drafts;
        if (name == fa.fx.cB() || name == fa.fx.cb() || name == fa.fx.cG() || name == fa.fx.cJ())
            return FolderKind.Junk;
        return FolderKind.Normal;
    }

    /// <summary>
    /// Bring one server folder into its local folder: mirror read state, then fetch unseen UIDs.
    /// </summary>
    private async Task<int> SyncFolderAsync(Account account, IMailFolder folder, Folder local,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Read-only access means this method changes no flags on the server; write access is used
        // only when replaying pending ops.
        await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        // The value is 0 when the account has no sent folder; it is passed to ExistsMessageId for
        // the inbox duplicate check below.
        long sentId = _store.GetFolderByKind(account.Id, FolderKind.Sent)?.Id ?? 0;
        // Filing rules apply only to messages arriving in the inbox; other folders get an empty
        // rule list, so RouteIncoming is given no rules there.
        IReadOnlyList<Rule> rules = local.Kind == FolderKind.Inbox ? _store.GetRules(account.Id) : new List<Rule>();
        try
        {
            // A changed UIDVALIDITY means stored UIDs no longer identify the same mail.
            if (local.UidValidity != folder.UidValidity)
            {
                // A stored value of 0 means the folder was never synced, so the value is only
                // recorded. Example: stored 5 and server 7 means the sync state is reset, then 7
                // is stored.
                if (local.UidValidity != 0) _store.ResetFolderSyncState(local.Id);
                _store.SetUidValidity(local.Id, folder.UidValidity);
            }
            // An empty folder returns after its UIDVALIDITY is recorded; otherwise FetchAsync(0,
            // -1) covers every message index.
            if (folder.Count == 0) return 0;
            var summaries = await folder.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.UniqueId,
                ct).ConfigureAwait(false);
            // Seen keys hold UIDs as decimal strings; uidMap maps a server UID to a local message
            // id and its stored read state.
            var seenKeys = _store.GetSeenKeys(local.Id);
            var uidMap = _store.GetUidMap(local.Id);
            // UIDs with an op still queued for this folder are excluded from read mirroring, so a
            // local change that has not reached the server is not overwritten.
            var pendingUids = _store.GetPendingOps(account.Id).Where(op => op.ServerPath == folder.FullName)
                .Select(op => op.Uid).ToHashSet();
            // All read-state updates run in one transaction; for known UIDs the server's Seen flag
            // wins, and null flags count as unread.
            _store.InTransaction(() =>
            {
                foreach (var summary in summaries)
                {
                    if (!uidMap.TryGetValue(summary.UniqueId.Id, out var known)) continue;
                    if (pendingUids.Contains(summary.UniqueId.Id)) continue;
                    var read = summary.Flags?.HasFlag(MessageFlags.Seen) ?? false;
                    if (read != known.read) _store.SetRead(known.id, read);
                }
            });
            // Newest first, so the user sees fresh mail before the backlog.
            var fresh = summaries.Where(s => !seenKeys.Contains(s.UniqueId.Id.ToString()))
                .OrderByDescending(s => s.UniqueId.Id).ToList();
            // Each message gets its own transaction below, so a cancellation partway through keeps
            // every message stored before it.
            int added = 0;
            int count = 0;
            foreach (var summary in fresh)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"{account} の {local.DisplayName} を取り込み中 ({++count}/{fresh.Count})");
                MimeMessage message;
                // A message that vanished gets no seen key and is simply skipped.
                try { message = await folder.GetMessageAsync(summary.UniqueId, ct).ConfigureAwait(false); }
                catch (MessageNotFoundException) { continue; } // moved away mid-listing
                // The MimeMessage is disposed when this iteration ends, after it has been parsed.
                using var owned = message;
                var parsed = MessageParser.Parse(message);
                long uid = summary.UniqueId.Id;
                bool read = summary.Flags?.HasFlag(MessageFlags.Seen) ?? false;
                // If TryAdoptUid matches the Message-ID to a local copy, nothing is added.
                // Otherwise an inbox message whose Message-ID ExistsMessageId reports (with the
                // sent folder id) is skipped. Any other message is routed by the rules. Example: a
                // rule moves it to another folder, so it is stored with UID 0 because that UID
                // belongs to this server folder only.
                _store.InTransaction(() =>
                {
                    // A locally-made copy that was just uploaded only needs its UID adopted.
                    if (!_store.TryAdoptUid(local.Id, parsed.Header.MessageId, uid)
                        && (local.Kind != FolderKind.Inbox
                            || !_store.ExistsMessageId(account.Id, parsed.Header.MessageId, sentId)))
                    {
                        var target = _store.RouteIncoming(rules, parsed.Header, local);
                        _store.AddMessage(parsed, target, target.Id == local.Id ? uid : 0, read);
                        added++;
                    }
                    // The seen key is recorded whether the message was added, adopted or skipped,
                    // so it is never downloaded again.
                    _store.AddSeenKey(local.Id, uid.ToString());
                });
            }
            return added;
        }
        finally
        {
            // Closing with expunge false removes nothing; CancellationToken.None lets the close
            // run even after cancellation.
            if (folder.IsOpen) await folder.CloseAsync(false, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Replay read-state changes and trash moves made offline, grouped by server folder.
    /// </summary>
    private async Task PlayPendingOpsAsync(Account account, ImapClient client, CancellationToken ct)
    {
        // Ops are grouped by server path, so each folder is opened read-write once for all of its
        // ops.
        var ops = _store.GetPendingOps(account.Id);
        if (ops.Count == 0) return;
        // When the account has no trash folder this is null, and MoveToTrash ops are removed
        // without any server action.
        string? trashPath = _store.GetFolderByKind(account.Id, FolderKind.Trash)?.ServerPath;
        foreach (var group in ops.GroupBy(op => op.ServerPath))
        {
            IMailFolder folder;
            try
            {
                folder = await client.GetFolderAsync(group.Key, ct).ConfigureAwait(false);
                await folder.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FolderNotFoundException || ex is ImapCommandException)
            {
                // The folder is gone; its ops can never apply.
                foreach (var op in group) _store.RemovePendingOp(op.Id);
                // Ops for a folder that cannot be found or opened are deleted, so they are not
                // retried on every sync.
                continue;
            }
            try
            {
                foreach (var op in group)
                {
                    // The stored UID is cast to uint because IMAP UIDs are 32-bit unsigned values.
                    var uid = new UniqueId((uint)op.Uid);
                    try
                    {
                        switch (op.Kind)
                        {
                            case PendingOpKind.SetSeen:
                                // The silent flag tells MailKit not to ask the server to echo the
                                // updated flags.
                                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct).ConfigureAwait(false);
                                break;
                            case PendingOpKind.SetUnseen:
                                await folder.RemoveFlagsAsync(uid, MessageFlags.Seen, true, ct).ConfigureAwait(false);
                                break;
                            case PendingOpKind.MoveToTrash:
                                // A message whose folder is already the trash is not moved; the op
                                // is simply removed.
                                if (trashPath != null && trashPath != group.Key)
                                {
                                    var trash = await client.GetFolderAsync(trashPath, ct).ConfigureAwait(false);
                                    await folder.MoveToAsync(uid, trash, ct).ConfigureAwait(false);
                                }
                                break;
                        }
                    }
                    catch (ImapCommandException) { }
                    // The op is removed both after success and after a server rejection, which the
                    // empty catch absorbs; any other exception, such as a network failure or
                    // cancellation, leaves the op queued for the next sync.
                    _store.RemovePendingOp(op.Id);
                }
            }
            finally
            {
                if (folder.IsOpen) await folder.CloseAsync(false, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// POP3 sync: new messages by UIDL into the inbox, deleting from the server unless the
    /// account leaves a copy there, and expiring old copies after the keep days.
    /// </summary>
    private async Task<int> ReceivePop3Async(Account account, IProgress<string>? progress, CancellationToken ct)
    {
        // Both lookups rely on EnsureStandardFolders having run in ReceiveAsync.
        var inbox = _store.GetFolderByKind(account.Id, FolderKind.Inbox);
        long sentId = _store.GetFolderByKind(account.Id, FolderKind.Sent).Id;
        var client = new Pop3Client();
        client.Timeout = TimeoutMs;
        try
        {
            int added = 0;
            try
            {
                progress?.Report($"{account} に接続します");
                await client.ConnectAsync(account.InHost, account.InPort, ToSocketOptions(account.InSecurity), ct).ConfigureAwait(false);
                await AuthenticateAsync(client, account, account.InUser, account.InPassword, ct).ConfigureAwait(false);
                var rules = _store.GetRules(account.Id);
                // Only new mail: UIDs already downloaded are skipped.
                var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
                var seenKeys = _store.GetSeenKeys(inbox.Id);
                // fresh holds message indices in the server's current listing whose UIDL strings
                // are not yet seen keys; the same UIDL strings become the seen keys.
                var fresh = Enumerable.Range(0, uids.Count).Where(index => !seenKeys.Contains(uids[index])).ToList();
                foreach (int index in fresh)
                {
                    ct.ThrowIfCancellationRequested();
                    // fresh.IndexOf gives the message's 0-based position among the new ones, so +1
                    // makes the progress count 1-based.
                    progress?.Report($"{account} のメール {fresh.IndexOf(index) + 1}/{fresh.Count} 件目を受信中");
                    var message = await client.GetMessageAsync(index, ct).ConfigureAwait(false);
                    using var owned = message;
                    var parsed = MessageParser.Parse(message);
                    // Outgoing back from the server is POP3's only Sent signal.
                    bool exists = _store.ExistsMessageId(account.Id, parsed.Header.MessageId, sentId);
                    _store.InTransaction(() =>
                    {
                        if (!exists)
                            _store.AddMessage(parsed, _store.RouteIncoming(rules, parsed.Header, inbox), 0, false);
                        // Recorded either way, so a known message won't be fetched again.
                        _store.AddSeenKey(inbox.Id, uids[index]);
                    });
                    if (!exists) added++;
                    if (!account.LeaveOnServer)
                        await client.DeleteMessageAsync(index, ct).ConfigureAwait(false);
                }
                // Expiry runs only when copies are left on the server and the keep period is
                // positive. Example: ServerKeepDays 14 makes the cutoff the current time minus 14
                // days in Unix seconds; keys seen at or before it expire, a time of 0 never does,
                // and mail downloaded in this run is too new to qualify.
                if (account.LeaveOnServer && account.ServerKeepDays > 0)
                {
                    // POP3 has no arrival dates, so expiry goes by when each message was first
                    // downloaded here.
                    var seenTimes = _store.GetSeenTimes(inbox.Id);
                    long cutoff = DateTimeOffset.UtcNow.AddDays(-account.ServerKeepDays).ToUnixTimeSeconds();
                    var expired = Enumerable.Range(0, uids.Count)
                        .Where(index => seenTimes.TryGetValue(uids[index], out var seenAt) && seenAt > 0 && seenAt <= cutoff)
                        .ToList();
                    if (expired.Count > 0)
                    {
                        progress?.Report($"{account} の受信済みメールを削除中 ({account.ServerKeepDays} 日経過、{expired.Count} 件)");
                        foreach (int index in expired)
                        {
                            ct.ThrowIfCancellationRequested();
                            await client.DeleteMessageAsync(index, ct).ConfigureAwait(false);
                        }
                    }
                }
            }
            finally
            {
                if (client.IsConnected)
                {
                    // QUIT commits the marked deletions even when cancelled: each was marked only after
                    // its message was stored and its key recorded as seen.
                    try { await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception) { }
                }
            }
            // added counts only messages actually stored, not the ones skipped as duplicates.
            return added;
        }
        finally { client.Dispose(); }
    }

    /// <summary>Send via SMTP, then file the message in the local sent folder.</summary>
    public async Task SendAsync(Account account, MimeMessage message, CancellationToken ct = default)
    {
        // The check runs before any connection is opened.
        if (!account.CanSend)
            throw new InvalidOperationException($"{account} は送信に対応していません。");
        var smtp = new SmtpClient();
        smtp.Timeout = TimeoutMs;
        try
        {
            await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, ToSocketOptions(account.SmtpSecurity), ct).ConfigureAwait(false);
            // Authenticate only when the server offered AUTH, so a no-auth relay still works.
            if (!string.IsNullOrEmpty(account.EffectiveSmtpUser) && smtp.AuthenticationMechanisms.Count > 0)
                await AuthenticateAsync(smtp, account, account.EffectiveSmtpUser, account.EffectiveSmtpPassword, ct).ConfigureAwait(false);
            await smtp.SendAsync(message, ct).ConfigureAwait(false);
            // An explicit disconnect happens only after a successful send; on failure the finally
            // only disposes the client.
            await smtp.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        finally { smtp.Dispose(); }

        // Filing starts only after SMTP succeeded, so a failed send throws before anything is
        // stored locally.
        _store.EnsureStandardFolders(account.Id);
        var sent = _store.GetFolderByKind(account.Id, FolderKind.Sent);
        long uid = 0;
        // Upload a copy to the server's sent folder to learn its UID; Microsoft hosts are skipped.
        if (account.Protocol == IncomingProtocol.Imap && sent.ServerPath != null && !IsMicrosoftHost(account))
        {
            try
            {
                // The upload uses CancellationToken.None because the mail is already sent; any
                // failure is swallowed below and leaves uid at 0.
                var imap = await ConnectImapAsync(account, CancellationToken.None).ConfigureAwait(false);
                try
                {
                    var folder = await imap.GetFolderAsync(sent.ServerPath, CancellationToken.None).ConfigureAwait(false);
                    var appended = await folder.AppendAsync(message, MessageFlags.Seen, CancellationToken.None).ConfigureAwait(false);
                    // AppendAsync yields a UID only when the server reports one for the appended
                    // message; otherwise uid stays 0.
                    if (appended.HasValue) uid = appended.Value.Id;
                    await imap.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
                }
                finally { imap.Dispose(); }
            }
            catch (Exception) { }
        }
        var parsed = MessageParser.Parse(message);
        _store.InTransaction(() =>
        {
            // The copy is stored as read; a known UID also becomes a seen key, so the next sync of
            // the sent folder does not download it again.
            _store.AddMessage(parsed, sent, uid, true);
            if (uid != 0) _store.AddSeenKey(sent.Id, uid.ToString());
        });
    }

    /// <summary>
    /// The test looks at the SMTP host, not the incoming host, and matches the domain suffix
    /// without regard to case.
    /// </summary>
    private static bool IsMicrosoftHost(Account account) => account.SmtpHost.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase)
        || account.SmtpHost.EndsWith(".office365.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>Connection + auth test only.</summary>
    public static async Task TestAsync(Account account, CancellationToken ct = default)
    {
        // Incoming is tested first; if it fails, SMTP is not tried. A protocol other than IMAP or
        // POP3 skips the incoming test.
        try
        {
            if (account.Protocol == IncomingProtocol.Imap)
            {
                var imap = new ImapClient();
                imap.Timeout = 20000;
                try
                {
                    await imap.ConnectAsync(account.InHost, account.InPort, ToSocketOptions(account.InSecurity), ct).ConfigureAwait(false);
                    await AuthenticateAsync(imap, account, account.InUser, account.InPassword, ct).ConfigureAwait(false);
                    await imap.DisconnectAsync(true, ct).ConfigureAwait(false);
                }
                finally { imap.Dispose(); }
            }
            else if (account.Protocol == IncomingProtocol.Pop3)
            {
                var pop3 = new Pop3Client();
                pop3.Timeout = 20000;
                try
                {
                    await pop3.ConnectAsync(account.InHost, account.InPort, ToSocketOptions(account.InSecurity), ct).ConfigureAwait(false);
                    await AuthenticateAsync(pop3, account, account.InUser, account.InPassword, ct).ConfigureAwait(false);
                    await pop3.DisconnectAsync(true, ct).ConfigureAwait(false);
                }
                finally { pop3.Dispose(); }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unchanged; any other failure is wrapped with Explain's
            // text, and the original is kept as the inner exception.
            throw new InvalidOperationException("接続できませんでした: " + Explain(ex), ex);
        }
        // Accounts that cannot send stop after the incoming test.
        if (!account.CanSend) return;
        try
        {
            var smtp = new SmtpClient();
            smtp.Timeout = 20000;
            try
            {
                await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, ToSocketOptions(account.SmtpSecurity), ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(account.EffectiveSmtpUser) && smtp.AuthenticationMechanisms.Count > 0)
                    await AuthenticateAsync(smtp, account, account.EffectiveSmtpUser, account.EffectiveSmtpPassword, ct).ConfigureAwait(false);
                await smtp.DisconnectAsync(true, ct).ConfigureAwait(false);
            }
            finally { smtp.Dispose(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The SMTP test wraps its failures the same way, keeping the original exception as the
            // inner exception.
            throw new InvalidOperationException(fa.fx.eP() + Explain(ex), ex);
        }
    }

    /// <summary>
    /// A server's rejection in Japanese, instead of whatever English the exception carries.
    /// </summary>
    public static string Explain(Exception ex)
    {
        // The first matching arm wins, so the order of the arms matters; SMTP rejections include
        // the server's own message, and any unlisted exception falls back to its Message.
        return ex switch
        {
            AuthenticationException => "ログインに失敗しました。パスワードまたはアプリパスワードが"
                + "正しいか確認してください（Gmail・iCloud・Outlook.com は通常のパスワードでは"
                + "ログインできません）。",
            SslHandshakeException => "安全な接続（SSL/TLS）を確立できませんでした。サーバー名やポートが"
                + "正しいか確認してください。",
            SocketException or TimeoutException => "サーバーに接続できませんでした。サーバー名・ポートと"
                + "インターネット接続を確認してください。",
            IOException => "サーバーとの通信が途中で切れました。安全な接続（SSL/TLS）の設定とネットワークを"
                + "確認してください。",
            ServiceNotAuthenticatedException => "ログインが必要です。メールアドレスとパスワードを確認"
                + "してください。",
            SmtpCommandException s => "送信サーバーが拒否しました: " + s.Message,
            OperationCanceledException => "途中でキャンセルしました",
            _ => ex.Message,
        };
    }
}
