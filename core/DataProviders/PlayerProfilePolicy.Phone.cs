using ALDENO.Exceptions;

namespace ALDENO.DataProviders;

public static partial class PlayerProfilePolicy
{
    /// <summary>
    /// A phone number as '+' and its 7 to 15 digits (spaces, dashes, dots and brackets are dropped); null for a blank value.
    /// Anything else throws <see cref="ProfileValidationException"/> for the given field.
    /// </summary>
    public static string? NormalizePhone(string? phone, string field)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var value = phone.Trim();
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        if (value.Skip(value.StartsWith('+') ? 1 : 0).Any(c => !char.IsAsciiDigit(c) && !" -.()".Contains(c)) || digits.Length is < 7 or > 15)
            throw new ProfileValidationException(field, "a phone number of 7 to 15 digits, optionally starting with '+'.");
        return "+" + digits;
    }
}
