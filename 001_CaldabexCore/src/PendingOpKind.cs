/*
 * Explicit values start at 1, so a default zero matches no kind.
 */
namespace Caldabex.Core;

public enum PendingOpKind { SetSeen = 1, SetUnseen = 2, MoveToTrash = 3 }
