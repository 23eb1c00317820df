namespace ALDENO.Exceptions;

/// <summary>Thrown when someone signs in to an account whose removal was requested.</summary>
public class AccountRemovedException(string? email) : Exception($"The account {email} was removed.")
{
    public string? Email { get; } = email;
}
