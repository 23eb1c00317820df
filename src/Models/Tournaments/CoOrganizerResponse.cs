/*
 * Maps a stored co-organizer record to its API shape.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Tournaments;

public class CoOrganizerResponse
{
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public bool CanFinish { get; set; }

    public static CoOrganizerResponse From(TournamentCoOrganizerModel m)
        => new()
        {
            PlayerId = m.PlayerId,
            PlayerName = m.Player?.CustomName ?? m.Player?.Name ?? m.Player?.TelegramUsername ?? "",
            CanFinish = m.CanFinish,
        };
}
