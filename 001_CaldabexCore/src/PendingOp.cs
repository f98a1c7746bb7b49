namespace Caldabex.Core;

/// <summary>A change made offline, replayed on the server at the next receive.</summary>
public sealed record PendingOp(long Id, long AccountId, string ServerPath, long Uid, PendingOpKind Kind);
