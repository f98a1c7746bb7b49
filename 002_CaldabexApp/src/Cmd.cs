/*
 * Gives C# names to the action strings that the keyboard map and the main window's shortcut
 * handler share. Names and values differ: Receive is the string refresh, Draft is edit and Flag is
 * toggleStar.
 */
namespace Caldabex.App;

/// <summary>The <see cref="KeyMap"/> action names that <c>MainWindow.RunShortcutAsync</c> runs.</summary>
public static class Cmd
{
    /// <summary>
    /// A key binding must spell the value, not the constant's name.
    /// </summary>
    public const string Receive = "refresh";
    public const string Cancel = "cancel";
    public const string Junk = "junk";
    public const string NotJunk = "notJunk";
    public const string Compose = "compose";
    public const string Draft = "edit";
    public const string Reply = "reply";
    public const string Forward = "forward";
    public const string Unread = "markUnread";
    public const string Read = "markRead";
    public const string PrevUnread = "prevUnread";
    public const string NextUnread = "nextUnread";
    public const string Delete = "delete";
    public const string Flag = "toggleStar";
    public const string Trash = "trash";
    public const string Archive = "archive";
    public const string Print = "print";
    public const string SelectThread = "selectThread";
    public const string ThreadRead = "markThreadRead";
    public const string MoveMenu = "moveMenu";
    public const string Headers = "headers";
    public const string Source = "source";
    public const string FocusMode = "focusMode";
}
