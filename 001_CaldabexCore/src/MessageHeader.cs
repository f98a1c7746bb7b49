namespace Caldabex.Core;

/// <summary>The stored header of one message, as the list and the threader show it.</summary>
public sealed class MessageHeader
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public long FolderId { get; set; }
    public long Uid { get; set; }
    public string MessageId { get; set; } = "";
    public string InReplyTo { get; set; } = "";
    /// <summary>Space-separated Message-Ids of the References header.</summary>
    public string References { get; set; } = "";
    public string Subject { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    public long Size { get; set; }
    public bool IsRead { get; set; }
    public bool IsFlagged { get; set; }
    public bool HasAttachments { get; set; }
    public string Preview { get; set; } = "";
}
