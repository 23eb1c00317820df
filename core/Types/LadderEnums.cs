namespace ALDENO.Types;

/// <summary>How a ladder self-registration ended: seated as a participant, or put on the waitlist.</summary>
public enum LadderRegistrationStatus
{
    Registered = 0,
    Waitlisted = 1,
}
