/*
 * Request body identifying a chat and a topic, both validated as positive integers.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Tournaments;

public class CheckAnnounceTopicRequest
{
    [Required]
    [Range(1, int.MaxValue)]
    public int ChatId { get; set; }

    [Required]
    [Range(1, int.MaxValue)]
    public int TopicId { get; set; }
}
