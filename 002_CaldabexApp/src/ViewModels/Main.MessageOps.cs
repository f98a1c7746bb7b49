using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using Caldabex.Core;
using Resources;

namespace Caldabex.App.ViewModels;

// Reading-pane loading, mark-read, deletion and moves for the mail view.
public sealed partial class MainViewModel
{
    /// <summary>Loads the full MIME for <paramref name="row"/> and marks it read.</summary>
    private void OpenSelected(MessageRow? row)
    {
        if (row is null)
        {
            _openedId = 0;
            CurrentMessage?.Dispose();
            CurrentMessage = null;
            ViewHeader = StringTable.GetString24();
            SetDocument(false, StringTable.GetString24());
            Attachments = Array.Empty<AttachmentItem>();
            return;
        }

        // Selecting the open message again does not parse it again or mark it read again.
        if (_openedId == row.Header.Id && CurrentMessage is not null)
            return;

        var raw = Store.GetRaw(row.Header.Id);
        MimeMessage? msg = null;
        try { if (raw is not null) msg = MessageParser.Load(raw); }
        catch (System.FormatException) { /* fall through to the empty state */ }

        CurrentMessage?.Dispose();
        CurrentMessage = msg;
        _openedId = row.Header.Id;

        if (msg is null)
        {
            ViewHeader = StringTable.GetString545() + row.Subject;
            SetDocument(false, StringTable.GetString546());
            Attachments = Array.Empty<AttachmentItem>();
            return;
        }

        var head = new StringBuilder();
        head.Append(StringTable.GetString545()).Append(row.Subject);
        head.Append(StringTable.GetString547()).Append(msg.From);
        head.Append(StringTable.GetString548()).Append(row.Header.Date.LocalDateTime.ToString(StringTable.GetString549()));
        head.Append(StringTable.GetString550()).Append(msg.To);
        if (msg.Cc.Count > 0) head.Append(StringTable.GetString551()).Append(msg.Cc);
        ViewHeader = head.ToString();

        // The HTML part is used only to set HasHtml; the body shown is plain text.
        SetDocument(MessageParser.GetHtml(msg).Trim().Length > 0, MessageParser.GetBodyText(msg));

        var list = new List<AttachmentItem>();
        list.AddRange(msg.Attachments.Select(a => new AttachmentItem(a)));
        Attachments = list.AsReadOnly();

        if (!row.IsRead)
            SetRead(new[] { row }, true);

        // Checked every time a message opens, so the notice appears again after the trial ends.
        if (License.IsTrialExpired(DateTimeOffset.Now))
            TrialExpiredNotice?.Invoke();
    }

    /// <summary>Full header block for the raw-headers dialog.</summary>
    public string CurrentFullHeaders()
        => CurrentMessage is null
            ? StringTable.GetString24()
            : string.Join(StringTable.GetString68(), CurrentMessage.Headers.Select(h => h.Field + StringTable.GetString720() + h.Value));

    /// <summary>The message source as it arrived, capped so a huge message can't hang the UI.</summary>
    public string CurrentSource()
    {
        var raw = SelectedMessage is null ? null : Store.GetRaw(SelectedMessage.Header.Id);
        if (raw is null) return StringTable.GetString24();

        // Latin1 maps each byte to one character, so any raw bytes decode; at most 2,000,000 bytes
        // are shown, with a marker when cut.
        const int cap = 2_000_000;
        int length = Math.Min(raw.Length, cap);
        return System.Text.Encoding.Latin1.GetString(raw, 0, length)
             + (length < raw.Length ? StringTable.GetString552() : StringTable.GetString24());
    }

    /// <summary>
    /// Marks rows read or unread and queues a server update for each one that
    /// has one. Skips rows already in the target state so re-selection doesn't
    /// build up duplicate queue entries.
    /// </summary>
    public void SetRead(IEnumerable<MessageRow> rows, bool isRead)
    {
        // One transaction instead of a commit per row.
        Store.InTransaction(() =>
        {
            foreach (var row in rows)
            {
                // Going through the view model keeps row.IsRead in step with the store.
                if (row.IsRead == isRead) continue;

                Store.SetRead(row.Header.Id, isRead);
                row.IsRead = isRead;

                // No UID means it came from a file import, not a server.
                if (row.Header.Uid > 0 && _folderById.TryGetValue(row.Header.FolderId, out var f) && f.ServerPath is not null)
                    Store.AddPendingOp(row.Header.AccountId, f.ServerPath, row.Header.Uid,
                        isRead ? PendingOpKind.SetSeen : PendingOpKind.SetUnseen);
            }
        });

        RefreshCounts();
    }

    public void MarkAllRead()
    {
        SetRead(Messages, true);
    }

    public bool IsInTrash(MessageRow row)
    {
        var f = Store.GetFolder(row.Header.FolderId);
        return f?.Kind == FolderKind.Trash;
    }

    /// <summary>
    /// Deletes — trashing first if this isn't the trash folder already, permanently
    /// from the trash folder itself.
    /// </summary>
    public void Delete(IReadOnlyList<MessageRow> rows, int thenOpen)
    {
        if (rows.Count == 0) return;

        // The landing row is searched for outward from the selected rows' outer edge and skips
        // anything in the set being deleted.
        var ids = rows.Select(r => r.Header.Id).ToHashSet();
        var idxs = rows.Select(IndexOf).Where(i => i >= 0).ToList();

        // Pick where the highlight moves to BEFORE anything is removed, or
        // "the row after" is lost.
        MessageRow? landing = null;
        if (idxs.Count > 0 && thenOpen != 0)
        {
            for (int i = thenOpen > 0 ? idxs.Max() + 1 : idxs.Min() - 1;
                 i >= 0 && i < Messages.Count;
                 i += thenOpen)
            {
                if (!ids.Contains(Messages[i].Header.Id)) { landing = Messages[i]; break; }
            }
        }

        Store.InTransaction(() =>
        {
            foreach (var h in rows.Select(r => r.Header))
            {
                var folder = Store.GetFolder(h.FolderId);
                if (folder is null) continue;

                if (folder.Kind == FolderKind.Trash)
                {
                    // Already in the trash: this one is permanent.
                    Store.DeleteMessage(h.Id);
                    continue;
                }

                // Make sure there *is* a trash folder to move into.
                Store.EnsureStandardFolders(h.AccountId);
                var trash = Store.GetFolderByKind(h.AccountId, FolderKind.Trash);

                // The server move into trash is queued here; the local move follows it.
                if (h.Uid > 0 && folder.ServerPath is not null)
                    Store.AddPendingOp(h.AccountId, folder.ServerPath, h.Uid, PendingOpKind.MoveToTrash);

                Store.MoveMessage(h.Id, trash);
            }
        });

        SelectedMessage = null;
        ForceReload(selectId: landing?.Header.Id);
    }

    public void MoveTo(IReadOnlyList<MessageRow> rows, Folder target)
    {
        Store.InTransaction(() =>
        {
            // Rows already in the target folder are skipped.
            foreach (var r in rows.Where(r => r.Header.FolderId != target.Id))
                Store.MoveMessage(r.Header.Id, target);
        });

        SelectedMessage = null;
        ForceReload();
    }

    /// <summary>Deletes the selected message, as <see cref="Delete"/> does, and opens the next one.</summary>
    public Task DeleteMessageAsync()
    {
        if (SelectedMessage is { } row) Delete(new[] { row }, 1);
        return Task.CompletedTask;
    }

    public Task ToggleFlagAsync()
    {
        if (SelectedMessage is { } row)
        {
            row.Header.IsFlagged = !row.Header.IsFlagged;
            Store.SetFlagged(row.Header.Id, row.Header.IsFlagged);
        }
        return Task.CompletedTask;
    }

    public Task MarkJunkAsync() => MoveSelectionAsync(FolderKind.Junk);

    public Task MarkNotJunkAsync() => MoveSelectionAsync(FolderKind.Inbox);

    /// <summary>Moves the selected message to its account's folder of that kind, if it has one.</summary>
    public Task MoveSelectionAsync(FolderKind kind)
    {
        if (SelectedMessage is { } row && Store.GetFolderByKind(row.Header.AccountId, kind) is { } target)
            MoveTo(new[] { row }, target);
        return Task.CompletedTask;
    }

    public Task MoveSelectionAsync(long folderId)
    {
        if (SelectedMessage is { } row && _folderById.TryGetValue(folderId, out var target))
            MoveTo(new[] { row }, target);
        return Task.CompletedTask;
    }

    public IEnumerable<Folder> FoldersOf(long accountId)
        => _folderById.Values.Where(f => f.AccountId == accountId);

    public void EmptyFolder(Folder folder)
    {
        if (folder.Kind == FolderKind.Trash)
        {
            // Trash is cleared with one bulk delete; any other folder goes through Delete, which
            // moves its messages to trash.
            Store.DeleteAllInFolder(folder.Id);
        }
        else
        {
            var list = new List<MessageRow>();
            list.AddRange(Store.GetHeaders(folder.Id).Select(h => new MessageRow(h, 0, false)));
            Delete(list.AsReadOnly(), 0);
        }

        SelectedMessage = null;
        ForceReload();
    }
}
