using System.Globalization;

namespace RapidTagger;

/// <summary>Whether the user works in Hebrew, for the default of the Hebrew dance-tag choice.</summary>
public static class HebrewDetection
{
    /// <summary>True when the display language or the formats are Hebrew, or a Hebrew keyboard is installed.</summary>
    public static bool IsHebrewUser() =>
        new[] { CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture }
            .Concat(InputLanguage.InstalledInputLanguages.Cast<InputLanguage>().Select(language => language.Culture))
            .Any(culture => culture.TwoLetterISOLanguageName == "he");
}
