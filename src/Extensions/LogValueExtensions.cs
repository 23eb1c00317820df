using System.Text;

namespace ALDENO.API.Extensions;

public static class LogValueExtensions
{
    /// <summary>
    /// Makes attacker-controlled text safe to WRITE into a log line: truncated to avoid log
    /// flooding, and non-printable characters replaced with their visible <c>\uXXXX</c>
    /// escape so CR/LF (and other control codes) can't forge extra log entries —
    /// CodeQL's cs/log-forging. Apply only at the log-format call; never to persisted,
    /// returned, or compared values.
    /// </summary>
    public static string? ForLog(this string? value, int maxLength = 256)
    {
        if (value is null)
            return null;

        // Truncation counts UTF-16 chars, so the cut can split a surrogate pair.
        bool truncated = value.Length > maxLength;
        ReadOnlySpan<char> part = truncated ? value.AsSpan(0, maxLength) : value.AsSpan();
        // Both ranges must be clear: C0 controls plus DEL through the C1 controls, the same set
        // char.IsControl matches below.
        if (!truncated
            && !part.ContainsAnyInRange((char)0x00, (char)0x1F)
            && !part.ContainsAnyInRange((char)0x7F, (char)0x9F))
            return value; // common case: no allocation

        // The extra 8 chars leave room for about one escape before the builder resizes.
        var sb = new StringBuilder(part.Length + 8);
        foreach (char c in part)
        {
            if (char.IsControl(c))
                sb.Append(@"\u").Append(((int)c).ToString("x4"));
            else
                sb.Append(c);
        }
        // An ellipsis is appended so a cut value cannot pass for the whole value.
        if (truncated)
            sb.Append('…');
        return sb.ToString();
    }
}
