/*
 * Folder categories; Normal, being zero, is the default value.
 */
namespace Caldabex.Core;

public enum FolderKind { Normal, Inbox, Sent, Drafts, Trash, Junk, Archive, Virtual }
