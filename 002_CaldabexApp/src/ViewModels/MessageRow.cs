using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Caldabex.Core;

namespace Caldabex.App.ViewModels;

/// <summary>One row of the message list. Wraps a MessageHeader.</summary>
public sealed class MessageRow : ObservableObject
{
    public MessageRow(MessageHeader header, int depth, bool showRecipient)
    {
        Header = header;
        Depth = depth;
        // Picked once at construction; switching folders needs new rows.
        Who = showRecipient ? header.To : header.FromName;
    }

    public MessageHeader Header { get; }

    /// <summary>The row's account and folder as "accountId/folderId"; see Account.Matches.</summary>
    public string FolderPath => $"{Header.AccountId}/{Header.FolderId}";

    public int Depth { get; }                  // thread depth, for the indent
    /// <summary>
    /// Depth is capped at 20, so the indent never exceeds 240 pixels; depth 3 gives a 36-pixel left
    /// margin.
    /// </summary>
    public Thickness Indent => new(Math.Min(Depth, 20) * 12, 0, 0, 0);

    /// <summary>Display name of the sender (or recipient, for sent folders).</summary>
    public string Who { get; }

    public string Subject => Header.Subject.Length == 0 ? "(no subject)" : Header.Subject;
    public string Attach => Header.HasAttachments ? "A" : "";
    public string DateText => Header.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    public string Bytes => Header.Size.ToString("N0");

    public bool IsRead
    {
        get => Header.IsRead;
        // Writes through to the shared header and raises UnreadMark too, since that is derived
        // from the same flag.
        set { if (Header.IsRead != value) { Header.IsRead = value; OnPropertyChanged(); OnPropertyChanged(nameof(UnreadMark)); } }
    }

    public string UnreadMark => Header.IsRead ? "" : "●";
}
