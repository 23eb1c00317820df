using System.Globalization;
using ALDENO.Translations;

namespace ALDENO.Helpers;

public static class Helper
{
    private static readonly Translation English = new();

    private static readonly Translation Russian = new()
    {
        Calendar_Duration_Calculated = "Длительность рассчитана по формату и {0} участникам.",
        Calendar_Duration_Default = "Длительность — оценка по умолчанию.",
        Calendar_Organizer = "Организатор: {0}",
        Calendar_Link = "Страница турнира: {0}",
    };

    /// <summary>The texts in the culture's language, English when there are none.</summary>
    public static Translation GetTranslation(CultureInfo culture) => culture.TwoLetterISOLanguageName == "ru" ? Russian : English;
}
