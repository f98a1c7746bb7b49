using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Caldabex.Core;

namespace Caldabex.App.ViewModels;

/// <summary>A node in the big tree: an account (Folder is null) or one of its folders.</summary>
public sealed class FolderNode : ObservableObject
{
    public required Account Account { get; init; }

    /// <summary>null for an account row.</summary>
    public Folder? Folder { get; init; }

    public ObservableCollection<FolderNode> Children { get; } = new();        // direct children

    public bool IsAccount => Folder is null;

    public string Title => Folder?.DisplayName ?? Account.ToString();

    private int unread;
    public int Unread
    {
        get => unread;
        // Label and Weight are computed from Unread, so they are raised only when the count really
        // changes; binding to them would otherwise go stale.
        set { if (SetProperty(ref unread, value)) { OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(Weight)); } }
    }

    /// <summary>
    /// Example: Title "Inbox" with 3 unread gives "Inbox (3)"; zero shows the bare title.
    /// </summary>
    public string Label => Unread > 0 ? $"{Title} ({Unread})" : Title;

    public FontWeight Weight => Unread > 0 ? FontWeight.Bold : FontWeight.Normal;

    public IImage? Icon => Folder is null ? FolderIcons.Account : FolderIcons.For(Folder.Kind);

    /// <summary>
    /// Starts true, so every account and folder shows its children until collapsed.
    /// </summary>
    private bool isExpanded = true;
    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }
}
