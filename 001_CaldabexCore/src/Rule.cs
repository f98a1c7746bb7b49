namespace Caldabex.Core;

/// <summary>A filter: incoming mail whose field contains the pattern goes to the folder.</summary>
public sealed class Rule
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public RuleField Field { get; set; }
    public string Pattern { get; set; } = "";
    public long FolderId { get; set; }
    public int Sort { get; set; }
}
