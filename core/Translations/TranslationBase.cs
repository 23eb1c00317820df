namespace ALDENO.Translations;

/// <summary>The texts the service sends, in English; a language's own translation overrides them. Telegram texts are HTML.</summary>
public class TranslationBase
{
    /// <summary>{0} venue, {1} venue id, {2} claimant, {3} role, {4} contact, {5} moderation page.</summary>
    public virtual string Telegram_VenueClaim_ToAdmin =>
        "New claim on the venue <b>{0}</b> (#{1}): {2} as {3}, contact: {4}.\n<a href=\"{5}\">Venue claims</a>";

    /// <summary>{0} venue, {1} venue id, {2} place, {3} creator, {4} venue console.</summary>
    public virtual string Telegram_VenueCreated_ToAdmin =>
        "New venue <b>{0}</b> (#{1}) at {2}, registered by {3}.\n<a href=\"{4}\">Open the venue</a>";

    /// <summary>{0} venue, {1} claimant, {2} contact.</summary>
    public virtual string Telegram_VenueClaim_ToOwner =>
        "{1} asks to become a representative of <b>{0}</b> (contact: {2}). You can decide in the venue's representative requests.";

    /// <summary>{0} venue.</summary>
    public virtual string Telegram_VenueClaim_Approved => "Your claim on <b>{0}</b> was approved.";

    /// <summary>{0} venue.</summary>
    public virtual string Telegram_VenueClaim_Rejected => "Your claim on <b>{0}</b> was rejected.";

    /// <summary>{0} venue.</summary>
    public virtual string Telegram_VenueClaim_OwnershipTransferred => "<b>{0}</b> has a new owner; you no longer manage it.";

    /// <summary>{0} venue.</summary>
    public virtual string Telegram_VenueRepresentative_Added => "You are now a representative of <b>{0}</b>.";

    /// <summary>{0} venue.</summary>
    public virtual string Telegram_VenueRepresentative_Removed => "You are no longer a representative of <b>{0}</b>.";
}
