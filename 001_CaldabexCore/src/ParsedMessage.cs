namespace Caldabex.Core;

/// <summary>A parsed message: its header for the store, its plain body text and its raw source.</summary>
public sealed class ParsedMessage
{
    public MessageHeader Header { get; set; } = new();
    public string BodyText { get; set; } = "";
    public byte[] Raw { get; set; } = [];
}
