using ALDENO.Types;

namespace ALDENO.Places;

/// <summary>Turns a link to a map service (or the text around one), with the place's page when the client has it, into a place.</summary>
public interface IPlaceSuggestionService
{
    Task<PlaceParseResult> ParseAsync(PlaceParseInput input, CancellationToken cancellationToken = default);
}

/// <summary>The link or the text holding it, the page of the place if the client loaded it, and the language of the answer.</summary>
public record PlaceParseInput(string Url, string? Html, string Language);

public enum PlaceParseError
{
    None = 0,
    /// <summary>A route, a search or a map view rather than one place.</summary>
    NotOnePlace,
    /// <summary>The short link could not be opened.</summary>
    CouldNotOpen,
    /// <summary>No link of a known map service.</summary>
    NotRecognized,
}

public record PlaceParseResult(PlaceParseError Error, PlaceSuggestion? Suggestion = null);

/// <summary>A place as the map service shows it; the card is loaded when both its name and its address were found.</summary>
public class PlaceSuggestion
{
    public MapProvider? Provider { get; set; }
    public string PlaceId { get; set; } = string.Empty;
    public string? Url { get; set; }
    public bool CardLoaded { get; set; }
    public string? Name { get; set; }
    public string? Place { get; set; }
    public string? Phone { get; set; }
    public string? Site { get; set; }
    public string? Telegram { get; set; }
    public string? OpeningHours { get; set; }
    public string? TimeZone { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}

/// <summary>The "Places" settings: when BaseUrl is set, short links are opened through that host as {BaseUrl}/places/{host}/{path}.</summary>
public class PlacesOptions
{
    public string? BaseUrl { get; set; }
}
