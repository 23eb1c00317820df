namespace ALDENO.Types;

/// <summary>What an e-mail is sent for; the cooldown of <c>IEmailCooldownService</c> counts per purpose and key.</summary>
public enum EmailPurpose
{
    VenueChat,
}
