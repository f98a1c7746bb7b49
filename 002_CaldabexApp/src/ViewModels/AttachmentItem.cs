using MimeKit;

namespace Caldabex.App.ViewModels;

/// <summary>One attachment of a message, shown by its name.</summary>
public sealed class AttachmentItem
{
    public AttachmentItem(MimeEntity entity)
    {
        Entity = entity;
        // A MimePart with no file name and any other entity type fall back to "attachment"; an
        // embedded message shows "message".
        Name = entity is MimePart part ? part.FileName ?? "attachment" : entity is MessagePart ? "message" : "attachment";
    }

    public MimeEntity Entity { get; }
    public string Name { get; }
    public override string ToString() => Name;
}
