/*
 * Ladder options sent in a create request, which ToSettings converts into domain LadderSettings.
 */
using System.ComponentModel.DataAnnotations;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class LadderSettingsRequest
{
    public bool Balance { get; set; } = true;
    public bool Tiebreak { get; set; } = true;

    public bool EvenOnly { get; set; }
    /// <summary>
    /// Only null, 1 or 3 pass validation, so the byte cast in ToSettings keeps the value unchanged.
    /// </summary>
    [AllowedValues(null, 1, 3)]
    public int? AutoConfirmDays { get; set; }
    public bool? AutoStart { get; set; }
    [EnumDataType(typeof(LadderSeatingMode))]
    public LadderSeatingMode? Seating { get; set; }

    internal LadderSettings ToSettings()
        => new(Balance, Tiebreak, EvenOnly, (byte?)AutoConfirmDays, AutoStart, Seating);
}
