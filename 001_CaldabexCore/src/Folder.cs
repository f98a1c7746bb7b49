namespace Caldabex.Core;

/// <summary>A local mail folder of one account, optionally mirroring a server folder.</summary>
public sealed class Folder
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The server's full folder name; null for a folder that exists only locally.</summary>
    public string? ServerPath { get; set; }
    public FolderKind Kind { get; set; }
    public long UidValidity { get; set; }
    public string DisplayName => Name;
    public override string ToString() => DisplayName;
}
