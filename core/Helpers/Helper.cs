using System.Globalization;
using ALDENO.Translations;

namespace ALDENO.Helpers;

public static class Helper
{
    private static readonly TranslationBase English = new();

    /// <summary>The texts in the culture's language; English is the only one so far.</summary>
    public static TranslationBase GetTranslation(CultureInfo culture) => English;
}
