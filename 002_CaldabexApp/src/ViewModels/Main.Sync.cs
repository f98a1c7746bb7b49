using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Caldabex.Core;
using Resources;

namespace Caldabex.App.ViewModels;

public sealed partial class MainViewModel
{
    public async Task ReceiveAsync(bool all, bool quiet = false)
    {
        if (IsBusy) return;

        // Mbox accounts have no server and are never fetched.
        List<Account> targets = (all ? Accounts.Where(_ => true) : Accounts.Where(a => a.Id == CurrentAccount?.Id))
                                .Where(a => a.Protocol != IncomingProtocol.None)
                                .ToList();

        if (targets.Count == 0)
        {
            // Quiet mode, used by the timer, skips the status message when there is nothing to
            // fetch.
            if (!quiet) Status = Accounts.Count == 0 ? StringTable.GetString729() : StringTable.GetString728();
            return;
        }

        IsBusy = true;
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        var progress = new Progress<string>(s => Status = s);

        int total = 0;
        var failures = new List<string>();

        // The clock tick shows new mail while a receive runs; ReloadMessages sees the header count
        // change.
        _refreshTimer.Start(); // refresh counts and the list while mail arrives

        try
        {
            foreach (var acct in targets)
            {
                try
                {
                    total += await Task.Run(() => Sync.ReceiveAsync(acct, progress, token), token);
                }
                catch (OperationCanceledException)
                {
                    failures.Add(StringTable.GetString730());
                    // A cancel stops the remaining accounts; any other failure is noted and the
                    // loop moves on to the next account.
                    break;
                }
                catch (Exception ex)
                {
                    failures.Add($"{acct}{StringTable.GetString720()}{MailSync.Explain(ex)}");
                }
            }
        }
        finally
        {
            _refreshTimer.Stop();
            _cancel.Dispose();
            _cancel = null;
            IsBusy = false;
        }

        // Rebuild the tree only when the set of folders changed.
        int folderCount = Accounts.Sum(a => Store.GetFolders(a.Id).Count(FolderInMailboxTree));
        if (folderCount != _folderById.Count) ReloadTree();
        else ReloadMessages();
        RefreshCounts();

        var stamp = DateTime.Now.ToString(StringTable.GetString100());
        Status = failures.Count switch
        {
            > 0              => stamp + StringTable.GetString104() + string.Join(StringTable.GetString733(), failures),
            _ when total <= 0 => stamp + StringTable.GetString731(),
            _                 => $"{stamp}{StringTable.GetString732()}{total}{StringTable.GetString705()}"
        };
    }

    public Task ReceiveAllAsync() => ReceiveAsync(true);

    public void CancelReceive() => _cancel?.Cancel();

    /// <summary>Imports one or more mbox files into the current account, into the current folder.</summary>
    public async Task ImportAsync(IReadOnlyList<string> paths)
    {
        var account = CurrentAccount;
        if (account is null || IsBusy) return;

        var target = CurrentFolder;
        // Imports go only into a local custom folder; otherwise the named import folder is created
        // or reused.
        if (target is null || target.ServerPath is not null || target.Kind != FolderKind.Normal)
            target = Store.EnsureFolder(account.Id, StringTable.GetString675(), null, FolderKind.Normal);

        IsBusy = true;
        var progress = new Progress<int>(n => Status = $"{StringTable.GetString721()}{n}{StringTable.GetString705()}");

        int imported = 0, dupes = 0, failed = 0;
        try
        {
            foreach (var path in paths)
            {
                var r = await Task.Run(() => Mbox.Import(Store, account, target, path, progress));
                imported += r.Imported;
                dupes += r.Duplicates;
                failed += r.Failed;
            }
            Status = string.Concat($"{StringTable.GetString724()}{imported}{StringTable.GetString705()}",
                dupes > 0 ? $"{StringTable.GetString725()}{dupes}{StringTable.GetString713()}" : StringTable.GetString24(),
                failed > 0 ? $"{StringTable.GetString714()}{failed}{StringTable.GetString713()}" : StringTable.GetString24());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = $"{StringTable.GetString726()}{imported}{StringTable.GetString727()}{ex.Message}";
        }
        finally { IsBusy = false; }

        // Forces the target folder to rebuild with the imported rows even if it was already
        // showing.
        _lastFolderId = 0;
        ReloadTree(target.Id);
    }

    /// <summary>Writes every message in a folder out as an mbox file.</summary>
    public async Task ExportFolderAsync(Folder folder, string path)
    {
        try
        {
            int n = await Task.Run(() => Mbox.ExportFolder(Store, folder.Id, path));
            Status = $"{n}{StringTable.GetString722()}{path}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = StringTable.GetString723() + ex.Message;
        }
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        RefreshCounts();
        ReloadMessages();
    }

    /// <summary>
    /// Async void because it is an event handler; ReceiveAsync returns at once if a receive is
    /// already running.
    /// </summary>
    private async void OnAutoReceiveTick(object? sender, EventArgs e)
    {
        await ReceiveAsync(true, true);
    }
}
