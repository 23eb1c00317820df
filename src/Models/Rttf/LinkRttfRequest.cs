using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Rttf;

/// <summary>The code of the profile being bound — a number from its href (<c>/player/{code}</c>).</summary>
public class LinkRttfRequest
{
    /// <summary>The profile code — a number from its href (<c>/player/{code}</c>).</summary>
    [Required, Range(1, int.MaxValue)] public int RttfId { get; set; }
}
