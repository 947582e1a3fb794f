// Stand-in for the Unity Localization package (UnityEngine.Localization): a LocalizedString with
// settable text and the selected Locale (null = not set) that the game's language comes from.
namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public string text;
        public LocalizedString(string text) { this.text = text; }
        public string GetLocalizedString() => text;
    }

    public struct LocaleIdentifier
    {
        public string Code;
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier;
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code), name = code };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
