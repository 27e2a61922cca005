using UnityEngine;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// One row of a column: an icon class, the action label, and the key sequence for each
    /// platform. Non-modifier keys are uppercase ("F", "DEL"), matching the rendering of the
    /// modifiers, which are drawn as their own pills.
    /// </summary>
    internal readonly struct ShortcutEntry
    {
        public readonly string IconClass;
        public readonly string Label;
        public readonly string[] MacKeys;
        public readonly string[] WindowsKeys;

        public ShortcutEntry(string iconClass, string label, string[] macKeys, string[] windowsKeys = null)
        {
            IconClass = iconClass;
            Label = label;
            MacKeys = macKeys;
            WindowsKeys = windowsKeys ?? macKeys;
        }

        public string[] KeysFor(bool isMac) => isMac ? MacKeys : WindowsKeys;
    }

    internal readonly struct ShortcutColumn
    {
        public readonly string Heading;
        public readonly ShortcutEntry[] Entries;

        public ShortcutColumn(string heading, ShortcutEntry[] entries)
        {
            Heading = heading;
            Entries = entries;
        }
    }

    /// <summary>
    /// Shortcut definitions. A single source of truth so the popup cannot drift out of sync
    /// with itself; to add or change a shortcut, edit only this file.
    /// </summary>
    internal static class KeyboardShortcutData
    {
        const string CMD = "⌘";
        const string SHIFT_MAC = "⇧";
        const string DOWN_ARROW = "↓";
        const string CTRL = "Ctrl";
        const string SHIFT_WIN = "Shift";

        /// <summary>
        /// True when the Mac key glyphs should be shown (Mac editor or a Mac player). Every
        /// other platform, the Web player included, gets the Windows keys.
        /// </summary>
        public static bool UseMacKeys =>
            Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.OSXEditor;

        // Only the keys are drawn, without separators between them.
        public static readonly ShortcutColumn[] COLUMNS =
        {
            new ShortcutColumn("Core", new[]
            {
                new ShortcutEntry("shortcut--save", "Save Jig", new[] { CMD, "S" }, new[] { CTRL, "S" }),
                new ShortcutEntry("shortcut--undo", "Undo", new[] { CMD, "Z" }, new[] { CTRL, "Z" }),
                new ShortcutEntry("shortcut--redo", "Redo", new[] { CMD, SHIFT_MAC, "Z" }, new[] { CTRL, SHIFT_WIN, "Z" }),
            }),
            new ShortcutColumn("Navigation", new[]
            {
                new ShortcutEntry("shortcut--cursor", "Rotate", new[] { "DRAG" }),
                new ShortcutEntry("shortcut--pan", "Pan", new[] { "SPACE", "DRAG" }),
                new ShortcutEntry("shortcut--search", "Zoom", new[] { "WHEEL" }),
                new ShortcutEntry("shortcut--perspective", "Perspective view", new[] { "1" }),
                new ShortcutEntry("shortcut--ortho-top", "Top view", new[] { "2" }),
                new ShortcutEntry("shortcut--ortho-side", "Side view", new[] { "3" }),
                new ShortcutEntry("shortcut--ortho-front", "Front view", new[] { "4" }),
                new ShortcutEntry("shortcut--focus", "Focus on selected object", new[] { "F" }),
            }),
            new ShortcutColumn("Object", new[]
            {
                new ShortcutEntry("shortcut--object", "Switch to model/child", new[] { "TAB" }),
                new ShortcutEntry("shortcut--position", "Move", new[] { "W" }),
                new ShortcutEntry("shortcut--rotate", "Rotate", new[] { "E" }),
                new ShortcutEntry("shortcut--scale", "Scale", new[] { "R" }),
                new ShortcutEntry("shortcut--ruler", "Snap to increments", new[] { SHIFT_MAC, "DRAG" }, new[] { SHIFT_WIN, "DRAG" }),
                new ShortcutEntry("shortcut--bin", "Delete", new[] { "DEL" }),
                new ShortcutEntry("shortcut--snap-floor", "Snap to floor", new[] { CMD, DOWN_ARROW }, new[] { CTRL, DOWN_ARROW }),
                new ShortcutEntry("shortcut--lock", "Group objects", new[] { CMD, "G" }, new[] { CTRL, "G" }),
                new ShortcutEntry("shortcut--unlock", "Ungroup objects", new[] { CMD, SHIFT_MAC, "G" }, new[] { CTRL, SHIFT_WIN, "G" }),
            }),
        };
    }
}
