/*
 * The interface text (issue 3): a language picked in the sheet changes every text at once, Arabic
 * is shaped right to left with its slots kept, "auto" follows the game's and then the system's
 * language, lookups fall back to English and then to the key, and all 19 tables agree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LateJoin;
using Stand;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts from Loaded.Fresh(), sets the language through Plugin.Language or
    /// LocalizationSettings.SelectedLocale, and checks L.T, L.Code or what Frames reports as shown.
    /// </summary>
    public class TextTests
    {
        [Fact]
        public void PickingALanguageChangesEveryText()
        {
            Loaded.Fresh();
            // The F1 press and the clicks reach the language list through the Settings and
            // Language entries, with frames run between steps.
            Frames.Press(KeyCode.F1);
            Frames.Run(0.5f);
            Loaded.ClickOn("Settings");
            Frames.Run(1f);
            Loaded.ClickOn("Language");
            Frames.Run(0.2f);
            Loaded.ClickOn("Deutsch");
            Assert.Equal("de", Plugin.Language.Value);
            var en = Tr.Load("en");
            var de = Tr.Load("de");
            // The set holds only English values whose German entry differs, so wording shared by
            // both languages is left out; any drawn text found in it means a label kept its
            // English form.
            var englishOnly = en.Where(p => de[p.Key] != p.Value).Select(p => p.Value).ToHashSet();
            Assert.DoesNotContain(Frames.Texts, d => englishOnly.Contains(d.Text));
            Assert.True(Frames.Shown(de["secLate"]) && Frames.Shown(de["done"]));

            // Once German is active, the language entry is found by its German label.
            Loaded.ClickOn(de["language"]);
            Frames.Run(0.2f);
            // ClickOn is given the shaped form of the Arabic name because that is how the text is
            // drawn.
            Loaded.ClickOn(Rtl.Shape("العربية"));
            Assert.Equal("ar", Plugin.Language.Value);
            // "اللغة" joined into presentation forms and drawn last letter first.
            Assert.True(Frames.Shown("\uFE94\uFED0\uFEE0\uFEDF\uFE8D"));
            // prefixNote's {0} survives shaping and is filled with the tag as given.
            Assert.Contains("{0}", L.T("prefixNote"));
            Assert.True(Frames.Shown(RoomPrefix.En));
        }

        [Fact]
        public void AutoFollowsTheGameThenTheSystem()
        {
            Loaded.Fresh();
            try
            {
                // A game locale of de-DE must give German text even though Tr.Load("de-DE") is
                // empty, so the locale has to be reduced to a table code.
                LocalizationSettings.SelectedLocale = Locale.CreateLocale("de-DE");
                Assert.Equal(Tr.Load("de")["done"], L.T("done"));
                // Traditional Chinese maps to zh-TW, Simplified to zh and pt-BR to pt, while
                // Dutch, which has no table, gives en.
                foreach (var (locale, code) in new[] { ("zh-Hant", "zh-TW"), ("zh-Hans", "zh"), ("pt-BR", "pt"), ("nl-NL", "en") })
                {
                    LocalizationSettings.SelectedLocale = Locale.CreateLocale(locale);
                    Assert.Equal(code, L.Code);
                }
                // An explicit choice outranks the game locale still set from the loop above.
                Plugin.Language.Value = "fr";
                Assert.Equal("fr", L.Code);
                Plugin.Language.Value = "auto";
                // With no game locale, auto falls through to the system language.
                LocalizationSettings.SelectedLocale = null;
                foreach (var (system, code) in new[] { (SystemLanguage.Japanese, "ja"), (SystemLanguage.ChineseTraditional, "zh-TW"),
                    (SystemLanguage.Chinese, "zh"), (SystemLanguage.Dutch, "en") })
                {
                    Frames.SystemLanguage = system;
                    Assert.Equal(code, L.Code);
                }
            }
            finally
            {
                // Both settings are shared statics, so they are reset even when an assertion
                // fails.
                LocalizationSettings.SelectedLocale = null;
                Frames.SystemLanguage = SystemLanguage.English;
            }
        }

        [Fact]
        public void MissingTextFallsBackToEnglishThenTheKey()
        {
            Loaded.Fresh();
            Plugin.Language.Value = "de";
            L.T("done");
            // The private static Tables field maps language code to key to text, and the test
            // edits the German table in place.
            var tables = (Dictionary<string, Dictionary<string, string>>)typeof(L)
                .GetField("Tables", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string kept = tables["de"]["done"];
            tables["de"].Remove("done");
            try
            {
                Assert.Equal("Done", L.T("done"));
            }
            finally
            {
                // The German entry is restored in finally so other tests still see it.
                tables["de"]["done"] = kept;
            }
            // A key absent from every table is returned as given.
            Assert.Equal("region_xx", L.T("region_xx"));
        }

        [Fact]
        public void RoomTagFollowsTheLanguage()
        {
            Loaded.Fresh();
            // Only the two Chinese codes get their own tag; en and ja both give RoomPrefix.En.
            foreach (var (code, tag) in new[] { ("zh", RoomPrefix.Zh), ("zh-TW", RoomPrefix.ZhTw), ("en", RoomPrefix.En), ("ja", RoomPrefix.En) })
            {
                Plugin.Language.Value = code;
                Assert.Equal(tag, L.RoomPrefix);
            }
        }

        [Fact]
        public void EveryLanguageHasTheSameKeysAndSlots()
        {
            Loaded.Fresh();
            // Skip(1) drops the first acceptable value, and the rest must equal the codes of
            // L.Languages in the same order.
            var codes = ((AcceptableValueList<string>)Plugin.Language.Description.AcceptableValues).AcceptableValues.Skip(1);
            Assert.Equal(codes, L.Languages.Select(l => l.Code));
            var en = Tr.Load("en");
            Assert.Equal(159, en.Count);
            foreach (var code in codes)
            {
                var table = Tr.Load(code);
                Assert.Equal(en.Keys, table.Keys);
                foreach (var pair in en)
                {
                    // Slots compares sorted placeholder lists, so a translation may reorder {0}
                    // and {1} but not drop or add one.
                    Assert.True(Slots(pair.Value) == Slots(table[pair.Key]), code + ": " + pair.Key);
                }
            }
            // Unknown or region-qualified codes load as empty tables.
            Assert.Empty(Tr.Load("xx"));
            Assert.Empty(Tr.Load("de-DE"));
        }

        /// <summary>
        /// Only single-digit slots match; "a {1} b {0}" gives "{0},{1}".
        /// </summary>
        private static string Slots(string text)
        {
            return string.Join(",", Regex.Matches(text, @"\{\d\}").Select(m => m.Value).OrderBy(v => v));
        }
    }
}
