/*
 * Writes the RTTF fields of a player row: linking, unlinking and confirming. Each method loads the
 * player tracked, so its field changes are saved by the SaveChangesAsync at its end, and throws
 * PlayerNotFoundException when the id is unknown. Linking and confirming both refuse an RTTF id
 * that another player already holds; that holder is read untracked and is never changed.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;

namespace ALDENO.DataProviders;

public class RttfRepository(AldenoDbContext db) : IRttfRepository
{
    public async Task LinkRttfProfileAsync(int playerId, int rttfId, string name, int linkedByPlayerId, string? city, int? bornYear,
        CancellationToken cancellationToken)
    {
        var player = await FindAsync(playerId, cancellationToken);
        // A confirmed link cannot be replaced by linking; it has to be unlinked first.
        if (player.IsRttfProfileConfirmed)
        {
            throw new RttfProfileAlreadyConfirmedException(playerId);
        }
        var owner = await OtherHolderAsync(playerId, rttfId, cancellationToken);
        if (owner != null)
        {
            // The conflict names the other holder, with an empty name when GetDisplayName gives
            // null.
            throw new RttfProfileConflictException(rttfId, owner.GetDisplayName() ?? string.Empty, owner.Id);
        }
        Set(player, rttfId, name, city, bornYear);
        player.RttfLinkedByPlayerId = linkedByPlayerId;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UnlinkRttfProfileAsync(int playerId, CancellationToken cancellationToken)
    {
        var player = await FindAsync(playerId, cancellationToken);
        // Clears every RTTF field, including who linked it and the confirmation, so a later link
        // is no longer blocked.
        player.RttfUserId = null;
        player.RttfUsername = player.RttfCity = null;
        player.RttfBornYear = player.RttfLinkedByPlayerId = null;
        player.IsRttfProfileConfirmed = false;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task ConfirmRttfProfileAsync(int playerId, int rttfId, string name, string? city, int? bornYear,
        CancellationToken cancellationToken)
    {
        var player = await FindAsync(playerId, cancellationToken);
        // Unlike linking, confirming does not check an existing confirmation, so it may overwrite
        // a confirmed link; another holder raises a merge error here instead of a conflict.
        if (await OtherHolderAsync(playerId, rttfId, cancellationToken) is { } other)
        {
            throw new MergePlayersException($"RTTF profile {rttfId} is also held by player {other.Id}.");
        }
        Set(player, rttfId, name, city, bornYear);
        player.IsRttfProfileConfirmed = true;
        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<PlayerModel> FindAsync(int playerId, CancellationToken cancellationToken) =>
        await db.Players.FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken) ?? throw new PlayerNotFoundException(playerId);

    private Task<PlayerModel?> OtherHolderAsync(int playerId, int rttfId, CancellationToken cancellationToken) =>
        db.Players.AsNoTracking().FirstOrDefaultAsync(p => p.RttfUserId == rttfId && p.Id != playerId, cancellationToken);

    private static void Set(PlayerModel player, int rttfId, string name, string? city, int? bornYear)
    {
        player.RttfUserId = rttfId;
        player.RttfUsername = name;
        player.RttfCity = city;
        player.RttfBornYear = bornYear;
    }
}
