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
    Auto,
}

public enum VenueAnnouncementKind
{
    Info,
}

public enum VenueWalletEntryKind
{
    TopUp,
}
