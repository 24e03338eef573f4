using System.Globalization;

namespace Encore
{
    // Язык мода: "ru", "en" или "auto" — по языку интерфейса системы.
    // The mod's language: "ru", "en", or "auto" (the system's UI language).
    internal static class L
    {
        static string mode = "auto";
        static bool ru = Resolve(mode);

        internal static string Mode
        {
            get { return mode; }
            set { mode = value; ru = Resolve(value); }
        }

        // Worked out when Mode is set, since it is read every frame.
        internal static bool IsRu { get { return ru; } }

        internal static string T(string ruText, string enText) { return ru ? ruText : enText; }

        static bool Resolve(string m)
        {
            if (m == "ru") return true;
            if (m == "en") return false;
            // Anything else counts as auto: Russian system UI gives ru, any other language en.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        }
    }
}
