namespace ALDENO.Translations;

/// <summary>The texts of one language.</summary>
public class Translation : TranslationBase
{
    public string Calendar_Duration_Calculated { get; init; } = "Duration estimated from the format and {0} participants.";
    public string Calendar_Duration_Default { get; init; } = "Duration is a default estimate.";
    public string Calendar_Organizer { get; init; } = "Organizer: {0}";
    public string Calendar_Link { get; init; } = "Tournament page: {0}";
}

/// <summary>The languages the texts exist in.</summary>
public enum SupportedLanguages
{
    en,
    ru,
}

public static class SupportedLanguagesExtensions
{
    extension(SupportedLanguages)
    {
        /// <summary>The language of a tag such as "ru" or "ru-RU"; null when unsupported or empty.</summary>
        public static SupportedLanguages? FromTag(string? tag) =>
            Enum.TryParse<SupportedLanguages>(tag?.Split('-', '_')[0].Trim().ToLowerInvariant(), out var language)
            && Enum.IsDefined(language) ? language : null;
    }
}
