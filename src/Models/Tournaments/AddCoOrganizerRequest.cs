/*
 * Request body naming a player to add as co-organizer, with an optional right to use the finish
 * button.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Tournaments;

public class AddCoOrganizerRequest
{
    [Required]
    public int PlayerId { get; set; }

    /// <summary>Право финиш-кнопки.</summary>
    public bool CanFinish { get; set; }
}
