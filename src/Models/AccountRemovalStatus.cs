namespace ALDENO.API.Models;

/// <summary>The state of an account removal request.</summary>
public enum AccountRemovalStatus
{
    Requested = 0,
    AlreadyRequested = 1,
}
