/*
 * Chooses UI text by language: Spanish for any culture whose two-letter code is es, English for
 * every other.
 */
using System;
using System.Globalization;

namespace Torrirex.WebSetup
{
    internal static class Localization
    {
        public static string Text(string spanish, string english)
        {
            return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "es",
                StringComparison.OrdinalIgnoreCase) ? spanish : english;
        }
    }
}
