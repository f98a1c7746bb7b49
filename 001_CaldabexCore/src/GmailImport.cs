/*
 * Copies mail from a Google IMAP mailbox into one account. It connects and authenticates through
 * MailSync, opens each selectable folder read-only and lists its UIDs and flags, then downloads
 * each message, parses it and hands it to MailStore. A Message-Id the account already holds counts
 * as a duplicate and a FormatException counts as failed. Any other error or a cancellation ends
 * the run.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Caldabex.Core;

/// <summary>
/// Copies a Google mailbox into an account over IMAP: every selectable folder's mail, either kept
/// in folders of the same names or gathered into the inbox. A message whose Message-Id the account
/// already holds is counted as a duplicate and not stored again.
/// </summary>
public static class GmailImport
{
    /// <summary>The IMAP server to import from (overridable in tests).</summary>
    public static string Host { get; set; } = "imap.gmail.com";
    public static int Port { get; set; } = 993;
    public static SecureSocketOptions Security { get; set; } = SecureSocketOptions.SslOnConnect;

    public static async Task<ImportResult> RunAsync(MailStore store, Account account, string? user, string? secret,
        bool keepFolders, IProgress<string>? progress, CancellationToken ct, bool useOAuth)
    {
        // The standard folders must exist before the inbox lookup below, whose result is used
        // without a null check.
        store.EnsureStandardFolders(account.Id);
        Folder inbox = store.GetFolderByKind(account.Id, FolderKind.Inbox)!;
        int imported = 0, duplicates = 0, failed = 0;
        using ImapClient client = new();
        await client.ConnectAsync(Host, Port, Security, ct).ConfigureAwait(false);
        await MailSync.AuthenticateAsync(client, useOAuth, user ?? "", secret ?? "", ct).ConfigureAwait(false);
        // Only the first personal namespace is listed, and false asks for all folders rather than
        // only subscribed ones; the inbox goes in front when the listing leaves it out.
        IList<IMailFolder> folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], false, ct).ConfigureAwait(false);
        if (!folders.Contains(client.Inbox)) { folders.Insert(0, client.Inbox); }
        foreach (IMailFolder folder in folders)
        {
            if (folder.Attributes.HasFlag(FolderAttributes.NoSelect) || folder.Attributes.HasFlag(FolderAttributes.NonExistent)) { continue; }
            // Without keepFolders, and always for the server inbox, mail goes to the local inbox.
            // Otherwise a local folder named by the server's full path is found or made.
            Folder target = !keepFolders || folder == client.Inbox
                ? inbox
                : store.EnsureFolder(account.Id, folder.FullName, null, FolderKind.Normal);
            await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            // The range 0 to -1 asks for every message but only its UID and flags; the bodies are
            // fetched one at a time below.
            IList<IMessageSummary> items = await folder.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, ct).ConfigureAwait(false);
            int count = 0;
            foreach (IMessageSummary item in items)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"{folder.FullName} {++count}/{items.Count}");
                try
                {
                    using MimeMessage message = await folder.GetMessageAsync(item.UniqueId, ct).ConfigureAwait(false);
                    ParsedMessage parsed = MessageParser.Parse(message);
                    if (store.ExistsMessageId(account.Id, parsed.Header.MessageId)) { duplicates++; continue; }
                    // The server's Seen flag sets the read state; a summary with no flags is
                    // stored as unread.
                    store.AddMessage(parsed, target, 0, item.Flags?.HasFlag(MessageFlags.Seen) ?? false);
                    imported++;
                }
                catch (FormatException) { failed++; }
            }
            await folder.CloseAsync(false, ct).ConfigureAwait(false);
        }
        await client.DisconnectAsync(true, ct).ConfigureAwait(false);
        return new ImportResult(imported, duplicates, failed);
    }
}
