/*
 * Maps a batch game entity to a response; its game is converted only when one is set, while the
 * temporary id and status are copied as they are.
 */
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public record GameBatchEntityResponse(Guid TempGameId, GameResponse? Game, GameRegistrationStatus Status = GameRegistrationStatus.NotSent)
{
    public GameBatchEntityResponse(GameBatchEntity entity) : this(entity.TempGameId, entity.Game is not null ? new GameResponse(entity.Game) : null, entity.Status) { }
}
