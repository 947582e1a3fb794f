/*
 * The interface text in the language in use. T looks a key up in that language's table from
 * Tr.Load, then in English, and gives the key itself back when neither has it; tables are loaded
 * once per code. Arabic text is shaped by Rtl.Shape once per key with its {n} slots held in place,
 * so F formats the shaped text and the values it puts in are drawn as given. Code is the Language
 * setting, with "auto" following the game's language, or the system's while the game has none.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace LateJoin
{
    internal static class L
    {
        internal struct Lang
        {
            internal string Code;
            internal string Name;

            internal Lang(string code, string name)
            {
                Code = code;
                Name = name;
            }
        }

        // The setting's value list after "auto", each name in its own script.
        internal static readonly Lang[] Languages =
        {
            new Lang("zh", "简体中文"), new Lang("zh-TW", "繁體中文"), new Lang("en", "English"),
            new Lang("ja", "日本語"), new Lang("ko", "한국어"), new Lang("ru", "Русский"),
            new Lang("de", "Deutsch"), new Lang("fr", "Français"), new Lang("es", "Español"),
            new Lang("pt", "Português"), new Lang("it", "Italiano"), new Lang("pl", "Polski"),
            new Lang("tr", "Türkçe"), new Lang("uk", "Українська"), new Lang("sv", "Svenska"),
            new Lang("da", "Dansk"), new Lang("fi", "Suomi"), new Lang("th", "ไทย"),
            new Lang("ar", "العربية")
        };

        // A private-use character stands in for slot n while Arabic text is shaped, so the slot
        // is moved as one left-to-right word instead of having its braces torn apart.
        private const char Slot = '\uE000';

        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, string> Shaped = new Dictionary<string, string>();

        internal static string DefaultLanguage()
        {
            return "auto";
        }

        internal static string Code
        {
            get
            {
                string set = Plugin.Language == null ? "auto" : Plugin.Language.Value;
                if (set != "auto")
                {
                    return set;
                }
                // The game's locale, such as "de-DE", "zh-Hans" or "zh-TW", comes before the system.
                Locale locale = LocalizationSettings.SelectedLocale;
                string game = locale != null ? locale.Identifier.Code : null;
                if (!string.IsNullOrEmpty(game))
                {
                    if (game.StartsWith("zh"))
                    {
                        return game.Contains("TW") || game.Contains("HK") || game.Contains("Hant") ? "zh-TW" : "zh";
                    }
                    string part = game.Split('-')[0];
                    return System.Array.Exists(Languages, lang => lang.Code == part) ? part : "en";
                }
                return Application.systemLanguage switch
                {
                    SystemLanguage.Chinese or SystemLanguage.ChineseSimplified => "zh",
                    SystemLanguage.ChineseTraditional => "zh-TW",
                    SystemLanguage.Japanese => "ja",
                    SystemLanguage.Korean => "ko",
                    SystemLanguage.Russian => "ru",
                    SystemLanguage.German => "de",
                    SystemLanguage.French => "fr",
                    SystemLanguage.Spanish => "es",
                    SystemLanguage.Portuguese => "pt",
                    SystemLanguage.Italian => "it",
                    SystemLanguage.Polish => "pl",
                    SystemLanguage.Turkish => "tr",
                    SystemLanguage.Ukrainian => "uk",
                    SystemLanguage.Swedish => "sv",
                    SystemLanguage.Danish => "da",
                    SystemLanguage.Finnish => "fi",
                    SystemLanguage.Thai => "th",
                    SystemLanguage.Arabic => "ar",
                    _ => "en"
                };
            }
        }

        internal static string RoomPrefix
        {
            get
            {
                string code = Code;
                return code == "zh" ? LateJoin.RoomPrefix.Zh
                    : code == "zh-TW" ? LateJoin.RoomPrefix.ZhTw : LateJoin.RoomPrefix.En;
            }
        }

        internal static string T(string key)
        {
            string code = Code;
            string text;
            if (!Table(code).TryGetValue(key, out text) && !Table("en").TryGetValue(key, out text))
            {
                return key;
            }
            if (code != "ar")
            {
                return text;
            }
            string shaped;
            if (!Shaped.TryGetValue(key, out shaped))
            {
                shaped = text;
                for (int n = 0; n < 3; n++) shaped = shaped.Replace("{" + n + "}", ((char)(Slot + n)).ToString());
                shaped = Rtl.Shape(shaped);
                for (int n = 0; n < 3; n++) shaped = shaped.Replace(((char)(Slot + n)).ToString(), "{" + n + "}");
                Shaped[key] = shaped;
            }
            return shaped;
        }

        internal static string F(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }

        private static Dictionary<string, string> Table(string code)
        {
            Dictionary<string, string> table;
            if (!Tables.TryGetValue(code, out table))
            {
                table = Tr.Load(code);
                Tables[code] = table;
            }
            return table;
        }
    }
}
