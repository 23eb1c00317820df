using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Tournaments;

/// <summary>The value is either 0 (the switch/rule off — a valid "empty") or within <c>[<see cref="Minimum" />..<see cref="Maximum" />]</c>
/// inclusive; a missing value (null) is also OK — the usual "missing property is not an error" of the edit DTOs.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ZeroOrRangeAttribute(int minimum, int maximum) : ValidationAttribute
{
    /// <summary>The lower bound of the non-zero range (inclusive).</summary>
    public int Minimum { get; } = minimum;

    /// <summary>The upper bound of the range (inclusive).</summary>
    public int Maximum { get; } = maximum;

    /// <inheritdoc />
    public override bool IsValid(object? value)
    {
        // A property that was not sent counts as valid; only values that were given are checked.
        if (value is null) return true;
        // Widening to long lets byte, short and int properties share one check without overflow.
        var v = Convert.ToInt64(value);
        // With (5, 1000): 0 and 5..1000 pass, 1..4 and 1001 fail.
        return v == 0 || v >= Minimum && v <= Maximum;
    }

    /// <inheritdoc />
    public override string FormatErrorMessage(string name) => $"The field {name} must be 0 or between {Minimum} and {Maximum}.";
}
