using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;
using MimeKit.Cryptography;
using Caldabex.Core;
using Resources;

namespace Caldabex.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Virtual folders (aggregate views) are left out of the tree, and folder-count checks elsewhere use the
    /// same filter.
    /// </summary>
    private static bool FolderInMailboxTree(Folder f)
        => f.Kind is not FolderKind.Virtual;

    /// <summary>Rebuilds the folder tree from the store, keeping account nodes expanded/collapsed.</summary>
    public void ReloadTree(long? selectFolderId = null)
    {
        // Keeps the current folder selected across the rebuild unless the caller asks for another
        // one.
        selectFolderId ??= SelectedNode?.Folder?.Id;
        long? selectedAccount = SelectedNode?.Account.Id;

        // Remember collapse state, then rebuild from scratch.
        var collapsed = Tree.Where(t => !t.IsExpanded).Select(t => t.Account.Id).ToHashSet();

        Accounts = Store.GetAccounts();
        _folderById.Clear();
        Tree.Clear();

        FolderNode? pick = null;
        foreach (var acct in Accounts)
        {
            var accNode = new FolderNode { Account = acct, IsExpanded = !collapsed.Contains(acct.Id) };
            // Makes sure standard folders exist before listing, so every account has an Inbox to
            // fall back on.
            Store.EnsureStandardFolders(acct.Id);

            foreach (var f in Store.GetFolders(acct.Id).Where(FolderInMailboxTree))
            {
                _folderById[f.Id] = f;
                var node = new FolderNode { Account = acct, Folder = f };
                accNode.Children.Add(node);
                if (f.Id == selectFolderId) pick = node;
            }
            Tree.Add(accNode);
        }

        // Fallback order: the requested folder, then the Inbox of the account that was selected,
        // then the first account's Inbox.
        pick ??= Tree.FirstOrDefault(t => t.Account.Id == selectedAccount)?.Children.FirstOrDefault(c => c.Folder?.Kind == FolderKind.Inbox);
        pick ??= Tree.FirstOrDefault()?.Children.FirstOrDefault(c => c.Folder?.Kind == FolderKind.Inbox);

        // When there's nothing to select, we still have to deselect *whatever was
        // selected before*.
        _selectedNode = null;
        SelectedNode = pick;
        if (pick is null)
        {
            Messages = Array.Empty<MessageRow>();
            SelectedMessage = null;
            // SelectedNode's setter returns early on null, so clearing the list and notifying have
            // to be done here.
            OnPropertyChanged(StringTable.GetString531());
        }
        RefreshCounts();
    }

    /// <summary>Updates the per-folder Total/Unread counts in the tree without flashing the selection.</summary>
    public void RefreshCounts()
    {
        var counts = Store.GetFolderCounts();
        foreach (var acct in Tree)
        {
            int accTotal = 0;
            foreach (var node in acct.Children)
            {
                // Sent and Trash never show an unread badge, and the account total leaves them out
                // as well.
                node.Unread = node.Folder is not null && counts.TryGetValue(node.Folder.Id, out var c)
                    && node.Folder.Kind is not (FolderKind.Sent or FolderKind.Trash)
                        ? c.Unread : 0;
                accTotal += node.Unread;
            }
            acct.Unread = accTotal;
        }

        if (IsSearching)
        {
            WindowTitle = StringTable.GetString537() + _searchQuery + StringTable.GetString64();
            TotalText = $"{StringTable.GetString538()}{Messages.Count}";
            UnreadText = $"{StringTable.GetString539()}{Messages.Count(r => !r.IsRead)}";
        }
        else if (SelectedNode is { } node)
        {
            WindowTitle = node.Folder is null
                ? $"{node.Account}{StringTable.GetString64()}"
                : $"{node.Account}{StringTable.GetString540()}{node.Folder.DisplayName}{StringTable.GetString64()}";
            // Folders with no messages are missing from the counts, so they show 0/0.
            var c = node.Folder is not null && counts.TryGetValue(node.Folder.Id, out var v) ? v : new FolderCount(0, 0);
            TotalText = $"{StringTable.GetString538()}{c.Total}";
            UnreadText = $"{StringTable.GetString539()}{c.Unread}";
        }
        else
        {
            WindowTitle = StringTable.GetString56();
            TotalText = StringTable.GetString488();
            UnreadText = StringTable.GetString489();
        }
    }

    /// <summary>Reloads the message list for the current folder or search.</summary>
    public void ReloadMessages(long? selectId = null, bool force = false)
    {
        // Keeps the selected message across the reload when it is still in the list.
        selectId ??= SelectedMessage?.Header.Id;
        bool switchedFolder = false;
        List<MessageRow> rows;

        if (IsSearching)
        {
            // Search results are built only on a forced reload; timer ticks leave them as they
            // are.
            if (!force) return;
            rows = Store.Search(_searchQuery!, null, 3000).Select(h => new MessageRow(h, 0, false)).ToList();
            // Resets the folder cache so the next folder view rebuilds instead of matching an old
            // count.
            _lastFolderId = 0; // folder cache is stale now
        }
        else if (SelectedNode?.Folder is { } folder)
        {
            var headers = Store.GetHeaders(folder.Id);

            // Many events can land in one sync tick; only rebuild when the contents
            // actually changed, which the count alone misses when one message goes and another comes.
            int contents = headers.Aggregate(headers.Count, (key, h) => HashCode.Combine(key, h.Id));
            if (!force && _lastFolderId == folder.Id && _lastContentsKey == contents) return;

            switchedFolder = _lastFolderId != folder.Id;
            // Sent and Drafts show the recipient instead of the sender.
            bool sentView = folder.Kind is FolderKind.Sent or FolderKind.Drafts;
            rows = BuildRows(headers, sentView);
            _lastFolderId = folder.Id;
            _lastContentsKey = contents;
        }
        else
        {
            rows = new();
            _lastFolderId = 0;
        }

        Messages = rows;

        MessageRow? pick = selectId is null ? null : rows.FirstOrDefault(r => r.Header.Id == selectId);
        // Clears the field and notifies so the view drops its stale selection before the new one
        // is set, even when it is the same row.
        _selectedMessage = null;
        OnPropertyChanged(StringTable.GetString533());
        SelectedMessage = pick;
        RefreshCounts();
        // Scrolls only when entering a folder with no row kept selected; a refresh in place does
        // not jump.
        if (pick is null && switchedFolder && rows.Count > 0)
        {
            // Scroll to the first unread message, or else to the newest one.
            var first = rows.FirstOrDefault(r => !r.IsRead)
                ?? (Ascending ? rows[^1] : rows[0]);
            ScrollRequested?.Invoke(first);
        }
    }

    /// <summary>Orders the raw headers according to the current sort mode and builds rows.</summary>
    private List<MessageRow> BuildRows(List<MessageHeader> headers, bool sentView)
    {
        string theirName(MessageHeader h) => sentView ? h.To : h.FromName;

        IEnumerable<MessageHeader> ordered;
        switch (SortMode)
        {
            case SortMode.Thread:
                {
                    // The threader does its own ordering, so the reverse below is skipped in this
                    // mode.
                    var threads = Threader.Build(headers, !Ascending);
                    return threads.Select(t => new MessageRow(t.Header, t.Depth, sentView)).ToList();
                }

            case SortMode.Subject:
            {
                // Subjects with reply or forward prefixes removed sort next to the original, with
                // older messages first inside each group.
                ordered = headers.OrderBy(h => Normalise(h.Subject), StringComparer.CurrentCultureIgnoreCase).ThenBy(h => h.Date);
                break;
            }

            case SortMode.From:
            {
                ordered = headers.OrderBy(theirName, StringComparer.CurrentCultureIgnoreCase).ThenBy(h => h.Date);
                break;
            }

            default: // Date; the store lists newest first
            {
                ordered = headers.OrderBy(h => h.Date);
                break;
            }
        }

        var rows = ordered.Select(h => new MessageRow(h, 0, sentView)).ToList();
        // Every sort above builds ascending order; descending is the same list reversed.
        if (!Ascending) rows.Reverse();
        return rows;
    }

    /// <summary>
    /// Removes leading prefixes up to the first colon again and again, so a repeated "re: re: "
    /// still sorts under the bare subject.
    /// </summary>
    private static string Normalise(string s)
    {
        s = s.TrimStart();
        while (s.StartsWith(StringTable.GetString541(), StringComparison.OrdinalIgnoreCase)
            || s.StartsWith(StringTable.GetString542(), StringComparison.OrdinalIgnoreCase)
            || s.StartsWith(StringTable.GetString543(), StringComparison.OrdinalIgnoreCase))
        {
            s = s[(s.IndexOf(':') + 1)..].TrimStart();
        }
        return s;
    }

    /// <summary>Reloads even when nothing in the store changed — sorting, grouping,
    /// reading state and marks don't show up as added or removed messages.</summary>
    public void ForceReload(long? selectId = null)
    {
        ReloadMessages(selectId, force: true);
    }

    public void RunSearch()
    {
        string query = SearchText.Trim();
        if (query.Length == 0)
        {
            ClearSearch();
            return;
        }

        _searchQuery = query;
        SelectedMessage = null;
        ForceReload();
        Status = Messages.Count != 0
            ? $"{StringTable.GetString553()}{Messages.Count}{StringTable.GetString554()}"
            : StringTable.GetString555();
    }

    public void ClearSearch()
    {
        if (_searchQuery is null) return;

        _searchQuery = null;
        SearchText = StringTable.GetString24();
        SelectedMessage = null;
        _lastFolderId = 0;
        ForceReload();
        Status = StringTable.GetString24();
    }

    // ------------------------------------------------------------ navigation

    private int IndexOf(MessageRow? row)
    {
        if (row is null) return -1;
        for (int i = 0; i < Messages.Count; i++)
        {
            if (ReferenceEquals(Messages[i], row)) return i;
        }
        return -1;
    }

    public void MoveSelection(int delta)
    {
        if (Messages.Count == 0) return;

        // With nothing selected, moving down starts at the top and moving up starts at the bottom.
        int from = IndexOf(SelectedMessage);
        int to = from < 0
            ? (delta > 0 ? 0 : Messages.Count - 1)
            : Math.Clamp(from + delta, 0, Messages.Count - 1);
        SelectedMessage = Messages[to];
    }

    public bool OpenNextUnread(int direction = 1)
    {
        int from = IndexOf(SelectedMessage);
        // Searching backwards with nothing selected starts at the last row.
        if (from < 0 && direction < 0) from = Messages.Count;

        // Wraps past the end and stops after one full lap; from -1 the search starts at row 0.
        for (int step = 1; step <= Messages.Count; step++)
        {
            var row = Messages[((from + direction * step) % Messages.Count + Messages.Count) % Messages.Count];
            if (!row.IsRead) { SelectedMessage = row; return true; }
        }
        Status = StringTable.GetString544();
        return false;
    }

    /// <summary>Opens the next (1) or previous (-1) unread message.</summary>
    public Task JumpUnreadAsync(int direction)
    {
        OpenNextUnread(direction);
        return Task.CompletedTask;
    }

    /// <summary>Every message in the same thread as <paramref name="row"/>, for "mark thread".</summary>
    public List<MessageRow> ThreadOf(MessageRow row)
    {
        // Threads are found only in thread view outside a search; otherwise the row counts as its
        // own thread.
        int i = IndexOf(row);
        if (i < 0 || SortMode != SortMode.Thread || IsSearching)
            return new List<MessageRow> { row };

        int start = i;
        while (start > 0 && Messages[start].Depth > 0) start--;
        int end = start + 1;
        while (end < Messages.Count && Messages[end].Depth > 0) end++;
        return Messages.Skip(start).Take(end - start).ToList();
    }

    public void OpenThreadLeader(int direction)
    {
        // Moves in the given direction until it reaches a row at depth 0, stopping at either end
        // of the list.
        for (int i = IndexOf(SelectedMessage) + direction; i >= 0 && i < Messages.Count; i += direction)
        {
            if (Messages[i].Depth == 0)
            {
                SelectedMessage = Messages[i];
                return;
            }
        }
    }
}
