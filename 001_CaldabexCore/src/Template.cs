namespace Caldabex.Core;

/// <summary>A reusable message text with its subject.</summary>
public sealed class Template
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public override string ToString() => Name;
}
