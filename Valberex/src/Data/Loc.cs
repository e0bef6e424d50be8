using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Data
{
    /// <summary>
    /// Which language the game displays. UI text is written in Turkish and passes through
    /// <see cref="T"/> or <see cref="F"/>, which look it up in a tab-separated table per language.
    /// <see cref="Fmt"/> packs a format string with its arguments so it is translated at display time.
    /// </summary>
    public static class Loc
    {
        private const string PrefsKey = "Valberex.Language";
        private static Language? _current;
        /// <summary>
        /// Packed strings start with this control character so T can tell them apart from plain
        /// text. Each argument follows an ArgMark and starts with a type tag.
        /// </summary>
        private const char DeferredMark = '\u001E';
        private const char ArgMark = '\u001F';
        /// <summary>Stands for ArgMark inside a text argument, so a packed string passed as an
        /// argument keeps its own arguments.</summary>
        private const char NestedMark = '\u001D';
        private const char NumberTag = '#';
        private const char TextTag = 's';

        /// <summary>Raised after the language changes. Rebuild UI text here. Fires once per change.</summary>
        public static event Action Changed;

        public static Language Current
        {
            get
            {
                if (_current != null) return _current.Value;
                var stored = PlayerPrefs.GetInt(PrefsKey, -1);
                // A stored value that is not a defined Language, such as one from an unknown
                // build, falls back to the system-language choice.
                if (stored >= 0 && Enum.IsDefined(typeof(Language), (Language)stored))
                    _current = (Language)stored;
                else
                    // First launch follows the OS; after that the player's choice wins.
                    _current = Application.systemLanguage == SystemLanguage.Turkish ? Language.Turkish : Language.English;
                return _current.Value;
            }
        }

        public static CultureInfo Culture(Language language) =>
            CultureInfo.GetCultureInfo(language == Language.Turkish ? "tr-TR" : "en-US");

        /// <summary>
        /// Switches the language. A no-op when it is already active; persists, then broadcasts.
        /// </summary>
        public static void Set(Language language)
        {
            // Reading Current here may load the saved or system choice first, so Changed never
            // fires for a language that is already active.
            if (language == Current) return;
            _current = language;
            PlayerPrefs.SetInt(PrefsKey, (int)language);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        // ---- deferred strings --------------------------------------------------------------------

        /// <summary>
        /// Packs a Turkish format string and its arguments for translation at display time;
        /// <see cref="T"/> resolves it. Strings travel as text, numbers invariant.
        /// </summary>
        public static string Fmt(string turkishFormat, params object[] args)
        {
            var b = new StringBuilder();
            b.Append(DeferredMark).Append(turkishFormat);
            foreach (var arg in args)
            {
                b.Append(ArgMark);
                if (arg is string text) b.Append(TextTag).Append(text.Replace(ArgMark, NestedMark));
                else if (arg is IConvertible number && arg is not bool and not char and not Enum)
                    // IConvertible rather than a numeric type list. "R" is the round-trip
                    // format: the reader has to reproduce the number bit for bit, not merely nearly.
                    b.Append(NumberTag).Append(Convert.ToDouble(number, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                else
                    b.Append(TextTag).Append(Convert.ToString(arg, CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        /// <summary>
        /// Unpacks a <see cref="Fmt"/> string and formats it in the given language.
        /// </summary>
        private static string Resolve(Language language, string packed)
        {
            // Substring(1) drops the DeferredMark. parts[0] is the format and each later part is
            // one argument with its tag character first.
            var parts = packed.Substring(1).Split(ArgMark);
            var args = new object[parts.Length - 1];
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                // Numbers travel invariant and come back as double, so the reader's culture formats them.
                args[i - 1] = part.Length > 0 && part[0] == NumberTag ? (object)double.Parse(part.Substring(1), CultureInfo.InvariantCulture)
                    : part.Length > 0 ? (object)part.Substring(1).Replace(NestedMark, ArgMark)
                    : "";
            }
            return F(language, parts[0], args);
        }

        /// <summary>String.Format with the language's culture; the format and any string argument go through <see cref="T"/> first.</summary>
        public static string F(string turkishFormat, params object[] args) => F(Current, turkishFormat, args);

        public static string F(Language language, string turkishFormat, params object[] args)
        {
            var translated = new object[args.Length];
            for (var i = 0; i < args.Length; i++)
                translated[i] = args[i] is string text ? T(language, text) : args[i];
            try
            {
                return string.Format(Culture(language), T(language, turkishFormat), translated);
            }
            catch (FormatException)
            {
                // A translation with bad placeholders falls back to the Turkish format instead of
                // throwing.
                return string.Format(Culture(language), turkishFormat, translated);
            }
        }

        // ---- lookup ------------------------------------------------------------------------------

        /// <summary>Translates Turkish text into the current language; a miss keeps the Turkish.</summary>
        public static string T(string turkish) => T(Current, turkish);

        public static string T(Language language, string turkish)
        {
            if (string.IsNullOrEmpty(turkish)) return turkish;
            if (turkish[0] == DeferredMark) return Resolve(language, turkish);   // deferred — resolved at the last moment
            // Turkish is the source language: nothing to look up.
            if (language == Language.Turkish) return turkish;
            // Other languages load their table once, on first use; a missing asset leaves an empty
            // table, so every string stays Turkish.
            return Table(language).TryGetValue(turkish, out var translated) ? translated : turkish;
        }

        public static bool Has(Language language, string turkish) =>
            language == Language.Turkish || Table(language).ContainsKey(turkish);

        private static readonly Dictionary<Language, Dictionary<string, string>> Tables = new();

        private static Dictionary<string, string> Table(Language language)
        {
            if (Tables.TryGetValue(language, out var loaded)) return loaded;
            loaded = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>("Localization/" + Code(language));
            if (asset != null) Parse(asset.text, loaded);
            Tables[language] = loaded;
            return loaded;
        }

        public static string Code(Language language) => language == Language.Turkish ? "tr" : "en";

        /// <summary>
        /// Tab-separated, keyed by the Turkish text. A miss falls through to the Turkish, which is
        /// the point: untranslated text degrades visibly instead of vanishing. Comments start with '#'.
        /// </summary>
        /// <remarks>
        /// A later duplicate of a key overwrites the earlier one — last wins, nothing reports it. A
        /// miss is not an error: untranslated text keeps its Turkish, which is the design.
        /// </remarks>
        public static void Parse(string text, Dictionary<string, string> into)
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                var tab = line.IndexOf('\t');
                // A tab at position 0 would mean an empty key, so that line is skipped along with
                // lines that have no tab.
                if (tab <= 0) continue;
                var key = Unescape(line.Substring(0, tab));
                var value = Unescape(line.Substring(tab + 1));
                if (value.Length > 0) into[key] = value;   // empty value = translator hasn't done it yet
            }
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash is kept as written. Escapes other than \t and \n
                // produce the escaped character itself, so \\ becomes \.
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                var c = s[++i];
                b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
            }
            return b.ToString();
        }
    }
}
