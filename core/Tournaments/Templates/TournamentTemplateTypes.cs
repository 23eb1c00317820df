using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALDENO.Tournaments.Templates;

/// <summary>Who sees a template: its author, or the keepers of its club (venue).</summary>
public enum TournamentTemplateScope
{
    Personal = 0,
    Club = 1,
}

/// <summary>The form a template is loaded into.</summary>
public enum TournamentTemplateKind
{
    Tournament = 0,
    Ladder = 1,
}

public enum TournamentTemplateError
{
    NotFound,
    VenueNotFound,
    /// <summary>Not the owner (or a representative) of the club.</summary>
    Forbidden,
    /// <summary>The name is not 2–100 characters.</summary>
    InvalidName,
    /// <summary>The author has the most templates allowed.</summary>
    LimitReached,
}

/// <summary>The saved plan: the stages scheme, and the rest of the form's settings kept as the client sent them.</summary>
public class TournamentTemplateData
{
    public TournamentSchema? Plan { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Settings { get; set; }
}
