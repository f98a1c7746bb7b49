namespace Caldabex.Core;

/// <summary>How many messages a folder holds, and how many of them are unread.</summary>
public sealed record FolderCount(int Total, int Unread);
