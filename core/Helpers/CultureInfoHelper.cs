using System.Globalization;
using ALDENO.Configuration;

namespace ALDENO.Helpers;

public static class CultureInfoHelper
{
    /// <summary>The culture of a language code; the default language for an empty or unknown code.</summary>
    public static CultureInfo GetCultureInfo(string? languageCode)
    {
        try
        {
            return CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(languageCode) ? AldenoConfiguration.LanguageCode : languageCode);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo(AldenoConfiguration.LanguageCode);
        }
    }
}
