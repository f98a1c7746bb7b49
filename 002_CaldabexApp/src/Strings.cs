/*
 * Holds one fixed table of English window texts keyed by name. Tr returns the text for a key, or
 * the key itself when the table lacks it, and Lookup only forwards to Tr. The main window and the
 * dialogs therefore share entries and fall back the same way.
 */
using System.Collections.Generic;

namespace Caldabex.App;

/// <summary>The window texts looked up by key: <see cref="Tr"/> for the main window's status and
/// reader texts, <see cref="Lookup"/> for the dialogs' labels; both read the same table.</summary>
public static class Strings
{
    /// <summary>
    /// Keys are matched by exact, case-sensitive comparison. The Dom. keys include the trailing
    /// colon, so Dom.To: maps to To:, and the Dialog. keys are grouped by dialog.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        ["TrialExpiredTitle"] = "Trial expired",
        ["TrialExpiredBody"] = "The trial period has ended. Enter a licence key to keep using the program.",
        ["MailViewText"] = "Text view",
        ["MailViewRemote"] = "HTML view - remote content is blocked",
        ["MailViewView"] = "HTML view",
        ["MailViewHtml"] = "Show HTML",
        ["MailViewSource"] = "Show text",
        ["MailViewLoading"] = "Loading…",
        ["MailViewNewline"] = "\n",
        ["PrintOpened"] = "Opened in the browser for printing.",
        ["PrintOpenedRemote"] = "Opened in the browser for printing, with remote content.",
        ["PrintFailed"] = "Printing failed: ",
        ["OpenedUrl"] = "Opened ",
        ["LinkOpenFailed"] = "The link could not be opened: ",
        ["NoDraftSelected"] = "Select a draft to edit.",
        ["NoAccountConfigured"] = "No account can send mail yet. Add an account first.",
        ["NoMessageSelected"] = "No message is selected.",
        ["HeadersTitle"] = "Message headers",
        ["SourceTitle"] = "Message source",
        ["Dialog.Ok"] = "OK",
        ["Dialog.Cancel"] = "Cancel",
        ["Dialog.NoSubject"] = "(no subject)",
        ["Dialog.ConfirmSend.Title"] = "Send message",
        ["Dialog.ConfirmSend.Body"] = "Send this message?",
        ["Dialog.ConfirmSend.Notice"] = "Check the recipients: a sent message cannot be called back.",
        ["Dom.From:"] = "From:",
        ["Dom.Server:"] = "Server:",
        ["Dom.To:"] = "To:",
        ["Dom.Cc:"] = "Cc:",
        ["Dom.Bcc:"] = "Bcc:",
        ["Dom.Subject:"] = "Subject:",
        ["Mail.Attachments"] = "Attachments:",
        ["Compose.Send"] = "Send",
    };

    /// <summary>The text for <paramref name="key"/>; an unknown key gives the key itself.</summary>
    public static string Tr(string key) => Table.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// An unknown key such as Dialog.Missing comes back unchanged, so it shows as the key in the
    /// window instead of throwing.
    /// </summary>
    public static string Lookup(string key) => Tr(key);
}
