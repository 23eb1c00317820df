using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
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
    // The same keys of the Latin (QWERTY) and the Cyrillic (ЙЦУКЕН) keyboard layouts.
    private const string Latin = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`";
    private const string Cyrillic = "йцукенгшщзхъфывапролджэячсмитьбюё";

    // Letters of the same sound.
    private const string LatinSound = "abvgdezijklmnoprstufhcy";
    private const string CyrillicSound = "абвгдезийклмнопрстуфхцы";

    // Letters that look alike in both alphabets.
    private const string LatinLookAlike = "aeopcxykmtbh";
    private const string CyrillicLookAlike = "аеорсхукмтвн";

    /// <summary>
    /// A case-insensitive regular expression that finds a name typed in either alphabet, in the wrong keyboard layout, spelt
    /// letter by letter in the other alphabet or with look-alike letters: each character matches itself, its key in the other
    /// layout, its letter of the same sound and its look-alike.
    /// </summary>
    public static string CreateMultilanguageSearchPattern(string text)
    {
        var pattern = new StringBuilder("(?i)");
        foreach (var c in text.Trim().ToLowerInvariant())
        {
            var variants = new HashSet<char> { c };
            AddPair(variants, c, Latin, Cyrillic);
            AddPair(variants, c, LatinSound, CyrillicSound);
            AddPair(variants, c, LatinLookAlike, CyrillicLookAlike);
            if (c is 'е' or 'ё')
            {
                variants.UnionWith("её");
            }
            pattern.Append(variants.Count == 1
                ? Regex.Escape(c.ToString())
                : "[" + string.Concat(variants.Select(v => v is '[' or ']' or '\\' or '^' or '-' ? "\\" + v : v.ToString())) + "]");
        }
        return pattern.ToString();
    }

    private static void AddPair(HashSet<char> variants, char c, string from, string to)
    {
        if (from.IndexOf(c) is var i and >= 0) variants.Add(to[i]);
        if (to.IndexOf(c) is var j and >= 0) variants.Add(from[j]);
    }
}
