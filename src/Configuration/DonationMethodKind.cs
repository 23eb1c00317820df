namespace ALDENO.API.Configuration;

/// <summary>How the client presents a donation method.</summary>
public enum DonationMethodKind
{
    /// <summary>
    /// Chosen by the client to decide how the method is rendered.
    /// </summary>
    External,

    Acquiring,

    Wallet,

    /// <summary>Pay by transfer: phone number, link or card.</summary>
    Transfer,
}
