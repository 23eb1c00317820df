namespace ALDENO.Exceptions;

/// <summary>A profile value that is not valid; <see cref="Field"/> names the field it came in.</summary>
public class ProfileValidationException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}
