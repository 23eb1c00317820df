using System.Text.RegularExpressions;
using ALDENO.DataProviders;

namespace ALDENO.API.Configuration;

/// <summary>
/// Donation settings: the monthly maintenance-expense goal shown on the donate page, and the
/// donation methods offered there.
/// </summary>
public partial class DonationOptions
{
    /// <summary>
    /// The donation methods offered on the donate page, in the order shown. Each carries its own target
    /// and country scope (see <see cref="DonationMethodOptions"/>).
    /// </summary>
    public List<DonationMethodOptions> Methods { get; set; } = new();
    /// <summary>
    /// The monthly cost of running the game (hosting, domain and so on), in euros. The donate page shows
    /// a bar tracking how much of it the donations received this month cover.
    /// </summary>
    /// <remarks>
    /// 0 hides the goal row. Not an IBAN or a secret, so it is plain configuration.
    /// </remarks>
    public decimal MonthlyExpenses { get; set; }

    /// <summary>
    /// A valid monthly goal is 0 (the row stays hidden) or a positive figure with at most two decimals.
    /// Anything else is a misconfiguration to fail the host startup on rather than paper over at display
    /// time; the row is shown only when the configured value is valid, so a bad value cannot blank it.
    /// </summary>
    internal bool IsValid =>
        MonthlyExpenses >= 0
        && MonthlyExpenses < 100_000_000
        && decimal.Round(MonthlyExpenses, 2) == MonthlyExpenses;

    /// <summary>
    /// Every method carries an id, a kind the server knows about, an HTTPS-only URL, a well-formed phone,
    /// card and holder, the coordinates its kind needs, well-formed country filters, and the ids are
    /// distinct. Called by the startup guard so a typo fails the host.
    /// </summary>
    internal bool MethodsAreValid => Methods.All(m =>
        !string.IsNullOrWhiteSpace(m.Id)
        && Enum.IsDefined(m.Kind)
        && (m.Url is null || IsHttps(m.Url))
        && (m.Phone is null || PhonePattern().IsMatch(m.Phone))
        && (m.Card is null || CardPattern().IsMatch(m.Card) && PassesLuhn(m.Card))
        && (m.Holder is null || HolderPattern().IsMatch(m.Holder))
        // Each kind has its transfer coordinates, so a method of that kind without them is a dead card.
        && m.Kind switch
        {
            DonationMethodKind.External => m.Url is not null,
            DonationMethodKind.Transfer => m.Phone is not null || m.Url is not null || m.Card is not null,
            _ => true
        }
        && m.Countries.Concat(m.ExceptCountries).All(c => CountryPattern().IsMatch(c) && PlayerProfilePolicy.IsKnownRegion(c))
        && (m.Countries.Count == 0 || m.ExceptCountries.Count == 0)) && Methods.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Methods.Count;

    /// <summary>Absolute HTTPS URLs only.</summary>
    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>The Luhn checksum, so a mistyped card number is a startup failure rather than a card that takes no donation.</summary>
    private static bool PassesLuhn(string digits)
    {
        // The running Luhn total, walked from the rightmost digit so the check digit sits at
        // position 0 whatever the length.
        var sum = 0;
        // An empty string never reaches here, since CardPattern requires 13 to 19 digits; on its
        // own an empty input would sum to 0 and pass.
        for (var i = 0; i < digits.Length; i++)
        {
            // Every character is an ASCII digit once CardPattern has matched, so subtracting '0'
            // yields 0 to 9.
            var digit = digits[digits.Length - 1 - i] - '0';
            // Every second digit counting from the right is doubled; a doubled value above 9 loses
            // 9, which equals summing its two digits, so 7 becomes 14 and then 5.
            if (i % 2 == 1)
                digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
            // The largest possible total is 19 digits of 9, which stays far inside int range.
            sum += digit;
        }

        // For example, 4111111111111111 sums to 30 and passes, while changing its last digit to 2
        // gives 31 and fails.
        return sum % 10 == 0;
    }

    /// <summary>
    /// A plus sign, a non-zero leading digit, then 7 to 14 more digits, which makes 8 to 15 digits
    /// in all; \z rather than $ rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^\+[1-9][0-9]{7,14}\z")]
    private static partial Regex PhonePattern();
    /// <summary>
    /// Digits only, with no spaces or dashes, because PassesLuhn reads every character as a digit.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{13,19}\z")]
    private static partial Regex CardPattern();
    /// <summary>
    /// The holder name must start with a Latin letter and may then contain only letters, spaces,
    /// periods, apostrophes and hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z .'-]*\z")]
    private static partial Regex HolderPattern();
    /// <summary>
    /// Exactly two uppercase letters, so "de" or "DEU" fails here before the IsKnownRegion lookup.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}\z")]
    private static partial Regex CountryPattern();
}

/// <summary>
/// One entry on the donate page: a donation instrument, a target to send the donor to, and
/// the countries that instrument applies in.
/// </summary>
public class DonationMethodOptions
{
    /// <summary>
    /// Stable identifier shown as the response's methodId so a later native selection screen can restore
    /// the user's choice.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>How this method works: <see cref="DonationMethodKind.External"/> opens an app or page, <see cref="DonationMethodKind.Transfer"/> gives an instant pay link plus the coordinates to do the same by hand.</summary>
    public DonationMethodKind Kind { get; set; }
    /// <summary>HTTPS target: the app's deep link or the donation page. For a bank transfer it is the link that opens the bank with the fields pre-filled.</summary>
    public string? Url { get; set; }
    /// <summary>The recipient's phone number, E.164.</summary>
    public string? Phone { get; set; }
    /// <summary>The recipient's bank.</summary>
    public string? Bank { get; set; }
    /// <summary>The card number the donation goes to: 13 to 19 digits passing the Luhn check.</summary>
    public string? Card { get; set; }
    /// <summary>The name of the account holder.</summary>
    public string? Holder { get; set; }
    /// <summary>2-letter region codes (ISO 3166-1 alpha-2, uppercase) where this method applies. Empty == every country.</summary>
    public List<string> Countries { get; set; } = new();
    /// <summary>ISO 3166-1 alpha-2 regions this method must not show in even when Countries is open; empty == no exclusions. Lets a fallback row ("everywhere we have not named") be closed for the few markets that have their own instrument, without enumerating every other country.</summary>
    public List<string> ExceptCountries { get; set; } = new();
}
