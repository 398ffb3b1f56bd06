/*
 * Stand-in for the mod options menu's API. It keeps the rows a mod registers (choices, buttons,
 * toggles, settings bound to a config entry, and the rows built under Tuning) so a host can list
 * them and pick, press, toggle or set one; each call returns the text the row shows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ModMenu
{
    public class MenuRow
    {
        public string Tab, Label, Note, Kind;
        public bool HostOnly, Tuning;
        internal string[] Options;
        internal Func<int, string> OnPick;
        internal Func<string> OnPress;
        internal Func<bool> Get;
        internal Func<bool, string> OnToggle;
        internal ConfigEntryBase Entry;

        public string State => Kind switch
        {
            "toggle" => Get() ? "on" : "off",
            "setting" => Entry.GetSerializedValue(),
            "choice" => string.Join(" / ", Options),
            _ => "",
        };

        public string Pick(int i) => OnPick == null ? Wrong("pick")
            : i >= 0 && i < Options.Length ? OnPick(i) : $"{Label}: pick 0 to {Options.Length - 1}";
        public string Press() => OnPress?.Invoke() ?? Wrong("press");
        public string Toggle() => OnToggle?.Invoke(!Get()) ?? Wrong("toggle");

        public string Set(string value)
        {
            if (Entry == null) return Wrong("set");
            Entry.SetSerializedValue(value);
            return $"{Label} = {Entry.GetSerializedValue()}";
        }

        private string Wrong(string verb) => $"{Label} is a {Kind} row; it cannot {verb}";
    }

    public static class MenuApi
    {
        public static List<MenuRow> Rows { get; } = new();
        private static bool _tuning;

        private static void Add(MenuRow r)
        {
            r.Tuning = _tuning;
            Rows.Add(r);
        }

        public static void Choice(string tab, string label, string[] options, Func<int, string> onPick, string note = "") =>
            Add(new MenuRow { Tab = tab, Label = label, Note = note, Kind = "choice", Options = options, OnPick = onPick });

        public static void Button(string tab, string label, Func<string> onPress, bool host = false, string note = "") =>
            Add(new MenuRow { Tab = tab, Label = label, Note = note, Kind = "button", HostOnly = host, OnPress = onPress });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool host = false, string note = "") =>
            Add(new MenuRow { Tab = tab, Label = label, Note = note, Kind = "toggle", HostOnly = host, Get = get, OnToggle = set });

        public static void Setting(string tab, ConfigEntryBase entry, string label, string note = "") =>
            Add(new MenuRow { Tab = tab, Label = label, Note = note, Kind = "setting", Entry = entry });

        // The rows built in the callback sit on the tab's Tuning page.
        public static void Tuning(Action build)
        {
            _tuning = true;
            try { build(); }
            finally { _tuning = false; }
        }
    }
}
