using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Responses;

/// <summary>A block the recipient sees: the blocked player (via <see cref="PlayerResponse" />) and when it was set.</summary>
public class BlockedPlayerResponse
{
    public BlockedPlayerResponse(PlayerBlockModel block)
    {
        Player = new PlayerResponse(block.Blocked);
        // The block's creation time, not the time of the request.
        BlockedAt = block.CreatedAt;
    }

    public PlayerResponse Player { get; set; }
    public DateTime BlockedAt { get; set; }
}
