namespace ALDENO.Exceptions;

/// <summary>A profile value (e.g. a phone number) that does not pass validation; <see cref="Field"/> names the input.</summary>
public class ProfileValidationException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}
