namespace Caldabex.Core;

/// <summary>An address book entry: someone written to or heard from, or saved by hand.</summary>
public sealed class Contact
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public int SentCount { get; set; }
    public int RecvCount { get; set; }
    /// <summary>Unix seconds of the last message to or from this address.</summary>
    public long LastUsed { get; set; }
    /// <summary>True for an entry typed by hand.</summary>
    public bool Saved { get; set; }
    /// <summary>"Name &lt;email&gt;", or the bare address when there is no name.</summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
    public override string ToString() => Label;
}
