/*
 * Loads a keyboard shortcut table and matches Avalonia key events against it. Load starts from the
 * built-in defaults, overlays any keys listed in keymap.json in the data directory, and writes the
 * defaults out when that file is missing. The constructor then parses every key string once into a
 * gesture index, which Find scans on each keystroke. Describe renders one help line per default
 * action, showing its current keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Avalonia.Input;

namespace Caldabex.App;

/// <summary>
/// An editable keyboard-shortcut table, persisted as <c>keymap.json</c> beside the other config.
/// It stores action name -> key gestures (several keys per action are common, e.g. <c>n</c>, <c>Down</c>
/// and <c>j</c> all moving the selection). Edit the file and restart to rebind.
/// </summary>
public sealed class KeyMap
{
    /// <summary>
    /// The order here sets the row order of Describe. An empty key array leaves the action unbound.
    /// Some keys are shared, such as Down for nextMessage and down, and Find then returns whichever
    /// entry it reaches first in the index.
    /// </summary>
    public static readonly (string Action, string Desc, string[] Keys)[] Defaults =
    [
        ("compose", "New message", ["c"]),
        ("quickOpen", "Quick open", ["ctrl+k", "ctrl+p"]),
        ("commands", "Command palette", ["ctrl+shift+P"]),
        ("nextMessage", "Next message", ["n", "Down", "j"]),
        ("prevMessage", "Previous message", ["p", "Up", "k"]),
        ("down", "Move down", ["Down"]),
        ("up", "Move up", ["Up"]),
        ("side", "Focus / other pane", ["Tab"]),
        ("open", "Open / drill in", ["Enter"]),
        ("back", "Back", ["Back"]),
        ("reply", "Reply", ["r"]),
        ("replyAll", "Reply all", ["a"]),
        ("forward", "Forward", ["f"]),
        ("edit", "Edit draft / search", ["e"]),
        ("archive", "Archive", ["Delete"]),
        ("toggleStar", "Star / unstar", ["s"]),
        ("rename", "Rename", ["F2"]),
        ("linkPick", "Open a link", ["o"]),
        ("fetchImages", "Load remote images", ["i"]),
        ("cycleSort", "Cycle sort", ["`"]),
        ("sortPicker", "Pick sort", ["shift+`"]),
        ("stopDraft", "Stop preparing draft", ["Escape"]),
        ("whyButton", "Identity: why button", []),
        ("whyButtonApply", "Identity: why button (apply)", []),
        ("whyButtonCompact", "Identity: why button (tight)", []),
        ("refresh", "Refresh", ["F5"]),
        ("grantJmapToken", "Grant JMAP bearer token", []),
        ("help", "Keys / about", ["F1", "?"]),
        ("multiSelect", "Toggle multi-select", ["Insert"]),
        ("extendMultiSelect", "Extend multi-select range", ["shift+Up", "shift+Down"]),
        ("quit", "Quit", ["ctrl+Q", "ctrl+W", "F10"]),
        ("cancel", "Cancel receiving", []),
        ("junk", "Mark as junk", []),
        ("notJunk", "Mark as not junk", []),
        ("markUnread", "Mark unread", []),
        ("markRead", "Mark read", []),
        ("nextUnread", "Next unread message", []),
        ("prevUnread", "Previous unread message", []),
        ("delete", "Delete", []),
        ("trash", "Move to trash", []),
        ("print", "Print", []),
        ("selectThread", "Select thread", []),
        ("markThreadRead", "Mark thread read", []),
        ("moveMenu", "Move to folder", []),
        ("headers", "Show headers", []),
        ("source", "Show source", []),
        ("focusMode", "Focus mode", []),
    ];

    /// <summary>
    /// Output is indented for hand editing. Allowing all Unicode ranges lets characters outside
    /// ASCII be written as they are.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    readonly Dictionary<string, string[]> _bindings;
    /// <summary>
    /// Holds one entry per parsed key string, so an action with three keys has three entries.
    /// </summary>
    readonly List<(KeyGesture Gesture, string Action)> _index = [];   // precompiled for lookup
    public string FilePath { get; }

    KeyMap(string path, Dictionary<string, string[]> bindings)
    {
        FilePath = path;
        _bindings = bindings;
        // Precompile every gesture: an unparseable gesture is skipped here once rather than on every keystroke.
        foreach (var (action, keys) in bindings)
        foreach (var key in keys)
        {
            // A key string that fails to parse is dropped from the index only. It stays in
            // _bindings, so Describe still shows it, but it never matches a keystroke.
            try { _index.Add((KeyGesture.Parse(key), action)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { }
        }
    }

    public static KeyMap Load(string dataDir)
    {
        var path = Path.Combine(dataDir, "keymap.json");
        // Starting from the defaults means any action the file omits keeps its built-in keys. For
        // example, a file containing only {"reply":["R"]} changes reply alone.
        var bindings = Defaults.ToDictionary(d => d.Action, d => d.Keys);
        try
        {
            // With no file present, the full default table is written out as an editable template.
            // If that write fails, the catch below keeps the defaults.
            if (File.Exists(path))
            {
                // A file holding the JSON literal null deserializes to null and is ignored.
                // Malformed JSON throws before any overlay is applied.
                var overrides = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path));
                if (overrides != null) // overlay: unknown actions are ignored; listed actions replace their keys
                    foreach (var (action, keys) in overrides)
                        if (bindings.ContainsKey(action) && keys != null) bindings[action] = keys;
            }
            else
                File.WriteAllText(path, JsonSerializer.Serialize(bindings, Options));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // fall back to defaults
        }
        // After a caught exception, bindings holds only the defaults, because a parse or read
        // failure happens before any key is replaced.
        return new KeyMap(path, bindings);
    }

    /// <summary>
    /// Key and modifiers must match exactly. "shift+Up" does not fire on plain Up, and
    /// "ctrl+shift+P" needs both modifiers. The method returns null when no gesture matches.
    /// </summary>
    public string? Find(KeyEventArgs e)
    {
        foreach (var (gesture, action) in _index)
            if (gesture.Key == e.Key && gesture.KeyModifiers == e.KeyModifiers)
                return action;
        return null;
    }

    /// <summary>
    /// Iterating Defaults lists every action once, and the _bindings lookup cannot miss because
    /// Load seeds every default action. The keys column is padded to 18 characters. quit's "ctrl+Q,
    /// ctrl+W, F10" is 19 characters, so its description follows with no gap.
    /// </summary>
    public string Describe() => string.Join("\n", Defaults.Select(d =>
        $"{(_bindings[d.Action].Length == 0 ? "(unset)" : string.Join(", ", _bindings[d.Action])),-18}{d.Desc}"));
}
