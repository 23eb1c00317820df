using ALDENO.Exceptions;

namespace ALDENO.DataProviders;

public static partial class PlayerProfilePolicy
{
    /// <summary>
    /// A phone as '+' and its 7 to 15 digits; spaces, dashes, dots and brackets are dropped. Blank gives null; anything
    /// else throws <see cref="ProfileValidationException"/> naming the field.
    /// </summary>
    public static string? NormalizePhone(string? phone, string field)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var kept = new string(phone.Where(c => !" -.()".Contains(c)).ToArray());
        var digits = kept.StartsWith('+') ? kept[1..] : kept;
        if (!digits.All(char.IsAsciiDigit) || digits.Length is < 7 or > 15)
            throw new ProfileValidationException(field, "a phone number of 7 to 15 digits, optionally starting with +.");
        return "+" + digits;
    }
}
