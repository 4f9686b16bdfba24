/*
 * The language of the app's text. The setting holds a code: "" for Automatic, which follows the
 * PC (on Ubuntu, its locale), or a language the app ships. Apply makes that the UI culture of every
 * thread that hasn't chosen its own, which the GlobalStrings resources follow, so text looked up
 * afterwards (the swipe messages) changes at once and the rest with the next start. Only English
 * ships, so the choices are Automatic and English; any other code normalises to Automatic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace windowsClubProject.Platform
{
    public static class UiLanguage
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UiLanguage));

        /// <summary>One entry of the language list: the name shown and the code stored</summary>
        public readonly struct Choice
        {
            public Choice(string code, string name)
            {
                Code = code;
                Name = name;
            }

            public string Code { get; }
            public string Name { get; }
        }

        public static IReadOnlyList<Choice> Choices { get; } = new[]
        {
            new Choice("", "Automatic"),
            new Choice("en", "English"),
        };

        /// <summary>The offered code for any code or culture name; "" when none fits</summary>
        /// @example Normalise("EN-gb") = "en"; Normalise(null) = ""; Normalise("xx") = ""
        public static string Normalise(string code)
        {
            string text = (code ?? "").Trim();
            Choice exact = Choices.FirstOrDefault(c => string.Equals(c.Code, text, StringComparison.OrdinalIgnoreCase));
            if (exact.Code != null) return exact.Code;
            // A regional form falls back to its language: en-GB is English.
            string language = text.Split('-', '_')[0];
            Choice neutral = Choices.FirstOrDefault(c => c.Code.Length > 0 && string.Equals(c.Code, language, StringComparison.OrdinalIgnoreCase));
            return neutral.Code ?? "";
        }

        // @example NameOf("en") = "English"; NameOf("") = "Automatic"
        public static string NameOf(string code)
        {
            string normal = Normalise(code);
            return Choices.First(c => c.Code == normal).Name;
        }

        public static void Apply(string code)
        {
            string normal = Normalise(code);
            // null hands the threads back to the PC's own language.
            CultureInfo.DefaultThreadCurrentUICulture = normal.Length == 0 ? null : CultureInfo.GetCultureInfo(normal);
            log.Info("UI language: " + NameOf(normal) + " (" + CultureInfo.CurrentUICulture.Name + ")");
        }
    }
}
