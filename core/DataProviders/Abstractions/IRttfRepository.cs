namespace ALDENO.DataProviders.Abstractions;

/// <summary>The link of players with RTTF profiles.</summary>
public interface IRttfRepository
{
    /// <summary>
    /// Links an unconfirmed profile. Throws PlayerNotFoundException, RttfProfileAlreadyConfirmedException when the player's
    /// profile is confirmed, RttfProfileConflictException when another player holds the profile.
    /// </summary>
    Task LinkRttfProfileAsync(int playerId, int rttfId, string name, int linkedByPlayerId, string? city, int? bornYear,
        CancellationToken cancellationToken);

    Task UnlinkRttfProfileAsync(int playerId, CancellationToken cancellationToken);

    /// <summary>Marks the link confirmed with fresh profile data; MergePlayersException when another player holds the profile.</summary>
    Task ConfirmRttfProfileAsync(int playerId, int rttfId, string name, string? city, int? bornYear, CancellationToken cancellationToken);
}
