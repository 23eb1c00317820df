namespace ALDENO.Types;

/// <summary>What a player claims to be at a venue.</summary>
public enum VenueClaimRole
{
    Owner,
    Representative,
}

public enum VenueClaimStatus
{
    Pending,
    Approved,
    Rejected,
}

/// <summary>A representative's rights at a venue, beyond managing it.</summary>
[Flags]
public enum VenueRepresentativePermissions
{
    None = 0,
    TopUpWallet = 1,
}

/// <summary>How a venue takes bookings.</summary>
public enum BookingMode
{
    /// <summary>Players book free tables themselves; every venue has it, since nothing sets another mode.</summary>
    Auto,
}

public enum VenueAnnouncementKind
{
    Info,
    /// <summary>The venue is closed for a range (posted with a block).</summary>
    Closure,
}

public enum VenueWalletEntryKind
{
    TopUp,
    /// <summary>A completed booking paid for.</summary>
    Charge,
}

/// <summary>
/// Where a booking stands. A pending or confirmed booking holds its amount in the player's wallet; a completed one is charged.
/// </summary>
public enum VenueBookingStatus
{
    /// <summary>Waits for the venue to confirm it.</summary>
    Pending,
    Confirmed,
    Declined,
    Cancelled,
    Completed,
}
